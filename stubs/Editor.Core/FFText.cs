// Stand-in for the outside library Editor.Core: text in the game's encoding, a fixed number of bytes.
using System;

namespace Editor.Core
{
    public class FFText
    {
        // Each character is stored as its code minus 0x20; the rest of the field is 0xFF.
        public FFText(string text, int length)
        {
            Bytes = new byte[length];
            for (var i = 0; i < length; i++)
            {
                Bytes[i] = i < text.Length ? (byte)(text[i] - 0x20) : (byte)0xFF;
            }
        }

        internal FFText(byte[] source, int offset, int length)
        {
            Bytes = new byte[length];
            Array.Copy(source, offset, Bytes, 0, length);
        }

        public byte[] Bytes { get; }
    }
}
