// Stand-in for the game's executable with BepInEx inside: boots the engine, the game and the
// plug-in, and turns device input (one command a line) into frames, keys and clicks.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using Photon.Pun;
using Photon.Realtime;
using Photon.Voice.Unity;
using UnityEngine;

namespace Start
{
    public sealed class Host
    {
        public bool Quit;
        int logSeen;
        Vector2 mouse;

        /// <summary>Makes the game folder, loads the plug-in the way BepInEx does (unless told to leave it out), then starts the game.</summary>
        public string Boot(string dir, string microphone = null, bool plugin = true)
        {
            dir = Path.GetFullPath(dir);
            Directory.CreateDirectory(dir);
            Application.persistentDataPath = Path.Combine(dir, "saves");
            Directory.CreateDirectory(Application.persistentDataPath);
            Recorder.MicrophoneFile = microphone;
            // The plug-in's lines are shown by the `log` command and kept in BepInEx/LogOutput.log.
            ManualLogSource.ToConsole = false;
            if (plugin) Chainloader.Load(dir, Assembly.Load("AllInOneHost"));
            GameBoot.Start();
            Step(10);
            return string.Join("\n", ManualLogSource.Lines) + "\n";
        }

        public void Close() => EngineLoop.Quit();

        /// <summary>Runs one command and returns what a player would see of it.</summary>
        public string Run(string line)
        {
            var words = Split(line);
            if (words.Count == 0) return "";
            string cmd = words[0].ToLowerInvariant();
            try
            {
                switch (cmd)
                {
                    case "key": Key(Code(words[1]), true); Step(1); Key(Code(words[1]), false); Step(1); return "";
                    case "down": Key(Code(words[1]), true); Step(1); return "";
                    case "up": Key(Code(words[1]), false); Step(1); return "";
                    case "type":
                        foreach (char c in line.Substring(line.IndexOf(' ') + 1))
                        {
                            Input.HostText(c.ToString());
                            GuiFrame.Queue(new Event { type = EventType.KeyDown, character = c, keyCode = KeyCode.None, mousePosition = mouse });
                            Step(1);
                        }
                        return "";
                    case "click":
                        {
                            Vector2 at = words.Count >= 3 && IsNumber(words[1]) && !line.Contains('"') ? new Vector2(Num(words[1]), Num(words[2])) : Find(words[1], words.Count > 2 ? (int)Num(words[2]) : 1);
                            Click(at);
                            return "";
                        }
                    case "drag": Drag(new Vector2(Num(words[1]), Num(words[2])), new Vector2(Num(words[3]), Num(words[4]))); return "";
                    case "wheel":
                        mouse = new Vector2(Num(words[1]), Num(words[2]));
                        Input.HostMouse(new Vector2(mouse.x, Screen.height - mouse.y));
                        Input.HostScroll(new Vector2(0, -Num(words[3])));
                        GuiFrame.Queue(new Event { type = EventType.ScrollWheel, mousePosition = mouse, delta = new Vector2(0, Num(words[3])) });
                        Step(1);
                        return "";
                    case "frames": Step(words.Count > 1 ? (int)Num(words[1]) : 1); return "";
                    case "screen": Step(1); return Screen_();
                    case "world": Step(1); return GameBoot.Describe();
                    case "join":
                        {
                            string id = words.Count > 2 && words[2] != "--plugin" ? words[2] : SteamIdOf(words[1]);
                            bool plugin = words.Skip(2).Any(w => w == "--plugin");
                            Player joined = LocalRoom.Join(words[1], id, plugin);
                            if (joined == null) return "refused: " + LocalRoom.LastRefusal + "\n";
                            // A guest whose game runs the plug-in too: their copy puts its version stamp on them.
                            if (plugin) joined.SetCustomProperties(new ExitGames.Client.Photon.Hashtable { ["aio:ver"] = Chainloader.PluginInfos.Values.First().Metadata.Version.ToString() });
                            // It hands the host its mod list (event 151: version, name\x1Fversion records split by \x1E): itself and the mods named after --plugin ("A,B").
                            int named = words.IndexOf("--plugin") + 1;
                            var mods = new[] { Chainloader.PluginInfos.Values.First().Metadata }.Select(m => m.Name + "\u001F" + m.Version)
                                .Concat(named > 0 && named < words.Count ? words[named].Split(',').Select(m => m.Trim() + "\u001F") : Enumerable.Empty<string>());
                            if (plugin) LocalRoom.Deliver(joined, 151, new object[] { Chainloader.PluginInfos.Values.First().Metadata.Version.ToString(), string.Join("\u001E", mods) });
                            Step(5);
                            return "";
                        }
                    case "leave":
                        {
                            var p = PhotonNetwork.PlayerListOthers.FirstOrDefault(x => x.NickName == words[1]);
                            if (p == null) return "no player named " + words[1] + "\n";
                            LocalRoom.Leave(p);
                            Step(5);
                            return "";
                        }
                    case "as": return As(words);
                    case "serve":
                        {
                            // serve [ADDRESS:]PORT — this game's room is served to guest start programs.
                            int colon = words[1].LastIndexOf(':');
                            try { RoomLink.Serve(colon > 0 ? words[1].Substring(0, colon) : "127.0.0.1", int.Parse(words[1].Substring(colon + 1), CultureInfo.InvariantCulture)); }
                            catch (System.Net.Sockets.SocketException e) { return "refused: " + e.Message + "\n"; }
                            return "serving the room on " + words[1] + "\n";
                        }
                    case "connect":
                        {
                            // connect ADDRESS:PORT [NICK] — this game joins the room served there, as a guest with the plug-in.
                            int colon = words[1].LastIndexOf(':');
                            string nick = words.Count > 2 ? words[2] : "Guest";
                            bool ok = RoomLink.Join(words[1].Substring(0, colon), int.Parse(words[1].Substring(colon + 1), CultureInfo.InvariantCulture), nick, SteamIdOf(nick), true);
                            if (!ok) return "refused: no answer from " + words[1] + "\n";
                            Step(5);
                            return "joined the room on " + words[1] + " as " + PhotonNetwork.LocalPlayer + "\n";
                        }
                    case "log": return Log();
                    case "quit": Quit = true; return "";
                    default: return "unknown command: " + cmd + "\n";
                }
            }
            catch (Exception e) when (e is ArgumentOutOfRangeException || e is FormatException || e is ArgumentException || e is InvalidOperationException)
            {
                return "bad command: " + line + " (" + e.Message + ")\n";
            }
        }

