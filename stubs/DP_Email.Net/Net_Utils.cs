// Replacement for the DP_Email mail library (not served): Net_Utils, only the member PridaTix uses.
using System;
using System.IO;

namespace DP_Email.Net
{
    public static class Net_Utils
    {
        /// <summary>
        /// Copies source from its current position to its end into target, blockSize bytes at a
        /// time, and returns the number of bytes copied.
        /// </summary>
        public static long StreamCopy(Stream source, Stream target, int blockSize)
        {
            if (source == null) throw new ArgumentNullException("source");
            if (target == null) throw new ArgumentNullException("target");
            byte[] buffer = new byte[blockSize > 0 ? blockSize : 32000];
            long total = 0;
            int read;
            while ((read = source.Read(buffer, 0, buffer.Length)) > 0)
            {
                target.Write(buffer, 0, read);
                total += read;
            }
            return total;
        }
    }
}
