// Stand-in for the game's executable with BepInEx inside: the start program.
using System;
using System.IO;

namespace Start
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string dir = "game", script = null, mic = null;
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--dir" && i + 1 < args.Length) dir = args[++i];
                else if (args[i] == "--script" && i + 1 < args.Length) script = args[++i];
                else if (args[i].EndsWith(".wav", StringComparison.OrdinalIgnoreCase)) mic = args[i];
                else { Console.Error.WriteLine("usage: Start [--dir GAMEFOLDER] [--script FILE] [MICROPHONE.wav]"); return 2; }
            }
            var host = new Host();
            host.Boot(dir, mic);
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
