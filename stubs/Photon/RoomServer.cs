// Stand-in for the game server's room across processes: a plain TCP room server on this machine.
// The hosting start program serves its room; a guest start program joins it. One line a message:
// guest->server: hello NICK UID PLUGIN | pp ACTOR KEY VALUE | rp KEY VALUE
// server->guest: room NAME | you ACTOR | add ACTOR NICK UID | master ACTOR | pp .. | rp .. | del ACTOR | ready
// both ways: rpc SENDER TO GROUP VIEW OBJECT METHOD ARGS, an RPC on a view numbered alike everywhere (a player's own,
// or a room object's) | inst SENDER EVENT, an object made over the network | gone SENDER ID, one destroyed | ev SENDER
// CODE TO GROUP CONTENT, a plug-in's own event; while this program's message queue is paused (a level loading) these
// wait. After ready, the server sends a newcomer what the room keeps (its store of these), in order.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using ExitGames.Client.Photon;
using Photon.Realtime;
using Hashtable = ExitGames.Client.Photon.Hashtable;
using Quaternion = UnityEngine.Quaternion;
using Vector3 = UnityEngine.Vector3;

namespace Photon.Pun
{
    public static class RoomLink
    {
        sealed class Link
        {
            public TcpClient Tcp;
            public StreamWriter Out;
            public int Actor;
            // While a newcomer is let in: what the room sends meanwhile, for after what it keeps.
            public List<string> Later;
            public void Send(string line) { try { lock (this) { Out.Write(line + "\n"); Out.Flush(); } } catch (Exception) { } }
        }

        static TcpListener _listener;
        static readonly List<Link> Links = new List<Link>();
        static readonly ConcurrentQueue<(Link, string)> Inbox = new ConcurrentQueue<(Link, string)>();
        static Link _server;
        static bool _telling;

        public static bool Active => _listener != null || _server != null || !Inbox.IsEmpty;

