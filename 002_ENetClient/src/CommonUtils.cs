using System;
using System.Diagnostics;
using System.IO;

namespace ENetClient
{
    public static class CommonUtils
    {
        /// <summary>
        /// Reads the stream from its current position to its end.
        /// </summary>
        public static byte[] ReadAllBytes(Stream stream)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                stream.CopyTo(ms);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// True while a debugger is attached, e.g. when the client is started from the IDE.
        /// </summary>
        public static bool InDevelopmentMode()
        {
            return Debugger.IsAttached;
        }
    }
}
