using System;

namespace PridaTix
{
    /// <summary>Base64 encoding of a byte array.</summary>
    public class Base64Encoder
    {
        readonly byte[] source;

        public Base64Encoder(byte[] input)
        {
            source = input ?? new byte[0];
        }

        public char[] GetEncoded()
        {
            return Convert.ToBase64String(source).ToCharArray();
        }
    }

    /// <summary>Base64 decoding of a character array (white space is ignored).</summary>
    public class Base64Decoder
    {
        readonly char[] source;

        public Base64Decoder(char[] input)
        {
            source = input ?? new char[0];
        }

        public byte[] GetDecoded()
        {
            return Convert.FromBase64CharArray(source, 0, source.Length);
        }
    }
}
