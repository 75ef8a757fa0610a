// Stand-in for the game's executable with BepInEx inside: the start program.
using System;

namespace Start
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            Console.WriteLine("The start program has nothing to load yet: the stand-ins are still being written.");
            return 0;
        }
    }
}
