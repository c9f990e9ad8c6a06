// Replacement for the DP_Email mail library (not served): Net_Utils, only the member PridaTix uses.
using System;
using System.IO;

namespace DP_Email.Net
{
    public static class Net_Utils
    {
        /// <summary>
        /// Copies source from its current position to its end into target, blockSize bytes at a
        /// time.
        /// </summary>
        public static void StreamCopy(Stream source, Stream target, int blockSize)
        {
            if (source == null) throw new ArgumentNullException("source");
            if (target == null) throw new ArgumentNullException("target");
            source.CopyTo(target, blockSize > 0 ? blockSize : 32000);
        }
    }
}
