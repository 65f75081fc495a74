// Stand-in for the game fantasy.exe: it writes the SYNEREN variable that the launcher set to fantasy.log.
using System;
using System.IO;

namespace SyneRen
{
    public class Game
    {
        static void Main()
        {
            File.WriteAllText("fantasy.log", "SYNEREN=" + Environment.GetEnvironmentVariable("SYNEREN") + "\n");
        }
    }
}
