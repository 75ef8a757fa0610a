using System;
using System.Collections.Generic;
using AllInOneHost.Features;
using AllInOneHost.Game;
using Photon.Pun;
using Photon.Realtime;

namespace AllInOneHost.Net
{
    /// <summary>The host's register: who may do what, the room's sign, and how the two reach everyone else.</summary>
    internal static class Rights
    {
        /// <summary>
        /// The scopes that Teleport alone can open. Any other bit passed as a scope to Scope needs
        /// Full Access.
        /// </summary>
        private const Right InsideTeleport = Right.Access | Right.Loot | Right.Others;

        internal static Right Of(string id)
        {
            Right value;
            // A null or empty id, or one with no entry, reads as nothing granted.
            return string.IsNullOrEmpty(id) || !Granted.TryGetValue(id, out value) ? Right.None : value;
        }

        /// <summary>
        /// Without the None check, asking for None would always pass, because x &amp; 0 == 0.
        /// </summary>
        internal static bool Has(string id, Right right) { return (Of(id) & right) == right && right != Right.None; }

        internal static void Set(PlayerAvatar who, Right right, bool on)
        {
            var id = World.Id(who);
            // The host never grants to their own avatar, and only the host writes grants.
            if (string.IsNullOrEmpty(id) || World.Mine(who) || !World.Host) return;
            var was = Of(id);
            var now = on ? was | right : was & ~right;
            // An unchanged value returns early, so nothing is logged and the table is not marked
            // dirty.
            if (now == was) return;
            // Only players holding something keep an entry, so Granted.Values never yields None.
            if (now == Right.None) Granted.Remove(id); else Granted[id] = now;
            if (on) Asks.Forget(who);                          // a granted ask is done
            HostPlugin.Journal.LogInfo("Rights: " + World.Name(who) + (on ? " gets " : " loses ") + right + " (now " + now + ")");
            ActionLog.Add(World.Name(who) + (on ? " was allowed " : " is no longer allowed ") + Plain(right));
            Link.Dirty();
        }

        /// <summary>Plain name of one right in the feed.</summary>
        private static string Plain(Right right)
        {
            switch (right)
            {
                case Right.Access:   return "Teleport > Self";
                case Right.Others:   return "Teleport > Players";
                case Right.Loot:     return "Teleport > Valuables";
                case Right.Full:     return "Full Access";
                case Right.Pilot:    return "Ghost Pilot";
                case Right.Ban:      return "Ban (max 1 day)";
                default:             return right.ToString();
            }
        }

        internal static void ClearAll()
        {
            Granted.Clear();
            TheirMods.Clear(); TheirSpawn.Clear(); TheirTeleport.Clear(); TheirRevive.Clear();
        }

        /// <summary>Full Access opens everything; Teleport opens only the scopes it names.</summary>
        internal static bool Scope(string id, Right scope)
        {
            var mine = Of(id);
            if ((mine & Right.Full) != 0) return true;
            // Teleport needs at least one bit shared by the asked scope and InsideTeleport. For
            // example, asking for Access | Loot passes when only Loot is held.
            return (mine & Right.Teleport) != 0 && (mine & scope & InsideTeleport) != 0;
        }

        internal static bool AnyoneMay(Right right)
        {
            // All bits of the right must be held, and Full Access does not stand in for them here.
            // An empty register gives false.
            foreach (var mine in Granted.Values) if ((mine & right) == right) return true;
            return false;
        }

        internal static bool FullOf(string id) { return (Of(id) & Right.Full) != 0; }

        /// <summary>Full Access counts as every single right.</summary>
        private static bool OwnOrFull(string id, Right right) { return (Of(id) & (right | Right.Full)) != 0; }

        internal static bool PilotOf(string id)  { return OwnOrFull(id, Right.Pilot); }
        internal static bool CarryOf(string id)  { return OwnOrFull(id, Right.Carry); }
        internal static bool WingsOf(string id)  { return OwnOrFull(id, Right.Wings); }
        internal static bool KillOf(string id)   { return OwnOrFull(id, Right.Kill); }
        internal static bool SpawnOf(string id)  { return OwnOrFull(id, Right.Spawn); }
        internal static bool ReviveOf(string id) { return OwnOrFull(id, Right.Revive); }
        internal static bool BanOf(string id)    { return OwnOrFull(id, Right.Ban); }

