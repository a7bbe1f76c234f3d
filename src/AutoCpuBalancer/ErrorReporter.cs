using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.IO;

namespace AutoCpuBalancer
{
    // Gửi lỗi sang máy chủ, và không bao giờ làm chương trình bị lỗi vì việc báo cáo
    // bị lỗi.
    public static class ErrorReporter
    {
        /// <summary>
        /// All reports go to this one endpoint, set by ReportUrl in the config file; the local log
        /// does not depend on it.
        /// </summary>
        private static string API_URL => RequiredProcessor.Properties.Settings.Default.ReportUrl;
        private const int MAX_MESSAGE_CHARS = 500;
        private const int MAX_DETAIL_CHARS = 4000;
        /// <summary>
        /// The limit holds for each process run only, because the timestamps live in memory.
        /// </summary>
        private const int RESEND_AFTER_MINUTES = 60;   // cùng một lỗi tối đa một lần/giờ/chạy
        /// <summary>
        /// After 200 reports, nothing more is sent or logged locally for the rest of the run.
        /// </summary>
        private const int MAX_SENDS_PER_RUN = 200;
        private const long MAX_LOG_FILE_BYTES = 512 * 1024;   // cắt bớt (rotate) khi vượt quá ngưỡng này

        /// <summary>
        /// One shared client is reused for every send; the 10-second timeout keeps a stalled server
        /// from piling up tasks.
        /// </summary>
        private static readonly HttpClient Client = new HttpClient() { Timeout = TimeSpan.FromSeconds(10) };

        private static readonly object Gate = new object();
        private static readonly Dictionary<string, DateTime> LastSentUtc =
            new Dictionary<string, DateTime>();
        private static int _sendCount;

        // File log cục bộ — lỗi vẫn còn nằm đó kể cả khi không gửi được.
        public static string LogFilePath
        {
            get
            {
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "AutoCpuBalancer", "errors.log");
            }
        }

        /// <summary>
        /// Fire-and-forget: the returned task is dropped, which is safe because ReportAsync never
        /// faults.
        /// </summary>
        public static void Report(string kind, string message, string detail = null)
        {
            ReportAsync(kind, message, detail);
        }

        public static void ReportException(string kind, Exception ex)
        {
            ReportExceptionAsync(kind, ex);
        }

        public static Task ReportAsync(string kind, string message, string detail = null)
        {
            try
            {
                // Sanitize runs before Limit, so a user path cut off at the limit cannot slip
                // through only partly replaced.
                string msg = Limit(Sanitize(message ?? ""), MAX_MESSAGE_CHARS);
                string det = Limit(Sanitize(detail ?? ""), MAX_DETAIL_CHARS);
                // Cùng loại + cùng message thì gửi tối đa một lần mỗi RESEND_AFTER_MINUTES phút.
                if (!ShouldSend(kind + "|" + msg, DateTime.UtcNow))
                    return Task.FromResult(0);
                // Throttled reports skip the local log too, so the log shows the same rule as the
                // server.
                WriteLocal(kind, msg, det);
                return Send(kind, msg, det);
            }
            catch
            {
                return Task.FromResult(0);
            }
        }

        public static Task ReportExceptionAsync(string kind, Exception ex)
        {
            if (ex == null) return Task.FromResult(0);
            return ReportAsync(kind, ex.GetType().Name + ": " + ex.Message, ex.ToString());
        }

        /// <summary>
        /// A key is recorded only when a send is allowed, so a refused report does not reset its
        /// hour window.
        /// </summary>
        private static bool ShouldSend(string key, DateTime nowUtc)
        {
            lock (Gate)
            {
                DateTime last;
                if (LastSentUtc.TryGetValue(key, out last) &&
                    (nowUtc - last).TotalMinutes < RESEND_AFTER_MINUTES)
                {
                    return false;
                }
                if (_sendCount >= MAX_SENDS_PER_RUN)
                    return false;
                LastSentUtc[key] = nowUtc;
                _sendCount++;
                return true;
            }
        }

        private static async Task Send(string kind, string message, string detail)
        {
            try
            {
                var body = new
                {
                    computer = Environment.MachineName,
                    version = typeof(ErrorReporter).Assembly.GetName().Version.ToString(),
                    os = Limit(Environment.OSVersion.VersionString +
                               (Environment.Is64BitOperatingSystem ? " x64" : " x86"), 120),
                    kind = kind,
                    message = message,
                    detail = detail
                };
                // The default JSON size limit is raised so that long details are not rejected.
                var json = new JavaScriptSerializer { MaxJsonLength = Int32.MaxValue }.Serialize(body);
                using (var content = new StringContent(json, Encoding.UTF8, "application/json"))
                using (await Client.PostAsync(API_URL, content).ConfigureAwait(false))
                {
                    // Không cần đọc nội dung phản hồi.
                }
            }
            catch
            {
                // bỏ qua — cơ chế báo lỗi không bao giờ tự gây lỗi.
            }
        }

        private static void WriteLocal(string kind, string message, string detail)
        {
            try
            {
                string path = LogFilePath;
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                lock (Gate)
                {
                    // Rotation happens under the same lock as the append, so two threads cannot
                    // move the file at once.
                    if (File.Exists(path) && new FileInfo(path).Length > MAX_LOG_FILE_BYTES)
                    {
                        // giữ một bản sao lưu duy nhất: errors.log.old.
                        File.Delete(path + ".old");
                        // Any older backup was deleted first, because Move fails if the target
                        // exists.
                        File.Move(path, path + ".old");
                    }
                    File.AppendAllText(path,
                        string.Format("{0:yyyy-MM-dd HH:mm:ss} [{1}] {2}{3}",
                            DateTime.Now, kind, message, Environment.NewLine) +
                        (detail.Length > 0 ? detail + Environment.NewLine : ""),
                        Encoding.UTF8);
                }
            }
            catch
            {
                // bỏ qua — cơ chế báo lỗi không bao giờ tự gây lỗi.
            }
        }

        // Thay đường dẫn hồ sơ và tên người dùng trong chuỗi trước khi gửi; tên máy được giữ.
        internal static string Sanitize(string text)
        {
            string result = text;
            string profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            // The profile path is replaced first, since it contains the user name; replacing the
            // name first would leave the path only partly masked.
            if (profile.Length > 0) result = ReplaceIgnoreCase(result, profile, "<user>");
            string user = Environment.UserName;
            // One-character names are skipped, because they would blank out matching letters
            // everywhere.
            if (user.Length > 1) result = ReplaceIgnoreCase(result, user, "<user>");
            return result;
        }

        private static string ReplaceIgnoreCase(string text, string find, string replacement)
        {
            var sb = new StringBuilder();
            int pos = 0, hit;
            while ((hit = text.IndexOf(find, pos, StringComparison.OrdinalIgnoreCase)) >= 0)
            {
                sb.Append(text, pos, hit - pos).Append(replacement);
                // The search continues after the match, so the replacement text itself is never
                // searched again.
                pos = hit + find.Length;
            }
            return sb.Append(text, pos, text.Length - pos).ToString();
        }

        private static string Limit(string text, int maxChars)
        {
            return text.Length <= maxChars ? text : text.Substring(0, maxChars);
        }
    }
}
