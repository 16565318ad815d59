/*
 * Encrypts named string values with DPAPI into ".dat" files. Licence data goes in a machine-wide
 * folder and sign-in data in a per-user folder. Machine values use the machine scope, so any
 * account on the computer can decrypt them. They fall back to the user folder when the shared
 * folder cannot be written, and reads check the shared folder first.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace CapNhatBC2
{
    /// <summary>Lưu trữ có mã hoá (DPAPI): máy (bản quyền, mốc giờ) + người dùng (đăng nhập).</summary>
    public static class SecureStore
    {
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("solveno.vn|CapNhatBC2|v2");

        private static string MachineDir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SolveNo", "CapNhatBC2");
        public static string UserDir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SolveNo", "CapNhatBC2");

        private static string Read(string dir, string name, DataProtectionScope scope)
        {
            try
            {
                string f = Path.Combine(dir, name + ".dat");
                if (!File.Exists(f)) return null;
                // Any failure, such as a corrupt file or different entropy, returns null just as a
                // missing file does.
                byte[] data = ProtectedData.Unprotect(File.ReadAllBytes(f), Entropy, scope);
                return Encoding.UTF8.GetString(data);
            }
            catch { return null; }
        }

        private static void Write(string dir, string name, string value, DataProtectionScope scope)
        {
            Directory.CreateDirectory(dir);
            string file = Path.Combine(dir, name + ".dat"), tmp = file + ".tmp";
            // Writing to a temporary file first means the existing file is only swapped out once
            // the new encrypted content is complete.
            File.WriteAllBytes(tmp, ProtectedData.Protect(Encoding.UTF8.GetBytes(value ?? ""), Entropy, scope));
            if (File.Exists(file)) File.Replace(tmp, file, null);
            else File.Move(tmp, file);
        }

        /// <summary>
        /// The user-folder copy is still decrypted with the machine scope, which matches how
        /// WriteMachine falls back to writing it there.
        /// </summary>
        public static string ReadMachine(string name) => Read(MachineDir, name, DataProtectionScope.LocalMachine) ?? Read(UserDir, name, DataProtectionScope.LocalMachine);
        /// <summary>Ghi vào thư mục máy; nếu không có quyền (chạy thường) thì ghi thư mục người dùng (đọc lại vẫn thấy).</summary>
        public static void WriteMachine(string name, string value)
        {
            try { Write(MachineDir, name, value, DataProtectionScope.LocalMachine); }
            catch (UnauthorizedAccessException) { Write(UserDir, name, value, DataProtectionScope.LocalMachine); }
            catch (IOException) { Write(UserDir, name, value, DataProtectionScope.LocalMachine); }
        }

        public static string ReadUser(string name) => Read(UserDir, name, DataProtectionScope.CurrentUser);
        public static void WriteUser(string name, string value) => Write(UserDir, name, value, DataProtectionScope.CurrentUser);
        /// <summary>
        /// Errors are ignored, including those from a missing folder.
        /// </summary>
        public static void DeleteUser(string name) { try { File.Delete(Path.Combine(UserDir, name + ".dat")); } catch { } }
    }
}
