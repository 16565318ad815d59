/*
 * Gives the licence code the current time in Vietnam time, never earlier than a floor kept in the
 * machine store. This stops a backward date change from reviving an earlier month. The floor is
 * read once and cached. Touch moves the floor to server time or the current floored time and saves
 * it.
 */
using System;

namespace CapNhatBC2
{
    /// <summary>
    /// Đồng hồ dùng để kiểm tra bản quyền: không bao giờ lùi so với mốc giờ đã ghi,
    /// để không dùng lại bản quyền tháng cũ bằng cách lùi ngày hệ thống.
    /// </summary>
    public static class Clock
    {
        /// <summary>
        /// Toàn bộ tính toán ngày tháng theo múi giờ VN; không tìm được múi giờ thì dùng UTC+7.
        /// </summary>
        private static readonly TimeZoneInfo Vn = FindVn();

        private static TimeZoneInfo FindVn()
        {
            // The fallback is a fixed UTC+7 offset with no daylight-saving rules.
            try { return TimeZoneInfo.FindSystemTimeZoneById("SE Asia Standard Time"); }
            catch { return TimeZoneInfo.CreateCustomTimeZone("VN", TimeSpan.FromHours(7), "VN", "VN"); }
        }

        private static DateTime? _lastSeenUtc;
        private static DateTime LastSeenUtc
        {
            get
            {
                if (_lastSeenUtc != null) return _lastSeenUtc.Value;
                long.TryParse(SecureStore.ReadMachine("clock"), out var t);
                // A missing, unreadable or non-positive stored value leaves the floor at
                // DateTime.MinValue, so the wall clock is used as it is.
                _lastSeenUtc = t > 0 ? DateTimeOffset.FromUnixTimeSeconds(t).UtcDateTime : DateTime.MinValue;
                return _lastSeenUtc.Value;
            }
        }

        /// <summary>UTC hiện tại. Không bao giờ lùi so với mốc giờ đã ghi (cầu chì chống đảo ngược).</summary>
        public static DateTime UtcNow
        {
            get
            {
                DateTime w = DateTime.UtcNow;
                // Example: if the floor is noon and the wall clock reads ten o'clock the same day,
                // noon is returned.
                return w > LastSeenUtc ? w : LastSeenUtc;
            }
        }

        /// <summary>Giờ VN – dùng tính hạn / ngày / tháng hiện tại.</summary>
        public static DateTime Now => TimeZoneInfo.ConvertTimeFromUtc(UtcNow, Vn);

        /// <summary>Có tay chỉnh đồng hồ lùi (quá 1 ngày so với mốc đã ghi).</summary>
        public static bool RolledBack => LastSeenUtc != DateTime.MinValue && DateTime.UtcNow < LastSeenUtc.AddDays(-1);

        /// <summary>Ghi mốc giờ đã thấy (lần sau giờ không lùi dưới mốc này). serverUnix: giờ máy chủ, nếu có.</summary>
        public static void Touch(long? serverUnix = null)
        {
            DateTime u = serverUnix != null ? DateTimeOffset.FromUnixTimeSeconds(serverUnix.Value).UtcDateTime : UtcNow;
            _lastSeenUtc = u;
            // A failed write is ignored, and the in-memory floor still applies for this process.
            try { SecureStore.WriteMachine("clock", new DateTimeOffset(u).ToUnixTimeSeconds().ToString()); } catch { }
        }
    }
}
