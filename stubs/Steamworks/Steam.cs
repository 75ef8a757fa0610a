// Stand-in for the Steam client library: ids, friends, a lobby held in this process and the overlay invite call.
using System;
using System.Collections.Generic;
using System.Linq;
using Steamworks.Data;

namespace Steamworks
{
    public struct SteamId : IEquatable<SteamId>
    {
        public ulong Value;
        public SteamId(ulong value) { Value = value; }
        public bool IsValid => Value != 0;
        public static implicit operator SteamId(ulong value) => new SteamId(value);
        public static implicit operator ulong(SteamId id) => id.Value;
        public bool Equals(SteamId other) => Value == other.Value;
        public override bool Equals(object obj) => obj is SteamId s && Equals(s);
        public override int GetHashCode() => Value.GetHashCode();
        public static bool operator ==(SteamId a, SteamId b) => a.Value == b.Value;
        public static bool operator !=(SteamId a, SteamId b) => a.Value != b.Value;
        public override string ToString() => Value.ToString();
    }

    public struct Friend
    {
        public SteamId Id;
        public Friend(SteamId steamid) { Id = steamid; }
        public string Name => SteamClient.Names.TryGetValue(Id.Value, out string n) ? n : Id.ToString();
        public override string ToString() => Name + " (" + Id + ")";
    }

    public static class SteamClient
    {
        public static bool IsValid = true;
        public static SteamId SteamId = new SteamId(76561190000000001UL);
        public static string Name = "Host";
        // Names of the Steam users this process knows (the start program fills it as players join).
        public static readonly Dictionary<ulong, string> Names = new Dictionary<ulong, string>();
    }

    public static class SteamFriends
    {
        // How many times the invite overlay was opened.
        public static int InviteOverlays;

        public static void OpenGameInviteOverlay(SteamId lobbyId) { InviteOverlays++; }
    }

    public static class SteamMatchmaking
    {
        private static ulong _nextLobby = 109775240000000001UL;

        // A new lobby owned by the local Steam user, who is its first member.
        public static Lobby CreateLobby(int maxMembers)
        {
            var lobby = new Lobby(new SteamId(_nextLobby++));
            Lobby.State s = lobby.Data;
            s.MaxMembers = maxMembers; s.Owner = SteamClient.SteamId;
            s.Members.Add(new Friend(SteamClient.SteamId));
            return lobby;
        }
    }
}

namespace Steamworks.Data
{
    // A handle on a lobby; its state lives in this process, shared by every copy of the handle.
    public struct Lobby
    {
        public sealed class State
        {
            public int MaxMembers;
            public bool Joinable = true;
            public bool Public = true;
            public SteamId Owner;
            public readonly List<Friend> Members = new List<Friend>();
        }

        private static readonly Dictionary<ulong, State> All = new Dictionary<ulong, State>();

        public SteamId Id { get; internal set; }
        public Lobby(SteamId id) { Id = id; }

        public State Data
        {
            get
            {
                if (!Id.IsValid) return new State();
                if (!All.TryGetValue(Id.Value, out State s)) All[Id.Value] = s = new State();
                return s;
            }
        }

        public int MaxMembers { get => Data.MaxMembers; set => Data.MaxMembers = value; }
        public int MemberCount => Data.Members.Count;
        public IEnumerable<Friend> Members => Data.Members.ToList();
        public Friend Owner { get => new Friend(Data.Owner); set => Data.Owner = value.Id; }

        public bool SetJoinable(bool b) { Data.Joinable = b; return true; }
        public bool SetPublic() { Data.Public = true; return true; }
        public bool SetPrivate() { Data.Public = false; return true; }

        // Stand-in only: a Steam user enters or leaves the lobby.
        public bool AddMember(Friend friend)
        {
            if (!Data.Joinable || (Data.MaxMembers > 0 && Data.Members.Count >= Data.MaxMembers) || Data.Members.Any(m => m.Id == friend.Id)) return false;
            Data.Members.Add(friend);
            return true;
        }
        public bool RemoveMember(SteamId id) => Data.Members.RemoveAll(m => m.Id == id) > 0;

        public override string ToString() => "Lobby " + Id + " (" + MemberCount + "/" + MaxMembers + ")";
    }
}
