/*
 * Binds the Lobby section and holds a set of Steady switches. The bound entries cover joining,
 * locking, the player limit, the status text, the join sound, where late joiners appear, saving of
 * public lobbies, the remembered server name, running in the background and guest self-teleport.
 * The Steady fields are never bound, so they have no line in the file and always read as on.
 */
using BepInEx.Configuration;

using UnityEngine;

namespace AllInOneHost
{
    internal static partial class Opt
    {
        /// <summary>Lobby behaviour, plus switches that are always on.</summary>
        internal static class Room
        {
            internal static ConfigEntry<bool> LateJoin, Locked, InviteButton;
            internal static ConfigEntry<int> MaxPlayers;
            internal static ConfigEntry<bool> Status, ServerTag;
            internal static ConfigEntry<float> StatusSize;
            internal static ConfigEntry<bool> JoinSound;
            internal static ConfigEntry<float> JoinVolume;
            internal static ConfigEntry<string> SpawnPoint;
            /// <summary>
            /// Each is a plain switch. The Choose Save description mentions Save Public Lobbies,
            /// but the two entries are bound separately with no link between them.
            /// </summary>
            internal static ConfigEntry<bool> SavePublic, ChooseSave, SaveMatchmaking, KeepOnWipe, RememberName;
            /// <summary>Written by the mod, kept through restarts.</summary>
            internal static ConfigEntry<string> PreviousServerName;
            /// <summary>Play on while the game window is not in front, so the lobby survives alt-tab.</summary>
            internal static ConfigEntry<bool> Background;
            /// <summary>In another host's lobby a guest may teleport to the truck or to a player on their own.</summary>
            internal static ConfigEntry<bool> SelfTeleport;
            /// <summary>
            /// Each Steady is its own instance. All of them read true and ignore assignments, so
            /// setting one to false leaves it on.
            /// </summary>
            internal static readonly Steady SendLevel = new(), SendLevelState = new(), SendRunStats = new(), SendItemState = new();
            internal static readonly Steady SafeJoin = new(), SendExtraction = new(), SendPaths = new(), GuardExtraction = new();
            internal static readonly Steady FinishLoading = new();
            internal static readonly Steady SyncItems = new(), SyncSlots = new(), SyncMap = new();
            internal static readonly Steady FakeKickGuard = new(), HostStealGuard = new();
            internal static readonly Steady LivingReviveGuard = new();
            internal static readonly Steady FallRescue = new();
            internal static readonly Steady AutoBan = new();
            /// <summary>Where a player who joins during a level is put.</summary>
            internal static readonly string[] SpawnPoints = ["Truck", "Host"];

            internal static void Bind()
            {
                LateJoin = On("Lobby", "Late Join", true, "Host: the lobby stays open after Start, so players can join during the run. Off lets the game close it as usual.");
                Locked = On("Lobby", "Lock Lobby", false, "Nobody can join, also during a level. Turning it off opens the lobby again.");
                // 0 keeps the game's own limit; any other value from 1 to 35 is the limit the host
                // puts back.
                MaxPlayers = Whole("Lobby", "Max Players", 0, 0, 35, "Player limit the host keeps putting back each round. 0 leaves the game's own limit.");
                InviteButton = On("Lobby", "Invite Button", false, "An INVITE button in the pause menu that opens the Steam friends list.");
                Status = On("Lobby", "Lobby Status", true, "Shows open or closed, players, joining and leaving in the lower left corner.");
                // Text scale from 0.7 to 2.5, the same range as the crush list text size.
                StatusSize = Real("Lobby", "Lobby Status Size", 1.2f, 0.7f, 2.5f, "Text size of the lobby status.");
                ServerTag = On("Lobby", "Server Tag", true, "Puts [ALL IN ONE HOST] before your server name in the public list.");
                JoinSound = On("Lobby", "Join Sound", true, "Plays a sound when someone joins the lobby.");
                // Volume as a share from 0, silent, to 1, full.
                JoinVolume = Real("Lobby", "Join Sound Volume", 0.8f, 0f, 1f, "Loudness of the join sound.");
                // Held to the SpawnPoints list; an unknown value in the file reads back as Truck,
                // the first entry.
                SpawnPoint = Pick("Lobby", "Join Spawn Point", "Truck", "Where a player who joins during a level appears: at the truck or next to the host.", SpawnPoints);
                SavePublic = On("Lobby", "Save Public Lobbies", true, "Also saves runs hosted in public or matchmaking lobbies. The game itself only saves private ones.");
                ChooseSave = On("Lobby", "Choose Save", true, "Create Server shows the save screen first: pick a save or start a new one. Needs Save Public Lobbies.");
                SaveMatchmaking = On("Lobby", "Save Matchmaking Lobbies", false, "Also saves runs in random matchmaking lobbies.");
                KeepOnWipe = On("Lobby", "Keep Save On Wipe", false, "A saved lobby keeps its save file when the whole team dies.");
                RememberName = On("Lobby", "Remember Server Name", true, "The name box on Create Server starts with the name used last time.");
                // Starts empty, and the mod writes the last used name into it. Because
                // SaveOnConfigSet is off, a new name reaches the disk only at the next Flush or
                // the startup save.
                PreviousServerName = Text("Lobby", "Last Server Name", "", "Written by the mod: the server name used last time.");
                Background = On("Lobby", "Run In Background", true, "The game keeps running when its window is not in front, so the lobby does not drop on alt-tab.");
                SelfTeleport = On("Lobby", "Guest Self Teleport", false, "In another host's lobby you may teleport only yourself, to the truck or to a player, never to an extraction.");
            }
        }
    }
}