        // This start program serves its room on the given address and port.
        public static void Serve(string address, int port)
        {
            _listener = new TcpListener(IPAddress.Parse(address), port);
            _listener.Start();
            Hook();
            // Every player who comes or goes here, a guest's game or one the start program adds, is told to the guests.
            if (!_telling)
            {
                _telling = true;
                LocalRoom.Joined += p => { if (_listener != null) Broadcast("add " + p.ActorNumber + " " + Enc(p.NickName) + " " + Enc(p.UserId ?? ""), null); };
                LocalRoom.Left += p => { if (_listener != null) Broadcast("del " + p.ActorNumber, null); };
            }
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        var link = new Link { Tcp = _listener.AcceptTcpClient() };
                        link.Out = new StreamWriter(link.Tcp.GetStream(), new UTF8Encoding(false));
                        Read(link);
                    }
                }
                catch (Exception) { }
            }) { IsBackground = true }.Start();
        }

        // Stops serving: the listener and every guest's line are closed (their players leave as the lines end).
        public static void Stop()
        {
            _listener?.Stop();
            _listener = null;
            Player.Sent = null;
            Room.Sent = null;
            PhotonNetwork.Relay = null;
            lock (Links) foreach (Link l in Links) l.Tcp.Close();
        }

        // This start program leaves its own room and joins the served one; false when no answer came.
        public static bool Join(string address, int port, string nick, string userId, bool hasPlugin, int waitMs = 10000)
        {
            var tcp = new TcpClient();
            try { tcp.Connect(address, port); } catch (SocketException) { return false; }
            _server = new Link { Tcp = tcp, Out = new StreamWriter(tcp.GetStream(), new UTF8Encoding(false)) };
            var reader = new StreamReader(tcp.GetStream(), Encoding.UTF8);
            _server.Send("hello " + Enc(nick) + " " + Enc(userId) + " " + (hasPlugin ? "1" : "0"));
            string name = "Room";
            int me = 0, master = 0;
            var others = new List<Player>();
            var props = new List<string>();
            var task = reader.ReadLineAsync();
            string line;
            while (task.Wait(waitMs) && (line = task.Result) != null)
            {
                var w = line.Split(' ');
                if (w[0] == "ready") break;
                if (w[0] == "room") name = (string)Dec(w[1]);
                else if (w[0] == "you") me = Int(w[1]);
                else if (w[0] == "master") master = Int(w[1]);
                else if (w[0] == "add") others.Add(new Player((string)Dec(w[2]), Int(w[1]), false, (string)Dec(w[3])));
                else props.Add(line);
                task = reader.ReadLineAsync();
            }
            if (me == 0) { tcp.Close(); _server = null; return false; }
            if (PhotonNetwork.InRoom)
            {
                foreach (Player p in PhotonNetwork.PlayerListOthers) LocalRoom.Leave(p);
                PhotonNetwork.LeaveRoom(false);
            }
            PhotonNetwork.LocalPlayer.NickName = nick;
            PhotonNetwork.LocalPlayer.UserId = userId;
            var room = new Room(name, new RoomOptions { MaxPlayers = 6 });
            foreach (Player p in others) { if (p.ActorNumber == me) continue; p.RoomReference = room; room.Players[p.ActorNumber] = p; }
            room.MasterClientId = master;
            room.NextActorNumber = me;
            PhotonNetwork.Enter(room, false);
            foreach (string l in props) Apply(_server, l);
            foreach (Player p in PhotonNetwork.PlayerListOthers) LocalRoom.Told(p);
            // What this player carried from before is told to the room.
            var mine = new Hashtable();
            foreach (var kv in PhotonNetwork.LocalPlayer.CustomProperties) mine[kv.Key] = kv.Value;
            if (mine.Count > 0) Sent(PhotonNetwork.LocalPlayer, mine);
            Hook();
            _server.Tcp = tcp;
            new Thread(() => Loop(_server, reader)) { IsBackground = true }.Start();
            return true;
        }

        static void Hook()
        {
            Player.Sent = Sent;
            Room.Sent = changes => { Broadcast("rp " + Table(changes), null); };
            PhotonNetwork.Relay = Relay;
        }

        static bool _relaying;

        // What goes to the other programs; an object made or ended from there does not go back.
        static void Relay(byte code, object content, int[] to, ReceiverGroup group)
        {
            string line = _relaying ? null : Line(PhotonNetwork.LocalPlayer.ActorNumber, code, content, to, group);
            if (line != null) Broadcast(line, null);
        }

        // An event as the line that carries it: an RPC on a view numbered alike everywhere, an object made over the network
        // and its end, a plug-in's own event (codes under 200); null for what stays in this program.
        static string Line(int sender, byte code, object content, int[] to, ReceiverGroup group)
        {
            string me = sender + " ";
            if (code < 200) return Sendable(content) ? "ev " + me + code + " " + Enc(to) + " " + (int)group + " " + Enc(content) : null;
            if (!(content is Hashtable h)) return null;
            if (code == 202) return Sendable(h[(byte)5]) ? "inst " + me + Enc(h) : null;
            if (code == 204) return h[(byte)0] is int made ? "gone " + me + made : null;
            if (code != 200 || !(h[(byte)0] is int id) || !(h[(byte)4] is object[] args)) return null;
            PhotonView view = PhotonView.Find(id);
            if (view == null || (id >= 1000 && id / 1000 != view.OwnerActorNr) || !args.All(Sendable)) return null;
            return "rpc " + me + Enc(to) + " " + (int)group + " " + id + " " + Enc(view.name) + " " + Enc(h[(byte)3]) + " " + Enc(args);
        }

        // Whether a player plays in another start program (for a guest, everyone else): what is addressed to him runs there.
        internal static bool Elsewhere(Player p)
        {
            if (p == null || p.IsLocal) return false;
            if (_server != null) return true;
            lock (Links) return Links.Any(l => l.Actor == p.ActorNumber);
        }

        static bool Sendable(object v) => v == null || v is string || v is bool || v is byte || v is short || v is int || v is long || v is float || v is double || v is Enum
            || v is Vector3 || v is Quaternion || v is string[] || v is int[] || (v is object[] a && a.All(Sendable))
            || (v is Hashtable t && t.All(kv => Sendable(kv.Key) && Sendable(kv.Value)));

        static void Sent(Player p, Hashtable changes)
        {
            if (p.RoomReference == null) return;
            Broadcast("pp " + p.ActorNumber + " " + Table(changes), null);
        }

        static void Broadcast(string line, Link except)
        {
            if (_server != null) { _server.Send(line); return; }
            lock (Links) foreach (Link l in Links) if (l != except && l.Later != null) l.Later.Add(line); else if (l != except && l.Actor != 0) l.Send(line);
        }

        static void Read(Link link)
        {
            var reader = new StreamReader(link.Tcp.GetStream(), Encoding.UTF8);
            new Thread(() => Loop(link, reader)) { IsBackground = true }.Start();
        }

        static void Loop(Link link, StreamReader reader)
        {
            try { string line; while ((line = reader.ReadLine()) != null) Inbox.Enqueue((link, line)); }
            catch (Exception) { }
            Inbox.Enqueue((link, "bye"));
        }

        // The start program calls this each frame: what came in is done here, on the game's thread.
        public static void Pump()
        {
            while (PhotonNetwork.IsMessageQueueRunning && Held.Count > 0) Take(Held.Dequeue());
            while (Inbox.TryDequeue(out var item))
            {
                if (Held.Count > 0 || (!PhotonNetwork.IsMessageQueueRunning && new[] { "rpc ", "inst ", "gone ", "ev " }.Any(item.Item2.StartsWith)))
                    Held.Enqueue(item);
                else Take(item);
            }
        }

        static readonly Queue<(Link, string)> Held = new Queue<(Link, string)>();

        static void Take((Link, string) item)
        {
            try { Apply(item.Item1, item.Item2); }
            catch (Exception e) { UnityEngine.Debug.LogWarning("[room server] " + item.Item2 + ": " + e.Message); }
        }

        static void Apply(Link from, string line)
        {
            var w = line.Split(' ');
            Room room = PhotonNetwork.CurrentRoom;
            switch (w[0])
            {
                case "hello":
                    {
                        from.Later = new List<string>();
                        lock (Links) Links.Add(from);
                        Player p = LocalRoom.Join((string)Dec(w[1]), (string)Dec(w[2]), w[3] == "1");
                        if (p == null) { lock (Links) Links.Remove(from); from.Tcp.Close(); return; }
                        from.Send("room " + Enc(room.Name));
                        from.Send("you " + p.ActorNumber);
                        foreach (Player o in PhotonNetwork.PlayerList)
                        {
                            from.Send("add " + o.ActorNumber + " " + Enc(o.NickName) + " " + Enc(o.UserId ?? ""));
                            if (o.CustomProperties.Count > 0) from.Send("pp " + o.ActorNumber + " " + Table(o.CustomProperties));
                        }
                        if (room.CustomProperties.Count > 0) from.Send("rp " + Table(room.CustomProperties));
                        from.Send("master " + room.MasterClientId);
                        from.Send("ready");
                        from.Actor = p.ActorNumber;
                        // What the room keeps for newcomers follows, in its order (the objects made over the network and
                        // what was sent to be kept; a room object's maker is the host), then what it sent as he came in.
                        foreach (EventData e in PhotonNetwork.RoomCache.ToList())
                        {
                            string kept = Line(e.Sender > 0 ? e.Sender : room.MasterClientId, e.Code, e.CustomData, null, ReceiverGroup.Others);
                            if (kept != null) from.Send(kept);
                        }
                        foreach (string later in from.Later) from.Send(later);
                        from.Later = null;
                        return;
                    }
                case "add":
                    {
                        int a = Int(w[1]);
                        if (room == null || room.Players.ContainsKey(a)) return;
                        var p = new Player((string)Dec(w[2]), a, false, (string)Dec(w[3])) { RoomReference = room };
                        room.Players[a] = p;
                        PhotonNetwork.Callbacks<IInRoomCallbacks>(c => c.OnPlayerEnteredRoom(p));
                        LocalRoom.Told(p);
                        return;
                    }
                case "del":
                    {
                        Player p = room?.GetPlayer(Int(w[1]));
                        if (p != null) LocalRoom.Leave(p);
                        return;
                    }
                case "bye":
                    {
                        if (from == _server) { _server = null; return; }
                        lock (Links) Links.Remove(from);
                        Player p = room?.GetPlayer(from.Actor);
                        if (p != null) LocalRoom.Leave(p);
                        return;
                    }
                case "pp":
                case "rp":
                    {
                        if (room == null) return;
                        bool player = w[0] == "pp";
                        Player p = player ? room.GetPlayer(Int(w[1])) : null;
                        if (player && p == null) return;
                        var changes = Untable(w.Skip(player ? 2 : 1).ToArray());
                        // Taken in as the server's word: merged and told here, not sent back.
                        var changed = Room.Merge(player ? p.CustomProperties : room.CustomProperties, changes);
                        if (player) PhotonNetwork.Callbacks<IInRoomCallbacks>(c => c.OnPlayerPropertiesUpdate(p, changed));
                        else PhotonNetwork.Callbacks<IInRoomCallbacks>(c => c.OnRoomPropertiesUpdate(changed));
                        // The server passes the change on to the other guests.
                        if (_server == null) Broadcast(line, from);
                        return;
                    }
                case "master":
                    if (room != null) room.MasterClientId = Int(w[1]);
                    return;
                case "inst":
                case "gone":
                    {
                        Player sender = room?.GetPlayer(Int(w[1]));
                        if (sender == null) return;
                        if (_server == null) Broadcast(line, from);
                        _relaying = true;
                        try
                        {
                            if (w[0] == "inst" && Dec(w[2]) is Hashtable ev && ev[(byte)7] is int id && PhotonView.Find(id) == null) PhotonNetwork.NetworkInstantiate(ev, sender);
                            if (w[0] == "gone")
                                foreach (PhotonView v in PhotonView.All.Where(v => v.InstantiationId == Int(w[2])).ToList())
                                    if (v != null) PhotonNetwork.RemoveInstantiatedGO(v.gameObject, true);
                        }
                        finally { _relaying = false; }
                        return;
                    }
                case "ev":
                    {
                        Player sender = room?.GetPlayer(Int(w[1]));
                        var to = (int[])Dec(w[3]);
                        if (sender == null) return;
                        if (_server == null) Broadcast(line, from);
                        int me = PhotonNetwork.LocalPlayer.ActorNumber;
                        if (to != null ? !to.Contains(me) : (ReceiverGroup)Int(w[4]) == ReceiverGroup.MasterClient && !PhotonNetwork.IsMasterClient) return;
                        LocalRoom.Deliver(sender, (byte)Int(w[2]), Dec(w[5]));
                        return;
                    }
                case "rpc":
                    {
                        Player sender = room?.GetPlayer(Int(w[1]));
                        var to = (int[])Dec(w[2]);
                        var group = (ReceiverGroup)Int(w[3]);
                        if (sender == null) return;
                        // The server passes it on to the other guests; each takes what is meant for it.
                        if (_server == null) Broadcast(line, from);
                        if (to != null ? !to.Any(a => room.GetPlayer(a) is Player p && !Elsewhere(p)) : group == ReceiverGroup.MasterClient && !PhotonNetwork.IsMasterClient) return;
                        PhotonView view = PhotonView.Find(Int(w[4]));
                        if (view == null || view.name != (string)Dec(w[5])) return;
                        // What it does in turn (a hurt body's new health, a grab the host links) crosses too.
                        PhotonNetwork.RunRpc(view, (string)Dec(w[6]), sender, (object[])Dec(w[7]));
                        return;
                    }
            }
        }

        static int Int(string s) => int.Parse(s, CultureInfo.InvariantCulture);

        static string Table(Hashtable t) => string.Join(" ", t.Select(kv => Enc(kv.Key) + " " + Enc(kv.Value)));

        static Hashtable Untable(string[] words)
        {
            var t = new Hashtable();
            for (int i = 0; i + 1 < words.Length; i += 2) t[Dec(words[i])] = Dec(words[i + 1]);
            return t;
        }

        // A value as one word: a type letter, then the value; a list is a(...) of such words split by commas.
        static string Enc(object v)
        {
            var c = CultureInfo.InvariantCulture;
            switch (v)
            {
                case null: return "n";
                case string s: return "s" + Convert.ToBase64String(Encoding.UTF8.GetBytes(s));
                case bool b: return b ? "b1" : "b0";
                case byte y: return "y" + y.ToString(c);
                case short h: return "h" + h.ToString(c);
                case int i: return "i" + i.ToString(c);
                case long l: return "l" + l.ToString(c);
                case float f: return "f" + f.ToString("R", c);
                case double d: return "d" + d.ToString("R", c);
                case string[] ss: return "S(" + string.Join(",", ss.Select(Enc)) + ")";
                case int[] ii: return "I(" + string.Join(",", ii.Select(x => Enc(x))) + ")";
                case Hashtable t: return "H(" + string.Join(",", t.Select(kv => Enc(kv.Key) + "," + Enc(kv.Value))) + ")";
                case Vector3 v3: return "V(" + Enc(v3.x) + "," + Enc(v3.y) + "," + Enc(v3.z) + ")";
                case Quaternion q: return "Q(" + Enc(q.x) + "," + Enc(q.y) + "," + Enc(q.z) + "," + Enc(q.w) + ")";
                case object[] oo: return "a(" + string.Join(",", oo.Select(Enc)) + ")";
                case Enum e: return Enc(Convert.ChangeType(e, e.GetTypeCode(), c));
                default: return "s" + Convert.ToBase64String(Encoding.UTF8.GetBytes(v.ToString()));
            }
        }

        static object Dec(string s) { int at = 0; return Dec(s, ref at); }

        static object Dec(string s, ref int at)
        {
            char t = s[at++];
            if (t == 'a' || t == 'S' || t == 'I' || t == 'V' || t == 'Q' || t == 'H')
            {
                at++; // '('
                var items = new List<object>();
                while (s[at] != ')') { items.Add(Dec(s, ref at)); if (s[at] == ',') at++; }
                at++;
                if (t == 'S') return items.Cast<string>().ToArray();
                if (t == 'I') return items.Cast<int>().ToArray();
                if (t == 'H') { var h = new Hashtable(); for (int i = 0; i + 1 < items.Count; i += 2) h[items[i]] = items[i + 1]; return h; }
                if (t == 'V') return new Vector3((float)items[0], (float)items[1], (float)items[2]);
                if (t == 'Q') return new Quaternion((float)items[0], (float)items[1], (float)items[2], (float)items[3]);
                return items.ToArray();
            }
            int start = at;
            while (at < s.Length && s[at] != ',' && s[at] != ')') at++;
            string body = s.Substring(start, at - start);
            var c = CultureInfo.InvariantCulture;
            switch (t)
            {
                case 'n': return null;
                case 's': return Encoding.UTF8.GetString(Convert.FromBase64String(body));
                case 'b': return body == "1";
                case 'y': return byte.Parse(body, c);
                case 'h': return short.Parse(body, c);
                case 'i': return int.Parse(body, c);
                case 'l': return long.Parse(body, c);
                case 'f': return float.Parse(body, c);
                default: return double.Parse(body, c);
            }
        }
    }
}
