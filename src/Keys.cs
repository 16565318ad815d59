/*
 * Holds two P-256 public keys and checks a 64-byte signature over a UTF-8 string against one of
 * them using SHA-256. Verify returns false for any malformed input instead of throwing.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace CapNhatBC2
{
    // Khóa công khai P-256 dạng "x|y" (base64), mỗi toạ độ đúng 32 byte.
    internal static class Keys
    {
        public const string LicensePub = "RXEOjWi//8wDZyhd1fjnhQ6HDHucWvRWpDGfwSx431Q=|9vJTUBs13t8o7CaTgHB2Fkf1P8bFWTfqy+ySmXLFd7A=";
        public const string UpdatePub = "7SPISj+HuvsO1PwQ+H96mNWTz8ZP+XbiQgBnihGxfe0=|BPKOscYHooy+jP+AiCJkjwM48Oqo6Ddie9b/l+60BIY=";

        public static bool Verify(string pub, string payload, byte[] sig)
        {
            try
            {
                // 64 bytes is r and s at 32 bytes each, the fixed-length form that
                // ECDsa.VerifyData reads by default.
                if (sig == null || sig.Length != 64) return false;
                // p[0] is x and p[1] is y; a key without a separator throws on p[1], and the catch
                // turns that into false.
                var p = pub.Split('|');
                using (ECDsa e = ECDsa.Create(new ECParameters
                {
                    Curve = ECCurve.NamedCurves.nistP256,
                    Q = new ECPoint { X = Convert.FromBase64String(p[0]), Y = Convert.FromBase64String(p[1]) }
                }))
                    return e.VerifyData(Encoding.UTF8.GetBytes(payload), sig, HashAlgorithmName.SHA256);
            }
            catch { return false; }
        }
    }
}
