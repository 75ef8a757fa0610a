using System.Collections.Generic;
using UnityEngine;

namespace AllInOneHost.Game
{
    /// <summary>
    /// THE GAME RIGHT NOW - read off what the game itself says is current (run state, who is in
    /// the level, what the level is called).
    /// </summary>
    internal static class World
    {
        /// <summary>True when the game itself treats this client as the room's master (singleplayer too).</summary>
        internal static bool Host
        {
            // If the check throws, this client is not treated as host, so host-only features stay
            // off.
            get { try { return SemiFunc.IsMasterClientOrSingleplayer(); } catch { return false; } }
        }

        /// <summary>True when a room is being played (someone is in it, host or guest).</summary>
        internal static bool Online
        {
            get { try { return SemiFunc.IsMultiplayer(); } catch { return false; } }
        }

        /// <summary>True when this client is in a room but does not hold it.</summary>
        internal static bool Guest { get { return Online && !Host; } }

        /// <summary>True on the game's own arena level.</summary>
        internal static bool Arena
        {
            get { try { return SemiFunc.RunIsArena(); } catch { return false; } }
        }

        /// <summary>True once the level generator has built the level.</summary>
        internal static bool LevelReady
        {
            get
            {
                // False while the generator is missing or has not finished building.
                try { return LevelGenerator.Instance != null && LevelGenerator.Instance.Generated; }
                catch { return false; }
            }
        }

        /// <summary>True while the game director is still loading; true too when it cannot be read.</summary>
        internal static bool Loading
        {
            get
            {
                // A missing director reads as not loading, but an error while reading it reads as
                // loading.
                try { return GameDirector.instance != null && GameDirector.instance.currentState == GameDirector.gameState.Load; }
                catch { return true; }
            }
        }

        /// <summary>True inside a campaign run.</summary>
        internal static bool RunLevel
        {
            get { try { return SemiFunc.RunIsLevel(); } catch { return false; } }
        }

        internal static bool Shop
        {
            get { try { return SemiFunc.RunIsShop(); } catch { return false; } }
        }

        /// <summary>True while the run is at its lobby.</summary>
        internal static bool Lobby
        {
            get { try { return SemiFunc.RunIsLobby(); } catch { return false; } }
        }

        /// <summary>True while the run is at the lobby menu.</summary>
        internal static bool LobbyMenu
        {
            get { try { return SemiFunc.RunIsLobbyMenu(); } catch { return false; } }
        }

        static readonly List<PlayerAvatar> Roster = new List<PlayerAvatar>();

        /// <summary>Everyone in the current run, in the game's own order (fresh each time, so a
        /// player who left the level is not still counted).</summary>
        internal static List<PlayerAvatar> Everyone()
        {
            // A new list on every call, so callers may change it freely.
            var list = new List<PlayerAvatar>();
            try
            {
                var gd = GameDirector.instance;
                if (gd == null || gd.PlayerList == null) { return list; }
                foreach (var p in gd.PlayerList) { if (p != null) { list.Add(p); } }
            }
            catch { }
            return list;
        }

        /// <summary>The player on this client.</summary>
        internal static PlayerAvatar Me
        {
            get
            {
                try
                {
                    // The game's own instance comes first; the SemiFunc lookup is used only when
                    // there is none.
                    if (PlayerAvatar.instance != null) { return PlayerAvatar.instance; }
                    return SemiFunc.PlayerAvatarLocal();
                }
                catch { return null; }
            }
        }

        /// <summary>
        /// "?" for no player, then the player's name, then the object's name.
        /// </summary>
        internal static string Name(PlayerAvatar p) => p == null ? "?" : !string.IsNullOrEmpty(p.playerName) ? p.playerName : p.name;

        /// <summary>A stable id for a player (their Steam id where there is one).</summary>
        internal static string Id(PlayerAvatar p)
        {
            // Null when there is no player or the id cannot be read.
            try { return p == null ? null : p.steamID; } catch { return null; }
        }

        /// <summary>True for the player on this client.</summary>
        internal static bool Mine(PlayerAvatar p)
        {
            if (p == null) { return false; }
            try { return p.isLocal || p == PlayerAvatar.instance; } catch { return false; }
        }

        /// <summary>True once the game itself has set the player dead.</summary>
        internal static bool Dead(PlayerAvatar p)
        {
            try { return p != null && p.deadSet; } catch { return false; }
        }

        /// <summary>The player in the current run with this id, or null.</summary>
        internal static PlayerAvatar ById(string id)
        {
            if (string.IsNullOrEmpty(id)) { return null; }
            // Players whose id cannot be read never match, since an empty id returns earlier.
            foreach (var p in Everyone()) { if (Id(p) == id) { return p; } }
            return null;
        }

        /// <summary>The player whose network object is owned by this actor number, or null.</summary>
        internal static PlayerAvatar ByActor(int actor)
        {
            foreach (var p in Everyone())
            {
                // An error on one player is skipped so the search goes on.
                try { if (p.photonView != null && p.photonView.OwnerActorNr == actor) { return p; } }
                catch { }
            }
            return null;
        }

