using Photon.Pun;
using Photon.Realtime;

namespace AllInOneHost.Net
{
    /// <summary>The Photon room's player properties, as the small helpers the rest of the code wants.</summary>
    /// <remarks>
    /// A player's properties are synced to everyone in the room. Only ever set these on yourself.
    /// Keys carry the mod's prefix, so other mods' properties never collide with these.
    /// </remarks>
    internal static class Wire
    {
        /// <summary>
        /// Every key below starts with this prefix.
        /// </summary>
        internal const string Prefix = "aio:";
        /// <summary>The version this player runs; absent if they do not run the mod.</summary>
        internal const string Stamp = "aio:ver";
        /// <summary>The host's table of every player's rights and marks.</summary>
        internal const string Table = "aio:grant";
        /// <summary>The Ghost's current pilot, as a player id.</summary>
        internal const string PilotNow = "aio:pilot";
        internal const string PilotLine = "aio:drive";
        internal const string LobbyState = "aio:lobby";
        internal const string WingList = "aio:wings";
        internal const string WingPlace = "aio:wingpos";
        internal const string WingOwn = "aio:wing";
        internal const string CarryNow = "aio:carry";
        internal const string Ask = "aio:ask";
        internal const string TokenAsk = "aio:tokens";
        internal const string TokenPaid = "aio:tokpay";
        internal const string VolumeList = "aio:volumes";
        internal const string MapRooms = "aio:map";
        internal const string SlotGift = "aio:slots";
        internal const string BoxesFree = "aio:boxfree";
        internal const string ShopBoxes = "aio:shopbox";
        /// <summary>A long list split over several properties: the number of parts, and the prefix of each part.</summary>
        internal const string ListCount = "aio:modsN";
        internal const string ListPart = "aio:mods#";

        /// <summary>Whether we are in a room at all.</summary>
        internal static bool InRoom
        {
            // Any exception from Photon counts as not in a room.
            get { try { return PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom != null; } catch { return false; } }
        }

        /// <summary>The current room's name, empty outside a room.</summary>
        internal static string RoomName
        {
            get { try { return InRoom ? PhotonNetwork.CurrentRoom.Name : ""; } catch { return ""; } }
        }

        internal static Player Self
        {
            get { try { return PhotonNetwork.LocalPlayer; } catch { return null; } }
        }

        internal static Player Boss
        {
            // This is null when there is no master client or the call throws.
            get { try { return PhotonNetwork.MasterClient; } catch { return null; } }
        }

        /// <summary>Sets properties on ourselves; they are synced to everyone. Returns false when there is nowhere to set.</summary>
        internal static bool Put(ExitGames.Client.Photon.Hashtable changes)
        {
            try
            {
                var me = Self;
                // An empty change set is never sent, and the call returns false.
                if (me == null || changes == null || changes.Count == 0 || !InRoom) return false;
                // Photon's own result is passed through, so false also covers a change it did not
                // send.
                return me.SetCustomProperties(changes);
            }
            catch (System.Exception ex)
            {
                HostPlugin.Journal.LogWarning("Could not write player properties: " + ex.Message);
                return false;
            }
        }

        internal static bool Put(string key, object value)
        {
            return Put(new ExitGames.Client.Photon.Hashtable { { key, value } });
        }

        internal static object Get(Player who, string key)
        {
            try
            {
                if (who == null || who.CustomProperties == null) return null;
                object value;
                // A missing key and a failing read both give null.
                return who.CustomProperties.TryGetValue(key, out value) ? value : null;
            }
            catch (System.Exception) { return null; }
        }

        /// <summary>
        /// A value that is not a string reads as null.
        /// </summary>
        internal static string Text(Player who, string key) { return Get(who, key) as string; }

        /// <summary>True when the player runs the mod, going by their version stamp.</summary>
        internal static bool Runs(Player who) { return !string.IsNullOrEmpty(Text(who, Stamp)); }

        internal static ExitGames.Client.Photon.Hashtable Bag(Player who)
        {
            try { return who == null ? null : who.CustomProperties; }
            catch { return null; }
        }

        private static string _stampedIn = "";

        /// <summary>
        /// Puts our version stamp on ourselves once per room, and again if it went missing.
        /// </summary>
        internal static void KeepStamp()
        {
            var room = RoomName;
            // Leaving the room forgets the last stamp, so rejoining the same room stamps again.
            if (room.Length == 0) { _stampedIn = ""; return; }
            // If our own stamp is gone, the early return is skipped and it is written again.
            if (room == _stampedIn && Runs(Self)) return;
            // The room is remembered only after a successful write, so a failed write is retried
            // on the next call.
            if (Put(Stamp, "1.0.0")) _stampedIn = room;
        }
    }
}
