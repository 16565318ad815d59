/*
 * Handles every call the program makes to the vendor's HTTPS server: licence activation and login,
 * version checks, update downloads and a step-by-step connectivity report. One shared HttpClient,
 * built in the static constructor, serves the JSON POSTs and GETs. Downloads use a separate client
 * with a longer timeout. Both clients refuse redirects and cookies and validate certificates
 * through CertTrust.Validate. Bodies are DataContract classes serialised by ToJson and FromJson.
 * Connection, timeout, bad-JSON and server-side failures become OfflineException, whose message
 * appends up to four distinct messages from the inner exception chain.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace CapNhatBC2
{
    /// <summary>Kết nối https://solveno.vn – kích hoạt bản quyền theo tháng và kiểm tra phần mềm phát hành.</summary>
    public static class Api
    {
        /// <summary>
        /// Both clients use this as BaseAddress, so every request path is relative to it.
        /// DiagnoseAsync also takes the host name from it.
        /// </summary>
        public const string BaseUrl = "https://solveno.vn";
        /// <summary>
        /// Assigned once in the static constructor and shared by every call except DownloadAsync.
        /// </summary>
        static readonly HttpClient http;

        /// <summary>
        /// Field names are the JSON member names, so renaming a field changes the wire format for
        /// all DTOs here.
        /// </summary>
        [DataContract] public class KeyDto { [DataMember] public string thang; [DataMember] public string ma; }
        /// <summary>
        /// DownloadAsync relies on url and kichThuoc. Sha256File produces lowercase hex in the same
        /// style as a hex digest string.
        /// </summary>
        [DataContract] public class UpdateDto { [DataMember] public string phienBan, ngay, ghiChu, sha256, chuKy, url; [DataMember] public long kichThuoc; [DataMember] public bool batBuoc; }

        // ----- các thông điệp trao đổi -----
        [DataContract] public class ActivateReq { [DataMember] public string maPM, maMay, tenMay, phienBan; }
        /// <summary>
        /// When ok is false, loi carries the message ActivationForm shows. gioMayChu is the value
        /// ActivationForm passes to Clock.Touch.
        /// </summary>
        [DataContract] public class ActivateRes { [DataMember] public bool ok; [DataMember] public string loi; [DataMember] public int trangThai; [DataMember] public string thongBao; [DataMember] public KeyDto[] keys; [DataMember] public string bot; [DataMember] public long gioMayChu; }
        [DataContract] public class LoginReq { [DataMember] public string maPM, maMay, tenMay, phienBan, tenDangNhap, matKhau; }
        [DataContract] public class LoginRes { [DataMember] public bool ok; [DataMember] public string loi; [DataMember] public bool khoaMay; [DataMember] public string hoTen, tenDangNhap, ve; [DataMember] public long hetHanNgoaiTuyen; [DataMember] public KeyDto[] keys; [DataMember] public UpdateDto capNhat; [DataMember] public string bot; [DataMember] public long gioMayChu; }
        [DataContract] public class VersionRes { [DataMember] public bool ok; [DataMember] public UpdateDto capNhat; }

        /// <summary>
        /// The serializer writes UTF-8 into the MemoryStream, and the bytes are then decoded back
        /// into a string for StringContent.
        /// </summary>
        static string ToJson<T>(T o)
        {
            using (var ms = new MemoryStream())
            {
                new DataContractJsonSerializer(typeof(T)).WriteObject(ms, o);
                return Encoding.UTF8.GetString(ms.ToArray());
            }
        }
        /// <summary>
        /// A body that is not valid JSON for T makes ReadObject throw. PostAsync turns that
        /// SerializationException into an OfflineException.
        /// </summary>
        static T FromJson<T>(string s)
        {
            using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(s)))
                return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(ms);
        }

        /// <summary>
        /// Status handling runs in this order: 403 gives OfflineException, 429 gives
        /// InvalidOperationException, and 3xx or 5xx give OfflineException. Every other code,
        /// including 404 or 400, falls through and its body is parsed as TRes like a 200. The
        /// exceptions thrown inside are not of the caught types, so they pass out unchanged.
        /// </summary>
        async static Task<TRes> PostAsync<TReq, TRes>(string path, TReq body)
        {
            try
            {
                using (var content = new StringContent(ToJson(body), Encoding.UTF8, "application/json"))
                using (var res = await http.PostAsync(path, content).ConfigureAwait(false))
                {
                    if (res.StatusCode == HttpStatusCode.Forbidden)
                        throw new OfflineException("Máy chủ solveno.vn từ chối kết nối (403 – có thể do tường lửa Cloudflare).", null);
                    if (res.StatusCode == (HttpStatusCode)429)
                        throw new InvalidOperationException("Thao tác quá nhanh, vui lòng thử lại sau ít phút.");
                    // AllowAutoRedirect is false, so a redirect comes back as a 3xx response here
                    // instead of being followed.
                    if ((int)res.StatusCode >= 500 || ((int)res.StatusCode >= 300 && (int)res.StatusCode < 400))
                        throw new OfflineException("Máy chủ solveno.vn tạm thời không phản hồi.", null);
                    return FromJson<TRes>(await res.Content.ReadAsStringAsync().ConfigureAwait(false));
                }
            }
            catch (HttpRequestException ex) { throw new OfflineException("Không kết nối được máy chủ solveno.vn.", ex); }
            catch (TaskCanceledException ex) { throw new OfflineException("Máy chủ solveno.vn phản hồi quá chậm.", ex); }
            catch (SerializationException ex) { throw new OfflineException("Phản hồi từ máy chủ không hợp lệ.", ex); }
        }

        /// <summary>
        /// Sends the fixed product id, this machine's code and name, and the app version. No key
        /// material is sent.
        /// </summary>
        public static Task<ActivateRes> ActivateAsync()
            => PostAsync<ActivateReq, ActivateRes>("/api/pm/kich-hoat", new ActivateReq
            {
                maPM = "CapNhatBC2", maMay = License.MachineCode, tenMay = Environment.MachineName, phienBan = AppInfo.Version
            });

        /// <summary>
        /// Sends the same identity fields as ActivateAsync, plus the user name and password, to the
        /// login path.
        /// </summary>
        public static Task<LoginRes> LoginAsync(string user, string pass)
            => PostAsync<LoginReq, LoginRes>("/api/pm/dang-nhap", new LoginReq
            {
                maPM = "CapNhatBC2", maMay = License.MachineCode, tenMay = Environment.MachineName, phienBan = AppInfo.Version,
                tenDangNhap = user, matKhau = pass
            });

        /// <summary>
        /// Any non-2xx status, or a body that is not valid JSON, becomes OfflineException. The
        /// result is null when the parsed body or its capNhat is null.
        /// </summary>
        public async static Task<UpdateDto> CheckVersionAsync()
        {
            try
            {
                using (var res = await http.GetAsync("/api/pm/phien-ban/CapNhatBC2").ConfigureAwait(false))
                {
                    if (!res.IsSuccessStatusCode) throw new OfflineException("Máy chủ không phản hồi.", null);
                    return FromJson<VersionRes>(await res.Content.ReadAsStringAsync().ConfigureAwait(false))?.capNhat;
                }
            }
            catch (HttpRequestException ex) { throw new OfflineException("Không kết nối được máy chủ solveno.vn.", ex); }
            catch (TaskCanceledException ex) { throw new OfflineException("Máy chủ solveno.vn phản hồi quá chậm.", ex); }
            catch (SerializationException ex) { throw new OfflineException("Phản hồi từ máy chủ không hợp lệ.", ex); }
        }

        /// <summary>Tải gói cập nhật về thư mục tạm (riêng user).</summary>
        public async static Task<string> DownloadAsync(UpdateDto u, IProgress<int> progress, CancellationToken ct)
        {
            // The url must be a relative path under this product's download prefix. Resolved
            // against BaseAddress, it stays on the same host.
            if (u.url == null || !u.url.StartsWith("/api/pm/tai/CapNhatBC2/"))
                throw new InvalidOperationException("Địa chỉ tải không hợp lệ.");
            // The size must be 1 byte to 200 MiB (209,715,200 bytes). A positive value bounds the
            // download and keeps the progress division from hitting zero.
            if (u.kichThuoc <= 0 || u.kichThuoc > 200L * 1024 * 1024)
                throw new InvalidOperationException("Kích thước bản cập nhật không hợp lệ.");
            string dir = Path.Combine(SecureStore.UserDir, "capnhat");
            Directory.CreateDirectory(dir);
            // Earlier packages are removed first. A file that can't be deleted, for example one
            // still open, is skipped silently.
            foreach (var f in Directory.GetFiles(dir)) { try { File.Delete(f); } catch { } }
            // A random GUID name plus FileMode.CreateNew means an existing file is never
            // overwritten, because CreateNew throws if the name exists.
            string file = Path.Combine(dir, Guid.NewGuid().ToString("N") + ".bin");

            // This client has its own 10-minute timeout, and it uses ResponseHeadersRead to stream
            // the body. That keeps large packages outside the shared client's 12-second timeout
            // and 1 MiB buffer limit.
            var dl = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false, ServerCertificateCustomValidationCallback = CertTrust.Validate })
            { BaseAddress = new Uri(BaseUrl), Timeout = TimeSpan.FromMinutes(10) };
            using (dl)
            using (var res = await dl.GetAsync(u.url, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false))
            {
                // A non-2xx status throws HttpRequestException, which this method passes out
                // without wrapping.
                res.EnsureSuccessStatusCode();
                using (var src = await res.Content.ReadAsStreamAsync().ConfigureAwait(false))
                using (var dst = new FileStream(file, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    byte[] buf = new byte[1024 * 80]; long total = 0; int r;
                    while ((r = await src.ReadAsync(buf, 0, buf.Length, ct).ConfigureAwait(false)) > 0)
                    {
                        total += r;
                        // Stops as soon as the byte count passes the declared size. The partial
                        // file stays in the folder until the next DownloadAsync clears it.
                        if (total > u.kichThuoc) throw new InvalidOperationException("Dữ liệu tải về lớn hơn công bố – đã hủy.");
                        await dst.WriteAsync(buf, 0, r, ct).ConfigureAwait(false);
                        // For example, a declared size of 1,000,000 with 250,000 bytes read
                        // reports 25. The check above keeps the value at 100 or below, and total
                        // is at most 200 MiB, so total*100 can't overflow a long.
                        if (progress != null) progress.Report((int)(total * 100 / u.kichThuoc));
                    }
                }
            }
            return file;
        }

        /// <summary>
        /// Returns 64 lowercase hex characters with the dashes from BitConverter removed.
        /// </summary>
        public static string Sha256File(string path)
        {
            using (var sha = SHA256.Create())
            using (var fs = File.OpenRead(path))
                return BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// Marks connection-level failures. ActivationForm catches this type to suggest the offline
        /// activation methods.
        /// </summary>
        public class OfflineException : Exception
        {
            public OfflineException(string m, Exception inner) : base(m + Detail(inner), inner) { }
            /// <summary>
            /// Walks the inner-exception chain, keeping at most four non-blank messages. For a null
            /// inner exception it returns an empty string. Two inner messages A and B become a new
            /// line, then "(Chi tiết: A → B)".
            /// </summary>
            static string Detail(Exception e)
            {
                var parts = new List<string>();
                while (e != null && parts.Count < 4)
                {
                    if (!string.IsNullOrWhiteSpace(e.Message) && !parts.Contains(e.Message.Trim())) parts.Add(e.Message.Trim());
                    e = e.InnerException;
                }
                return parts.Count == 0 ? "" : "\n(Chi tiết: " + string.Join(" → ", parts) + ")";
            }
        }

        /// <summary>
        /// Runs before the first use of any Api member.
        /// </summary>
        static Api()
        {
            // Assigning replaces the protocol set for the whole process, so only TLS 1.2 is
            // offered.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            http = new HttpClient(new HttpClientHandler
            {
                AllowAutoRedirect = false, UseCookies = false,
                AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate,
                ServerCertificateCustomValidationCallback = CertTrust.Validate
            })
            {
                BaseAddress = new Uri(BaseUrl),
                Timeout = TimeSpan.FromSeconds(12)
            };
            // The User-Agent carries the app version on every request from the shared client.
            http.DefaultRequestHeaders.UserAgent.ParseAdd("SolveNo-CapNhatBC2/" + AppInfo.Version);
            // Caps buffered response bodies at 1 MiB. Larger replies are rejected.
            http.MaxResponseContentBufferSize = 1024 * 1024;
        }

        /// <summary>Kiểm tra chẩn đoán kết nối tới solveno.vn.</summary>
        public async static Task<string> DiagnoseAsync()
        {
            // Builds a plain-text report in five steps. Failures at DNS, port 443 or HTTPS end the
            // report there, so it stops at the first broken layer. The certificate probe is always
            // appended, and a failed API step still returns the full report.
            var sb = new StringBuilder();
            sb.AppendLine("Máy: " + Environment.MachineName + " · " + Environment.OSVersion.VersionString + " · .NET " + Environment.Version);
            // The local time is printed because a clock far off breaks certificate validity
            // checks.
            sb.AppendLine("Giờ máy: " + DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss") + " (giờ sai lệch nhiều sẽ làm hỏng HTTPS)");
            string host = new Uri(BaseUrl).Host;
            try
            {
                var ips = await Dns.GetHostAddressesAsync(host).ConfigureAwait(false);
                sb.AppendLine("1. DNS " + host + ": OK → " + string.Join(", ", Array.ConvertAll(ips, i => i.ToString())));
            }
            catch (Exception ex) { sb.AppendLine("1. DNS " + host + ": LỖI – " + ex.Message + "  → kiểm tra Internet / DNS"); return sb.ToString(); }
            try
            {
                using (var tcp = new System.Net.Sockets.TcpClient())
                {
                    // ConnectAsync has no timeout of its own here, so WhenAny races it against 8
                    // seconds. On timeout the using block disposes the client.
                    var t = tcp.ConnectAsync(host, 443);
                    if (await Task.WhenAny(t, Task.Delay(8000)).ConfigureAwait(false) != t) throw new TimeoutException("quá 8 giây");
                    await t.ConfigureAwait(false);
                }
                sb.AppendLine("2. Cổng 443: OK");
            }
            catch (Exception ex) { sb.AppendLine("2. Cổng 443: LỖI – " + ex.Message + "  → tường lửa / phần mềm diệt virus / mạng nội bộ đang chặn"); return sb.ToString(); }
            sb.AppendLine("3. Chứng chỉ HTTPS:");
            // Task.Run keeps CertTrust.Probe off the caller's thread.
            sb.Append(await Task.Run(() => CertTrust.Probe()).ConfigureAwait(false));
            try
            {
                // Uses the shared client, so it exercises the same TLS setting and certificate
                // callback as real calls. Any status code counts as reachable, and 403 gets an
                // extra hint.
                using (var res = await http.GetAsync("/healthz").ConfigureAwait(false))
                    sb.AppendLine("4. HTTPS /healthz: " + (int)res.StatusCode + " " + res.ReasonPhrase + (res.StatusCode == HttpStatusCode.Forbidden ? "  → Cloudflare chặn (Bot Fight Mode)" : ""));
            }
            catch (Exception ex)
            {
                var sub = new StringBuilder();
                // Joins the whole exception chain with arrows, then adds CertTrust.LastError when
                // it is set.
                for (var e = ex; e != null; e = e.InnerException) sub.Append(" → ").Append(e.Message);
                sb.AppendLine("4. HTTPS: LỖI" + sub + (CertTrust.LastError != null ? " · " + CertTrust.LastError : "") + "  → kiểm tra giờ máy / phần mềm diệt virus quét HTTPS / Windows Update");
                return sb.ToString();
            }
            try
            {
                // Reuses CheckVersionAsync as an end-to-end API test. A null result still counts
                // as OK, with no version shown.
                var ver = await CheckVersionAsync().ConfigureAwait(false);
                sb.AppendLine("5. API phần mềm: OK" + (ver != null ? " (phiên bản mới nhất " + ver.phienBan + ")" : ""));
            }
            catch (Exception ex) { sb.AppendLine("5. API phần mềm: LỖI – " + ex.Message); }
            return sb.ToString();
        }
    }
}
