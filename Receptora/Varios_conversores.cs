/*
 * Converts hexadecimal text into bytes, two characters per byte, for the frame-building code.
 */
using System;

namespace Receptora
{
    class Varios_conversores
    {

        public Varios_conversores() {

        }

        public static byte[] StringToByteArray(String hex)
        {
            int NumberChars = hex.Length;
            byte[] bytes = new byte[NumberChars / 2];
            // Example: "0A1F" gives {0x0A, 0x1F}; an odd length makes Substring throw.
            for (int i = 0; i < NumberChars; i += 2)
                bytes[i / 2] = Convert.ToByte(hex.Substring(i, 2), 16);
            return bytes;

        }

    }
}