        /// <summary>True once every player in the run is disabled. No players at all means
        /// nothing to say about it.</summary>
        internal static bool TeamWiped()
        {
            var roster = Everyone();
            // An empty run is never a wipe.
            if (roster.Count == 0) { return false; }
            foreach (var p in roster) { if (!p.isDisabled) { return false; } }
            return true;
        }

        /// <summary>True while the player is in a vehicle.</summary>
        internal static bool Seated(PlayerAvatar p)
        {
            if (p == null) { return false; }
            try { return ItemVehicle.GetVehicleForPlayer(p) != null; }
            catch { return false; }
        }

        /// <summary>True while the game's own chat is open on this client.</summary>
        internal static bool ChatIsOpen()
        {
            try { return ChatManager.instance != null && ChatManager.instance.chatActive; }
            catch { return false; }
        }

        /// <summary>How much health the player has left.</summary>
        internal static int HealthOf(PlayerAvatar p)
        {
            // A null player or unreadable health gives 0, while MaxHealthOf gives 100 in the same
            // case.
            try { return p.playerHealth.health; } catch { return 0; }
        }

        /// <summary>Their full health.</summary>
        internal static int MaxHealthOf(PlayerAvatar p)
        {
            try { return p.playerHealth.maxHealth; } catch { return 100; }
        }

        /// <summary>The player's network object.</summary>
        internal static Photon.Pun.PhotonView ViewOf(PlayerAvatar p)
        {
            try { return p == null ? null : p.photonView; } catch { return null; }
        }

        /// <summary>The network player that owns this player's network object.</summary>
        internal static Photon.Realtime.Player NetOf(PlayerAvatar p)
        {
            try { return p != null && p.photonView != null ? p.photonView.Owner : null; }
            catch { return null; }
        }

        /// <summary>Horizontal unit vector the local player is facing (camera first, since that is where throws go).
        /// Falls back to the capsule's facing, then +Z, so a missing camera can never produce a null direction.</summary>
        internal static Vector3 LookFlat()
        {
            Vector3 f = Vector3.forward;
            var me = Me;
            if (me != null) { f = me.transform.forward; }
            try { if (Camera.main != null) { f = Camera.main.transform.forward; } } catch { }
            f.y = 0f;
            // A camera looking straight up or down has no flat part, so the player's own facing is
            // used.
            if (f.sqrMagnitude < 0.0001f && me != null) { f = me.transform.forward; f.y = 0f; }
            return f.sqrMagnitude < 0.0001f ? Vector3.forward : f.normalized;
        }

        /// <summary>
        /// Cache for MapName: the level and locale it was worked out for, and the result.
        /// </summary>
        static Level mapOf;
        static object mapTongue;
        static string mapTitle = "";

        /// <summary>The level being played right now (RunManager.levelCurrent, whether it is a
        /// campaign map, a shop or an arena).</summary>
        internal static Level CurrentLevel
        {
            get { try { return RunManager.instance != null ? RunManager.instance.levelCurrent : null; } catch { return null; } }
        }

        /// <summary>Which level of the run this is (1 for the first map).</summary>
        internal static int LevelNumber
        {
            // levelsCompleted 0 gives 1. With no run manager this is 0.
            get { try { return RunManager.instance != null ? RunManager.instance.levelsCompleted + 1 : 0; } catch { return 0; } }
        }

        /// <summary>The map's own name, cleaned up ("Level - Manor" shows as "Manor").</summary>
        internal static string MapName
        {
            get
            {
                Level level = CurrentLevel;
                // worked out again only when the level or the language changes
                object tongue = null;
                try { if (LocalizationManager.instance != null) { tongue = LocalizationManager.instance.ActiveLocale; } }
                catch { tongue = null; }
                // ReferenceEquals compares the objects themselves rather than going through
                // Unity's overloaded equality; the locale is compared by reference too.
                if (!ReferenceEquals(level, mapOf) || tongue != mapTongue)
                {
                    mapOf = level;
                    mapTongue = tongue;
                    mapTitle = TitleOfMap(level);
                }
                return mapTitle;
            }
        }

        static string TitleOfMap(Level level)
        {
            if (level == null) { return ""; }
            // the level's narrative name in the language being played, then its plain narrative
            // name, then its object name
            string title = null;
            try { if (level.NarrativeNameLocalized != null) { title = level.NarrativeNameLocalized.GetLocalizedString(); } }
            catch { }
            if (string.IsNullOrEmpty(title)) { title = level.NarrativeName; }
            if (string.IsNullOrEmpty(title))
            {
                title = level.name ?? "";
                // Example: "Level - Manor" gives "Manor".
                if (title.StartsWith("Level - ", System.StringComparison.Ordinal)) { title = title.Substring("Level - ".Length); }
            }
            return title.Trim();
        }
    }
}