        /// <summary>Whether a player may have their mods on right now: the host must have granted it and the player must be in the given set.</summary>
        internal static bool TheirsMay(string id, HashSet<string> allowed)
        {
            // The host's grant and the given set must both hold the id. The set must not be null.
            return !string.IsNullOrEmpty(id) && TheirMods.Contains(id) && allowed.Contains(id);
        }

        /// <summary>Grant or take away one third-party mod. Taking away the mods as a whole also takes away each single one.</summary>
        internal static void SetTheirs(PlayerAvatar who, HashSet<string> set, string what, bool on)
        {
            var id = World.Id(who);
            if (string.IsNullOrEmpty(id) || !World.Host) return;
            // Adding or removing an id that is already in that state changes nothing.
            if (!on) set.Remove(id); else set.Add(id);
            // This compares references, so the cascade runs only for the TheirMods set itself.
            if (!on && set == TheirMods) { TheirSpawn.Remove(id); TheirTeleport.Remove(id); TheirRevive.Remove(id); }
            var name = World.Name(who);
            HostPlugin.Journal.LogInfo("[their mods] " + name + ": " + what + (on ? " on" : " off"));
            ActionLog.Add(name + (on ? " was allowed " : " is no longer allowed ") + what);
        }

        /// <summary>The table every client reads: one entry per player who has something, as id=rights.marks in base 36. Anyone playing may hold marks with nothing granted, so they are looked at too.</summary>
        internal static string Compose(Func<string, Mark> marks, IEnumerable<string> everyone)
        {
            // Ordinal sorting gives the same text for the same content. Ids from both sources
            // appear once.
            var ids = new SortedSet<string>(StringComparer.Ordinal);
            foreach (var id in Granted.Keys) ids.Add(id);
            foreach (var id in everyone) if (!string.IsNullOrEmpty(id)) ids.Add(id);
            var text = new System.Text.StringBuilder();
            foreach (var id in ids)
            {
                var rights = (int)Of(id);
                var them = (int)marks(id);
                // Rows with no rights and no marks are left out. Decode then reports nothing for
                // that player.
                if (rights == 0 && them == 0) continue;
                if (text.Length > 0) text.Append(',');
                // For example, id "abc" with rights 37 and marks 0 becomes "abc=11.0".
                text.Append(id).Append('=').Append(Base36(rights)).Append('.').Append(Base36(them));
            }
            return text.ToString();
        }

        private static readonly Dictionary<string, Right> Granted = new Dictionary<string, Right>();
        internal static readonly HashSet<string> TheirMods   = new HashSet<string>();  // players allowed their own mods
        internal static readonly HashSet<string> TheirSpawn  = new HashSet<string>();
        internal static readonly HashSet<string> TheirTeleport = new HashSet<string>();
        internal static readonly HashSet<string> TheirRevive = new HashSet<string>();

        // ---- reading the host's answer at home -------------------------------

        private static Right _mine;
        private static Mark _myMarks;
        private static float _readAt = -10f;
        private static bool _hostRuns;
        private static string _pilotText = "";

        /// <summary>Reads the room's table once a second at most. The marks live in the same table as the rights.</summary>
        private static void Read()
        {
            // The unscaled clock keeps the throttle at one second even when game time is slowed or
            // paused.
            if (UnityEngine.Time.unscaledTime - _readAt < 1f) return;
            _readAt = UnityEngine.Time.unscaledTime;
            // Everything is cleared before reading, so any early return or failure leaves nothing
            // granted.
            _mine = Right.None; _myMarks = Mark.None; _hostRuns = false; _pilotText = "";
            try
            {
                // The host and anyone outside a room keep the cleared values. The host's own I*
                // answers come from the marks and rights left cleared here.
                if (World.Host || !Wire.InRoom) return;
                var boss = Wire.Boss;
                _hostRuns = Wire.Runs(boss);
                _pilotText = Wire.Text(boss, Wire.PilotNow) ?? "";
                var mine = World.Id(World.Me);
                if (string.IsNullOrEmpty(mine)) return;
                Decode(Wire.Text(boss, Wire.Table), mine, out _mine, out _myMarks);
            }
            catch { _mine = Right.None; _myMarks = Mark.None; }
        }

