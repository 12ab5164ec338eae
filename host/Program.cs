// The start: plays Unity's part (scene builders, player loop, input) for the game's scripts.
using UnityEngine;

namespace Host
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            EngineLoop.Initialize(args.Length > 0 ? args[0] : System.IO.Path.Combine(System.IO.Path.GetTempPath(), "gamedata"));
            return 0;
        }
    }
}
