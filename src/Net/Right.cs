using System;

namespace AllInOneHost.Net
{
    /// <summary>What the host lets a player do. Written base 36 into the room's table, so the bits never change.</summary>
    [Flags]
    internal enum Right
    {
        None = 0,
        Access = 1,
        Others = 2,
        Loot = 4,
        /// <summary>Its own bit with the three scopes, so the parent switches all of it.</summary>
        Teleport = 8 | Access | Others | Loot,
        Full = 16,
        Pilot = 32,
        Carry = 64,
        Wings = 128,
        Kill = 256,
        Spawn = 512,
        Revive = 1024,
        Ban = 2048
    }

    /// <summary>What the host keeps switched on for a player, shared in the same table.</summary>
    [Flags]
    internal enum Mark
    {
        None = 0,
        Steady = 1,
        Unseen = 2,
        Godly = 4
    }
}
