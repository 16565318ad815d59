/*
 * Builds a per-machine code by hashing the registry machine GUID with baseboard and CPU
 * identifiers. It also keeps monthly licence keys, each verified against a message made of
 * product, machine code and month. Keys are stored as "yyyy-MM=key" lines in the machine-scope
 * encrypted store. Every read reloads and re-verifies them, so entries that fail are dropped.
 * Months come from Clock.Now, so the clock floor decides which month is current. Activation and
 * bulk import both merge into the loaded set and save it, pruning months already past.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Management;
using System.Security.Cryptography;
using System.Text;
using System.Collections.Generic;
using Microsoft.Win32;

namespace CapNhatBC2
{
    /// Mã máy + khoá bản quyền theo tháng.
    public static class License
    {
        public const string Product = "CapNhatBC2";

        /// <summary>
        /// Cached for the life of the process, so the registry and WMI reads happen at most once.
        /// </summary>
        private static string _machineCode;

        /// <summary>Mã máy dạng XXXX-XXXX-XXXX-XXXX-XXXX (ổn định: MachineGuid + serial bo mạch + CPU).</summary>
        public static string MachineCode
        {
            get
            {
                if (_machineCode != null) return _machineCode;
                // Each part falls back to an empty string on failure, so a code is always
                // produced. Upper-casing makes letter case in the identifiers irrelevant.
                string raw = "G:" + MachineGuid() + "|B:" + Wmi("Win32_BaseBoard", "SerialNumber") + "|C:" + Wmi("Win32_Processor", "ProcessorId");
                byte[] hash;
                using (var sha = SHA256.Create())
                    hash = sha.ComputeHash(Encoding.UTF8.GetBytes(raw.ToUpperInvariant()));
                // Only the first 10 of the 32 hash bytes are used. They give 20 hex digits, which
                // are split into five groups of four.
                string hex = BitConverter.ToString(hash, 0, 10).Replace("-", "");
                _machineCode = string.Join("-", Enumerable.Range(0, 5).Select(i => hex.Substring(i * 4, 4)));
                return _machineCode;
            }
        }

        private static string MachineGuid()
        {
            try
            {
                // The 64-bit view makes a 32-bit process read the same MachineGuid value rather
                // than a redirected key.
                using (var k = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (var s = k.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                    return Convert.ToString(s?.GetValue("MachineGuid")) ?? "";
            }
            catch { return ""; }
        }

        private static string Wmi(string cls, string prop)
        {
            try
            {
                using (var s = new ManagementObjectSearcher("SELECT " + prop + " FROM " + cls))
                    foreach (ManagementObject m in s.Get())
                    {
                        string v = Convert.ToString(m[prop])?.Trim() ?? "";
                        if (v.Length > 0) return v;
                    }
            }
            catch { }
            return "";
        }

        public static string Month(DateTime d) => d.ToString("yyyy-MM", CultureInfo.InvariantCulture);
        public static string CurrentMonth => Month(Clock.Now);
        /// <summary>
        /// Both months come from Clock.Now rather than the system clock, so setting the date back
        /// cannot bring an earlier month back as current.
        /// </summary>
        public static string NextMonth => Month(Clock.Now.AddMonths(1));

        /// <summary>YYYY-MM → MM/YYYY.</summary>
        public static string MonthText(string m) => m.Length == 7 ? m.Substring(5, 2) + "/" + m.Substring(0, 4) : m;

        private const string PublicKey = "RXEOjWi//8wDZyhd1fjnhQ6HDHucWvRWpDGfwSx431Q=" + "|" + "9vJTUBs13t8o7CaTgHB2Fkf1P8bFWTfqy+ySmXLFd7A=";

        public static bool VerifyKey(string month, string key)
        {
            // The message includes this machine's code and the month, so a key is only ever
            // checked for this machine and that month.
            return Keys.Verify(PublicKey, Product + "|" + MachineCode + "|" + month, Base32.Decode(key));
        }

        private static Dictionary<string, string> Load()
        {
            var d = new Dictionary<string, string>();
            string t = SecureStore.ReadMachine("license");
            if (string.IsNullOrEmpty(t)) return d;
            foreach (string line in t.Split('\n'))
            {
                var kv = line.Trim().Split('=');
                // A line is kept only if it splits into exactly two parts, has a seven-character
                // month and has a key that verifies. Anything else is dropped silently, and a
                // repeated month overwrites the earlier entry.
                if (kv.Length == 2 && kv[0].Length == 7 && VerifyKey(kv[0], kv[1]))
                    d[kv[0]] = kv[1];
            }
            return d;
        }

        private static void Save(Dictionary<string, string> d)
        {
            string cur = CurrentMonth;
            // "yyyy-MM" is fixed-width and zero-padded, so ordinal string order matches calendar
            // order. This keeps the current month and later ones and discards the rest.
            SecureStore.WriteMachine("license", string.Join("\n", d.Where(x => string.CompareOrdinal(x.Key, cur) >= 0).Select(x => x.Key + "=" + x.Value)));
        }

        public static bool IsValidNow => Load().ContainsKey(CurrentMonth);
        public static bool HasNextMonth => Load().ContainsKey(NextMonth);

        /// <summary>Số ngày còn lại tới cuối tháng đã kích hoạt.</summary>
        public static int DaysLeft
        {
            get
            {
                var d = Load();
                DateTime now = Clock.Now;
                if (!d.ContainsKey(Month(now))) return 0;
                // Finds the first instant after the licensed span: the start of next month, or of
                // the month after if next month is licensed too. Example: on the 20th at 10:00 of
                // a 31-day month with only that month licensed, 11.58 days remain, rounded up to
                // 12. Math.Max keeps the last day at 1 instead of 0.
                DateTime last = new DateTime(now.Year, now.Month, 1).AddMonths(d.ContainsKey(Month(now.AddMonths(1))) ? 2 : 1);
                return Math.Max(1, (int)Math.Ceiling((last - now).TotalDays));
            }
        }

        /// <summary>dd/MM/yyyy – bản quyền đến.</summary>
        public static string ValidUntilText
        {
            get
            {
                var d = Load();
                DateTime now = Clock.Now;
                if (!d.ContainsKey(Month(now))) return "Chưa kích hoạt";
                DateTime last = d.ContainsKey(Month(now.AddMonths(1))) ? now.AddMonths(1) : now;
                return DateTime.DaysInMonth(last.Year, last.Month) + "/" + last.ToString("MM/yyyy");
            }
        }

        /// <summary>Nhập khoá (mỗi tháng 1 khoá tạo sẵn); tháng nào đúng thì lưu và kích hoạt tháng đó.</summary>
        public static string TryActivate(string key)
        {
            key = (key ?? "").Trim();
            // The current month is tried before the next one. The returned "yyyy-MM" tells the
            // caller which month was activated, and null means neither matched.
            foreach (string m in new[] { CurrentMonth, NextMonth })
            {
                if (!VerifyKey(m, key)) continue;
                var d = Load();
                d[m] = key;
                Save(d);
                return m;
            }
            return null;
        }

        /// <summary>Nhập hàng loạt khoá; lưu mọi khoá hợp lệ cho máy này.</summary>
        public static int Import(IEnumerable<Api.KeyDto> keys)
        {
            if (keys == null) return 0;
            var d = Load();
            int n = 0;
            foreach (var k in keys)
            {
                // A key for a month before the current one still counts in n, but Save then prunes
                // it.
                if (k != null && k.thang != null && k.thang.Length == 7 && VerifyKey(k.thang, k.ma))
                {
                    d[k.thang] = k.ma;
                    n++;
                }
            }
            if (n > 0) Save(d);
            return n;
        }
    }
}
