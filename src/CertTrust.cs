/*
 * Decides whether the TLS certificate of one fixed host is acceptable, adding roots shipped inside
 * the program to the ones Windows trusts. Validate is the HttpClient callback: it accepts whatever
 * Windows accepts. For that host only, it retries pure chain failures against the bundled roots,
 * which are loaded once from an embedded PEM file. The reason for the latest rejection is left in
 * the shared LastError. Probe makes its own TLS connection and reports both verdicts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Security;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace CapNhatBC2
{
    /// <summary>Kiểm tra chứng chỉ máy chủ, kèm kho chứng chỉ gốc nhúng sẵn. Không bỏ qua kiểm tra.</summary>
    public static class CertTrust
    {
        public const string Host = "solveno.vn";
        public static string LastError;
        /// <summary>
        /// Field initialisers run in textual order, so roots must stay above rootKeys, which is
        /// built from it.
        /// </summary>
        static readonly List<X509Certificate2> roots = LoadRoots();
        static readonly HashSet<string> rootKeys = new HashSet<string>(roots.Select(KeyId));

        static List<X509Certificate2> LoadRoots()
        {
            List<X509Certificate2> list = new List<X509Certificate2>();
            try
            {
                using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("CapNhatBC2.Assets.roots.pem"))
                using (StreamReader r = new StreamReader(s, Encoding.ASCII))
                {
                    string text = r.ReadToEnd();
                    int i = 0;
                    // Scans from marker to marker. 27 and 25 are the lengths of the BEGIN and END
                    // markers, so the slice between them is the Base64 body with line breaks
                    // removed. A missing END stops the scan. Any exception, such as a missing
                    // resource or bad Base64, keeps only the certificates parsed so far, possibly
                    // none.
                    while ((i = text.IndexOf("-----BEGIN CERTIFICATE-----", i, StringComparison.Ordinal)) >= 0)
                    {
                        int j = text.IndexOf("-----END CERTIFICATE-----", i, StringComparison.Ordinal);
                        if (j < 0) break;
                        string b64 = text.Substring(i + 27, j - i - 27).Replace("\r", "").Replace("\n", "").Trim();
                        list.Add(new X509Certificate2(Convert.FromBase64String(b64)));
                        i = j + 25;
                    }
                }
            }
            catch { }
            return list;
        }

        static string KeyId(X509Certificate2 c)
        {
            // Roots are matched by key algorithm plus public key bytes rather than by the whole
            // certificate, so a re-issued root with the same key still matches.
            return c.PublicKey.Oid.Value + ":" + Convert.ToBase64String(c.GetPublicKey());
        }

        public static int RootCount { get { return roots.Count; } }

        /// <summary>Dùng trong HttpClientHandler.ServerCertificateCustomValidationCallback.</summary>
        public static bool Validate(HttpRequestMessage req, X509Certificate2 cert, X509Chain chain, SslPolicyErrors errors)
        {
            LastError = null;
            // Anything Windows accepts passes at once. Bundled roots are consulted only for the
            // fixed host, and a missing or wrong-name certificate is rejected before any chain
            // work.
            if (errors == SslPolicyErrors.None) return true;
            if (req == null || req.RequestUri == null || !string.Equals(req.RequestUri.Host, Host, StringComparison.OrdinalIgnoreCase))
                return false;
            if ((errors & (SslPolicyErrors.RemoteCertificateNotAvailable | SslPolicyErrors.RemoteCertificateNameMismatch)) != 0)
            {
                LastError = "Chứng chỉ không đúng tên miền solveno.vn (" + errors + ")";
                return false;
            }
            return ValidateWithBundledRoots(cert, chain);
        }

        public static bool ValidateWithBundledRoots(X509Certificate2 cert, X509Chain original)
        {
            try
            {
                using (X509Chain chain = new X509Chain())
                {
                    // No revocation check is made, and unknown authorities are allowed, so Build
                    // completes even when the root is absent from the Windows store. Trust is then
                    // decided from the chain elements below, not from Build's return value.
                    chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                    chain.ChainPolicy.VerificationFlags = X509VerificationFlags.AllowUnknownCertificateAuthority;
                    foreach (X509Certificate2 root in roots) chain.ChainPolicy.ExtraStore.Add(root);
                    if (original != null)
                        foreach (X509ChainElement el in original.ChainElements)
                            if (!el.Certificate.Equals(cert)) chain.ChainPolicy.ExtraStore.Add(el.Certificate);
                    chain.Build(cert);
                    bool trustedRoot = false; List<string> bad = new List<string>();
                    foreach (X509ChainElement el in chain.ChainElements)
                    {
                        // Any element whose key matches a bundled root marks the chain trusted.
                        // Untrusted-root and unknown or offline revocation statuses are tolerated,
                        // and every other status is collected as an error. NotTimeValid adds a
                        // hint to check the computer clock.
                        if (rootKeys.Contains(KeyId(el.Certificate))) trustedRoot = true;
                        foreach (X509ChainStatus st in el.ChainElementStatus)
                            if (st.Status != X509ChainStatusFlags.NoError && st.Status != X509ChainStatusFlags.UntrustedRoot
                                && st.Status != X509ChainStatusFlags.RevocationStatusUnknown && st.Status != X509ChainStatusFlags.OfflineRevocation)
                                bad.Add(el.Certificate.GetNameInfo(X509NameType.SimpleName, false) + ": " + st.Status);
                    }
                    if (bad.Count > 0) { LastError = "Chuỗi chứng chỉ lỗi: " + string.Join("; ", bad) + (bad.Any(b => b.Contains("NotTimeValid")) ? " (kiểm tra ngày giờ máy tính)" : ""); return false; }
                    if (!trustedRoot) { LastError = "Chứng chỉ gốc không thuộc danh sách tin cậy: " + chain.ChainElements[chain.ChainElements.Count - 1].Certificate.Subject; return false; }
                    return true;
                }
            }
            catch (Exception ex) { LastError = ex.Message; return false; }
        }

        /// <summary>Chẩn đoán: kết nối TLS thật và báo nguyên nhân.</summary>
        public static string Probe()
        {
            StringBuilder sb = new StringBuilder();
            try
            {
                using (System.Net.Sockets.TcpClient tcp = new System.Net.Sockets.TcpClient(Host, 443))
                using (SslStream ssl = new SslStream(tcp.GetStream(), false, (s, c, ch, e) =>
                {
                    X509Certificate2 c2 = new X509Certificate2(c);
                    sb.AppendLine("   Chứng chỉ: " + c2.Subject + " · cấp bởi " + c2.Issuer);
                    sb.AppendLine("   Hiệu lực: " + c2.NotBefore.ToString("dd/MM/yyyy") + " – " + c2.NotAfter.ToString("dd/MM/yyyy"));
                    sb.AppendLine("   Windows đánh giá: " + e + (ch == null ? "" : " · " + string.Join(", ", ch.ChainStatus.Select(x => x.Status.ToString()))));
                    if (ch != null && ch.ChainElements.Count > 0) sb.AppendLine("   Gốc theo Windows: " + ch.ChainElements[ch.ChainElements.Count - 1].Certificate.Subject);
                    // Repeats the program's own decision: the certificate is OK only if there is
                    // no error, or only chain errors that the bundled roots resolve.
                    bool ok = e == SslPolicyErrors.None || ((e & ~SslPolicyErrors.RemoteCertificateChainErrors) == 0 && ValidateWithBundledRoots(c2, ch));
                    sb.AppendLine("   Phần mềm đánh giá (kèm " + RootCount + " chứng chỉ gốc nhúng sẵn): " + (ok ? "HỢP LỆ" : "KHÔNG HỢP LỆ – " + LastError));
                    // Always returns true, so the handshake finishes and the report is complete.
                    return true;
                }))
                { ssl.AuthenticateAsClient(Host, null, System.Security.Authentication.SslProtocols.Tls12, false); }
            }
            catch (Exception ex) { sb.AppendLine("   Không đọc được chứng chỉ: " + ex.Message); }
            return sb.ToString();
        }
    }
}
