// Stand-in for the game's executable with BepInEx inside: the start program.
using System;
using System.IO;

namespace Start
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string dir = "game", script = null, mic = null, hostRoom = null, joinRoom = null, name = null;
            bool plugin = true;
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--dir" && i + 1 < args.Length) dir = args[++i];
                else if (args[i] == "--script" && i + 1 < args.Length) script = args[++i];
                else if (args[i] == "--host-room" && i + 1 < args.Length) hostRoom = args[++i];
                else if (args[i] == "--join-room" && i + 1 < args.Length) joinRoom = args[++i];
                else if (args[i] == "--name" && i + 1 < args.Length) name = args[++i];
                else if (args[i] == "--no-plugin") plugin = false;
                else if (args[i].EndsWith(".wav", StringComparison.OrdinalIgnoreCase)) mic = args[i];
                else { Console.Error.WriteLine("usage: Start [--dir GAMEFOLDER] [--script FILE] [--no-plugin] [--name NICK] [--host-room [ADDRESS:]PORT | --join-room ADDRESS:PORT] [MICROPHONE.wav]"); return 2; }
            }
            // A game runs as the Steam user --name names (a guest's always has one): its body carries that name and id from the
            // start. Its own room, before it joins the served one, is its own too (room names differ between rooms).
            if (joinRoom != null) name ??= "Guest";
            if (name != null) { Steamworks.SteamClient.Name = name; Steamworks.SteamClient.SteamId = ulong.Parse(Host.SteamIdOf(name)); GameBoot.RoomName = name + "'s room"; }
            var host = new Host();
            host.Boot(dir, mic, plugin);
            // Two start programs in one room: this one serves it, or joins the one served there.
            if (hostRoom != null) Console.Write(host.Run("serve " + hostRoom));
            if (joinRoom != null) { string said = host.Run("connect " + joinRoom + " " + name); Console.Write(said); if (said.StartsWith("refused")) return 1; }
            TextReader input = script != null ? new StringReader(File.ReadAllText(script)) : Console.In;
            string line;
            while ((line = input.ReadLine()) != null)
            {
                if (line.Trim().Length == 0 || line.TrimStart().StartsWith("#")) continue;
                if (script != null) Console.WriteLine("> " + line);
                Console.Write(host.Run(line));
                if (host.Quit) break;
            }
            host.Close();
            return 0;
        }
    }
}
