/*
 * Signs the user in through the solveno.vn server and fills Session. A successful online sign-in
 * may leave an offline record (user name, a SHA-256 of user name and password, full name, end time
 * in Unix seconds) in the per-user store; while the server can't be reached, that record lets the
 * same user and password in until its end time. LoginAsync never throws: every failure becomes
 * Error.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace CapNhatBC2
{
    public static class Auth
    {
        public class Result
        {
            public bool Ok;
            public string Error;
        }

        const string OfflineName = "offline";

        /// <summary>" (offline đến …)" after the user's name while signed in offline, else "".</summary>
        public static string OfflineNote =>
            Session.Offline ? " (offline đến " + Session.OfflineUntilUtc.ToLocalTime().ToString("dd/MM/yyyy HH:mm") + ")" : "";

        /// <summary>Tên đăng nhập lần trước; "" khi chưa có.</summary>
        public static string LastLogin
        {
            get { return SecureStore.ReadUser("lastlogin") ?? ""; }
            set { try { SecureStore.WriteUser("lastlogin", value ?? ""); } catch { } }
        }

        /// <summary>
        /// The user name is lower-cased, so the record matches the same user typed in another case.
        /// </summary>
        static string Hash(string user, string pass)
        {
            using (var sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(user.ToLowerInvariant() + "|" + pass))).Replace("-", "").ToLowerInvariant();
        }

        public static async Task<Result> LoginAsync(string user, string pass)
        {
            user = (user ?? "").Trim(); pass = pass ?? "";
            if (user == "" || pass == "") return new Result { Error = "Vui lòng nhập tên đăng nhập và mật khẩu." };
            try
            {
                var r = await Api.LoginAsync(user, pass);
                if (r == null || !r.ok)
                {
                    SecureStore.DeleteUser(OfflineName);
                    string err = r?.loi;
                    if (string.IsNullOrEmpty(err))
                        err = r != null && r.khoaMay ? "Tài khoản đã bị khóa trên máy này. Liên hệ solveno.vn để được hỗ trợ." : "Đăng nhập không thành công.";
                    return new Result { Error = err };
                }
                Clock.Touch(r.gioMayChu);
                License.Import(r.keys);
                Session.User = string.IsNullOrEmpty(r.tenDangNhap) ? user : r.tenDangNhap;
                Session.FullName = r.hoTen;
                Session.Bot = r.bot;
                Session.PendingUpdate = r.capNhat;
                Session.Offline = false;
                if (r.hetHanNgoaiTuyen > 0)
                    SecureStore.WriteUser(OfflineName, string.Join("\n", user, Hash(user, pass), r.hoTen ?? "", r.hetHanNgoaiTuyen.ToString()));
                return new Result { Ok = true };
            }
            catch (Api.OfflineException ex)
            {
                // Lines: user name, hash, full name, end time (Unix seconds).
                string[] rec = (SecureStore.ReadUser(OfflineName) ?? "").Split('\n');
                long until;
                if (rec.Length == 4 && string.Equals(rec[0], user, StringComparison.OrdinalIgnoreCase)
                    && rec[1] == Hash(user, pass) && long.TryParse(rec[3], out until)
                    && DateTimeOffset.FromUnixTimeSeconds(until).UtcDateTime > Clock.UtcNow)
                {
                    Session.User = rec[0];
                    Session.FullName = rec[2];
                    Session.Offline = true;
                    Session.OfflineUntilUtc = DateTimeOffset.FromUnixTimeSeconds(until).UtcDateTime;
                    return new Result { Ok = true };
                }
                return new Result { Error = ex.Message };
            }
            catch (Exception ex) { return new Result { Error = ex.Message }; }
        }
    }
}