        // What a joined player's own game (or his mod) does, as input: an RPC on a player's body, a move of his own, an object
        // made over the network, an event raised.
        string As(List<string> words)
        {
            Player who = PhotonNetwork.PlayerListOthers.FirstOrDefault(x => x.NickName == words[1]);
            PlayerAvatar body = who != null ? GameBoot.Avatar(who) : null;
            if (body == null) return "no player named " + words[1] + "\n";
            Vector3 At(int i) => new Vector3(Num(words[i]), Num(words[i + 1]), Num(words[i + 2]));
            switch (words[2].ToLowerInvariant())
            {
                case "rpc":
                    {
                        Player on = LocalRoom.Find(words[3]);
                        PlayerAvatar target = on != null ? GameBoot.Avatar(on) : null;
                        if (target == null) return "no player named " + words[3] + "\n";
                        // true/false and numbers are read as such, other words as text.
                        object[] args = words.Skip(5).Select(w => bool.TryParse(w, out bool b) ? b
                            : int.TryParse(w, NumberStyles.Integer, CultureInfo.InvariantCulture, out int n) ? n : IsNumber(w) ? Num(w) : (object)w).ToArray();
                        if (!target.photonView.RpcFrom(who, words[4], args)) return "no method " + words[4] + " on " + words[3] + "\n";
                        break;
                    }
                case "move": body.transform.position = words[3] == "by" ? body.transform.position + At(4) : At(3); break;
                case "make":
                    if (PhotonNetwork.InstantiateAs(who, words[3], words.Count > 6 ? At(4) : body.transform.position, Quaternion.identity) == null)
                        return "could not make " + words[3] + "\n";
                    break;
                case "event": LocalRoom.Deliver(who, (byte)Num(words[3]), null); break;
                default: return "unknown: as NAME " + words[2] + " (rpc, move, make, event)\n";
            }
            Step(1);
            return "";
        }

        public void Step(int frames)
        {
            // Frames advance only when a command calls Step, so the game stands still between
            // commands. A real game's engine loop ticks on its own in real time.
            for (int i = 0; i < Math.Max(1, frames); i++) { if (RoomLink.Active) RoomLink.Pump(); EngineLoop.Step(); }
        }

        public string Log()
        {
            var lines = ManualLogSource.Lines;
            var sb = new StringBuilder();
            for (; logSeen < lines.Count; logSeen++) sb.Append(lines[logSeen]).Append('\n');
            return sb.ToString();
        }