        /// <summary>Reads one player's row from the table the host writes.</summary>
        internal static bool Decode(string table, string id, out Right rights, out Mark marks)
        {
            rights = Right.None; marks = Mark.None;
            if (string.IsNullOrEmpty(table) || string.IsNullOrEmpty(id)) return false;
            foreach (var row in table.Split(','))
            {
                var eq = row.IndexOf('=');
                // The key must match the whole id. Id "ab" does not match a row starting "abc=".
                // Rows without '=' give -1 and are skipped.
                if (eq != id.Length || string.CompareOrdinal(row, 0, id, 0, eq) != 0) continue;
                var parts = row.Substring(eq + 1).Split('.');   // a row without a dot carries no marks
                // Any bad digit makes that field 0, which is None.
                rights = (Right)FromBase36(parts[0]);
                marks = parts.Length > 1 ? (Mark)FromBase36(parts[1]) : Mark.None;
                return true;
            }
            return false;
        }

        internal static bool HostRuns
        {
            get { Read(); return _hostRuns; }
        }

        internal static string PilotText
        {
            get { Read(); return _pilotText; }
        }

        private static bool Mine(Right right) { Read(); return (_mine & (right | Right.Full)) != 0; }
        /// <summary>
        /// Here the scope is not limited to InsideTeleport, unlike Scope.
        /// </summary>
        private static bool MineInTeleport(Right scope) { Read(); return (_mine & Right.Full) != 0 || ((_mine & Right.Teleport) != 0 && (_mine & scope) != 0); }

        internal static bool IAccess => MineInTeleport(Right.Access);

        internal static bool IFull { get { Read(); return (_mine & Right.Full) != 0; } }

        internal static bool ILoot => MineInTeleport(Right.Loot);
        internal static bool IOthers => MineInTeleport(Right.Others);

        /// <summary>Pads need Full Access.</summary>
        internal static bool IPads => IFull;

        internal static bool IPilot   => Mine(Right.Pilot);
        internal static bool ICarry   => Mine(Right.Carry);
        internal static bool IWings   => Mine(Right.Wings);
        internal static bool IKill    => Mine(Right.Kill);
        internal static bool ISpawn   => Mine(Right.Spawn);
        internal static bool IRevive  => Mine(Right.Revive);
        internal static bool IBan     => Mine(Right.Ban);

        internal static bool IAnything { get { Read(); return _mine != Right.None; } }

        internal static bool ISteady   { get { Read(); return (_myMarks & Mark.Steady) != 0; } }
        internal static bool IUnseen   { get { Read(); return (_myMarks & Mark.Unseen) != 0; } }
        internal static bool IGodly    { get { Read(); return (_myMarks & Mark.Godly) != 0; } }

        /// <summary>Asks for a fresh read the next time instead of waiting out the second.</summary>
        internal static void Stale() { _readAt = -10f; }

        // Base 36 never bleeds into the separators.
        private const string Digits = "0123456789abcdefghijklmnopqrstuvwxyz";

        private static string Base36(int n)
        {
            // Zero and negative values both write as "0".
            if (n <= 0) return "0";
            var text = new System.Text.StringBuilder();
            // For example, 100 is 2*36 + 28, so it writes as "2s".
            for (; n > 0; n /= 36) text.Insert(0, Digits[n % 36]);
            return text.ToString();
        }

        private static int FromBase36(string s)
        {
            var value = 0;
            var text = s ?? "";
            for (var i = 0; i < text.Length; i++)
            {
                var ch = text[i];
                // Upper-case digits are accepted. Any other character makes the whole value 0.
                var digit = Digits.IndexOf(char.ToLowerInvariant(ch));
                if (digit < 0) return 0;
                // Long inputs can exceed int range. In the default unchecked context the value
                // wraps.
                value = value * 36 + digit;
            }
            return value;
        }
    }
}
