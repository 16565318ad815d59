/*
 * Converts licence keys between bytes and text using a 32-character alphabet without I, O, 0 and
 * 1. A bit accumulator packs five bits per character.
 */
using System.Linq;
using System.Collections.Generic;
using System.Text;

namespace CapNhatBC2
{
    /// <summary>Base32 mã khoá bản quyền.</summary>
    public static class Base32
    {
        private const string A = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

        public static byte[] Decode(string s)
        {
            // Input is upper-cased, and characters outside the alphabet, such as dashes or spaces,
            // are removed before decoding.
            string t = new string((s ?? "").ToUpperInvariant().Where(c => A.IndexOf(c) >= 0).ToArray());
            var bytes = new List<byte>();
            int v = 0, bits = 0;
            foreach (char c in t)
            {
                v = (v << 5) | A.IndexOf(c);
                bits += 5;
                // A byte is emitted each time eight bits have collected, and trailing bits under
                // eight are discarded. For example, 8 characters give 40 bits and so 5 bytes.
                if (bits >= 8) { bytes.Add((byte)((v >> (bits - 8)) & 0xFF)); bits -= 8; }
            }
            return bytes.ToArray();
        }

        /// <summary>Mã hoá thành nhóm 5 ký tự nối bằng dấu '-'.</summary>
        public static string Encode(byte[] data)
        {
            var chars = new StringBuilder();
            int v = 0, bits = 0;
            foreach (byte b in data)
            {
                v = (v << 8) | b;
                bits += 8;
                while (bits >= 5)
                {
                    chars.Append(A[(v >> (bits - 5)) & 31]);
                    bits -= 5;
                }
            }
            // Leftover bits are padded with zeros into one last character, so a single byte (8
            // bits) encodes as 2 characters.
            if (bits > 0) chars.Append(A[(v << (5 - bits)) & 31]);

            var grouped = new StringBuilder();
            for (int i = 0; i < chars.Length; i++)
            {
                if (i > 0 && i % 5 == 0) grouped.Append('-');
                grouped.Append(chars[i]);
            }
            return grouped.ToString();
        }
    }
}