        public IEnumerable<(string Text, Rect Rect)> Drawn => GuiFrame.Drawn;

        string Screen_()
        {
            var sb = new StringBuilder();
            foreach (var (text, r) in GuiFrame.Drawn)
                sb.Append(string.Format(CultureInfo.InvariantCulture, "({0:0},{1:0} {2:0}x{3:0}) {4}\n", r.x, r.y, r.width, r.height, text.Replace("\n", " / ")));
            return sb.ToString();
        }

        Vector2 Find(string label, int nth)
        {
            var all = GuiFrame.Drawn.Where(d => d.Text.Trim() == label).ToList();
            if (all.Count == 0) all = GuiFrame.Drawn.Where(d => string.Equals(d.Text.Trim(), label, StringComparison.OrdinalIgnoreCase)).ToList();
            if (all.Count < nth) throw new ArgumentException("no text \"" + label + "\" on the screen");
            return all[nth - 1].Rect.center;
        }

        void Key(KeyCode key, bool down)
        {
            Input.HostKey(key, down);
            if (key >= KeyCode.Mouse0 && key <= KeyCode.Mouse6)
            {
                int button = key - KeyCode.Mouse0;
                Input.HostButton(button, down);
                GuiFrame.Queue(new Event { type = down ? EventType.MouseDown : EventType.MouseUp, button = button, mousePosition = mouse });
            }
            else GuiFrame.Queue(new Event { type = down ? EventType.KeyDown : EventType.KeyUp, keyCode = key, mousePosition = mouse, modifiers = Mods() });
        }

        // The modifier keys held down, as the keyboard reports them with a key.
        static EventModifiers Mods() =>
            (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift) ? EventModifiers.Shift : 0)
            | (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl) ? EventModifiers.Control : 0)
            | (Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt) ? EventModifiers.Alt : 0);

        void Move(Vector2 at)
        {
            mouse = at;
            Input.HostMouse(new Vector2(at.x, Screen.height - at.y));
        }

        void Click(Vector2 at)
        {
            Move(at);
            Input.HostButton(0, true);
            GuiFrame.Queue(new Event { type = EventType.MouseDown, button = 0, mousePosition = at, clickCount = 1 });
            Step(1);
            Input.HostButton(0, false);
            GuiFrame.Queue(new Event { type = EventType.MouseUp, button = 0, mousePosition = at, clickCount = 1 });
            Step(1);
        }

        void Drag(Vector2 from, Vector2 to)
        {
            Move(from);
            Input.HostButton(0, true);
            GuiFrame.Queue(new Event { type = EventType.MouseDown, button = 0, mousePosition = from, clickCount = 1 });
            Step(1);
            const int steps = 5;
            Vector2 last = from;
            for (int i = 1; i <= steps; i++)
            {
                Vector2 p = Vector2.Lerp(from, to, i / (float)steps);
                Move(p);
                GuiFrame.Queue(new Event { type = EventType.MouseDrag, button = 0, mousePosition = p, delta = p - last });
                last = p;
                Step(1);
            }
            Input.HostButton(0, false);
            GuiFrame.Queue(new Event { type = EventType.MouseUp, button = 0, mousePosition = to, clickCount = 1 });
            Step(1);
        }

        /// <summary>The same made-up Steam id for the same name in every run.</summary>
        public static string SteamIdOf(string name)
        {
            long h = 0;
            foreach (char c in name) h = (h * 31 + c) % 1000000000L;
            return "7656119" + (8000000000L + h).ToString(CultureInfo.InvariantCulture);
        }

        static KeyCode Code(string name) => (KeyCode)Enum.Parse(typeof(KeyCode), name, true);
        static bool IsNumber(string s) => float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out _);
        static float Num(string s) => float.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture);

        /// <summary>Splits a command line at spaces; a "quoted label" stays one word.</summary>
        static List<string> Split(string line)
        {
            var words = new List<string>();
            var sb = new StringBuilder();
            bool quoted = false, any = false;
            foreach (char c in line.Trim())
            {
                if (c == '"') { quoted = !quoted; any = true; continue; }
                if (c == ' ' && !quoted) { if (any) words.Add(sb.ToString()); sb.Clear(); any = false; continue; }
                sb.Append(c); any = true;
            }
            if (any) words.Add(sb.ToString());
            return words;
        }
    }
}
