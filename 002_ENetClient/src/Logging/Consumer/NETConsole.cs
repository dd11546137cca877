/*
 * Console sink that writes each message as one line, but only when the platform reports
 * Win32Windows or Win32NT. On any other platform messages are dropped, and Reset does nothing.
 */
using System;

namespace ENetClient.Logging.Consumer
{
    public sealed class NETConsole : IMessageConsumer
    {

        // =============================================================
        // CONSTRUCTORS
        // =============================================================

        public NETConsole()
        {
        }

        // =============================================================
        // METHODS
        // =============================================================

        public void Log( string message )
        {
            if (System.Environment.OSVersion.Platform == PlatformID.Win32Windows || System.Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                Console.WriteLine(message);
            }
        }
        
        public void Reset()
        {
        }
    }
}
