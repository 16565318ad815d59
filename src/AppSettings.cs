/*
 * Keeps the per-user connection and last-used values in a key=value text file under the roaming
 * application data folder, read through Load and written back whole by Save. Load starts from the
 * field defaults and overrides only the keys present in the file, so a missing or unreadable file
 * yields the defaults. Save always rewrites every key. The password is stored only as a DPAPI blob
 * tied to the current Windows user, so the file cannot be decrypted from another account.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace CapNhatBC2
{
    public class AppSettings
    {
        public static string Folder => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CapNhatBC2");
        private static string FilePath => Path.Combine(Folder, "settings.ini");

        public string Server = "127.0.0.1,1433";
        public string Database = "GPLX_MOINHAT";
        public string User = "appuser";
        public string Password = "";
        public bool WindowsAuth;
        public bool RememberPassword = true;
        public bool DaKetNoi;

        public int TrangThaiMoi = 11;
        public int TrangThaiCu = 17;
        public string LastBC2 = "";
        public string LastKhoaBC2 = "";

        public static AppSettings Load()
        {
            var s = new AppSettings();
            try
            {
                if (!File.Exists(FilePath)) return s;
                var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (var line in File.ReadAllLines(FilePath, Encoding.UTF8))
                {
                    // Splits at the first '=', so values may themselves contain '='. Lines with no
                    // '=' or starting with '=' are skipped, keys are trimmed but values are kept
                    // as written, and a repeated key keeps its last value.
                    int i = line.IndexOf('=');
                    if (i <= 0) continue;
                    dict[line.Substring(0, i).Trim()] = line.Substring(i + 1);
                }
                if (dict.TryGetValue("Server", out var v)) s.Server = v;
                if (dict.TryGetValue("Database", out v)) s.Database = v;
                if (dict.TryGetValue("User", out v)) s.User = v;
                if (dict.TryGetValue("WindowsAuth", out v)) s.WindowsAuth = v == "1";
                if (dict.TryGetValue("RememberPassword", out v)) s.RememberPassword = v != "0";
                // int.TryParse writes 0 into the field when parsing fails, so "TrangThaiMoi=abc"
                // loads as 0 rather than the default.
                if (dict.TryGetValue("TrangThaiMoi", out v)) int.TryParse(v, out s.TrangThaiMoi);
                if (dict.TryGetValue("TrangThaiCu", out v)) int.TryParse(v, out s.TrangThaiCu);
                if (dict.TryGetValue("LastBC2", out v)) s.LastBC2 = v;
                if (dict.TryGetValue("LastKhoaBC2", out v)) s.LastKhoaBC2 = v;
                if (dict.TryGetValue("Password", out v) && v.Length > 0)
                {
                    try
                    {
                        // Unprotect only succeeds for the same Windows user that saved the value;
                        // a bad Base64 value or another user's blob throws and leaves the password
                        // empty.
                        byte[] pwd = ProtectedData.Unprotect(Convert.FromBase64String(v), null, DataProtectionScope.CurrentUser);
                        s.Password = Encoding.UTF8.GetString(pwd);
                    }
                    catch { s.Password = ""; }
                }
                // When the key is absent the flag is inferred: it is true if a password was
                // recovered or Windows authentication is on.
                if (dict.TryGetValue("DaKetNoi", out v)) s.DaKetNoi = v == "1";
                else s.DaKetNoi = s.Password != "" || s.WindowsAuth;
            }
            catch { }
            return s;
        }

        public void Save()
        {
            Directory.CreateDirectory(Folder);
            string enc = "";
            // A password that is not remembered, or is empty, is written as an empty value, which
            // Load then skips without decrypting.
            if (RememberPassword && !string.IsNullOrEmpty(Password))
            {
                enc = Convert.ToBase64String(ProtectedData.Protect(
                    Encoding.UTF8.GetBytes(Password), null, DataProtectionScope.CurrentUser));
            }
            var lines = new List<string>
            {
                "Server=" + Server,
                "Database=" + Database,
                "User=" + User,
                "Password=" + enc,
                "WindowsAuth=" + (WindowsAuth ? "1" : "0"),
                "RememberPassword=" + (RememberPassword ? "1" : "0"),
                "TrangThaiMoi=" + TrangThaiMoi,
                "TrangThaiCu=" + TrangThaiCu,
                "LastBC2=" + LastBC2,
                "LastKhoaBC2=" + LastKhoaBC2,
                "DaKetNoi=" + (DaKetNoi ? "1" : "0")
            };
            File.WriteAllLines(FilePath, lines, Encoding.UTF8);
        }
    }
}
