using System;
using System.IO;

namespace Game.Tests
{
    // Keeps what the game writes to the console (its log) from its making until disposed.
    internal sealed class Log : StringWriter
    {
        private readonly TextWriter console = Console.Out;

        internal Log()
        {
            Console.SetOut(this);
        }

        protected override void Dispose(bool disposing)
        {
            Console.SetOut(console);
            base.Dispose(disposing);
        }
    }
}
