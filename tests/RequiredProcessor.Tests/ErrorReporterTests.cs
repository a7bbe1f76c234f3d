/*
 * Catches error reports with an HttpListener at the configured ReportUrl, then checks that a
 * repeated report is sent and logged once, what its JSON holds, that Sanitize hides the profile
 * path and user name, and that a large log is rotated.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using AutoCpuBalancer;
using Xunit;

namespace RequiredProcessor.Tests
{
    /// <summary>
    /// The collection runs LoopbackReportUrl first and keeps these tests from running alongside
    /// WatchingTests, which share it and the log file.
    /// </summary>
    [Collection("Reports")]
    public class ErrorReporterTests
    {
        [Fact]
        public async Task Report_IsLoggedAndSent_OnceAnHour()
        {
            // Receives at the ReportUrl that this project's App.config names.
            var listener = new HttpListener();
            // Only scheme, host and port form the prefix, so any path on that server is caught and
            // the path is checked later.
            listener.Prefixes.Add(new Uri(Properties.Settings.Default.ReportUrl).GetLeftPart(UriPartial.Authority) + "/");
            listener.Start();
            var bodies = new List<string>();
            // Runs in the background until the listener closes, recording each request as its
            // path, a space and its body.
            _ = Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    var ctx = await listener.GetContextAsync();
                    using (var reader = new StreamReader(ctx.Request.InputStream))
                        lock (bodies) bodies.Add(ctx.Request.Url.AbsolutePath + " " + reader.ReadToEnd());
                    ctx.Response.Close();
                }
            });
            // A fresh Guid keeps this report apart from others in the listener and from log lines
            // of earlier runs.
            string message = "test " + Guid.NewGuid();
            try
            {
                await ErrorReporter.ReportAsync("test_kind", message, "chi tiết");
                // The same kind and message again within the hour, which must be neither sent nor
                // logged a second time.
                await ErrorReporter.ReportAsync("test_kind", message, "chi tiết");
            }
            finally { listener.Close(); }

            string[] mine;
            // Locked because the listener loop may still be adding.
            lock (bodies) mine = bodies.Where(b => b.Contains(message)).ToArray();
            Assert.Single(mine);
            Assert.StartsWith("/api_log_error.php ", mine[0]);
            // Everything after the first space is the JSON body.
            var json = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(mine[0].Substring(mine[0].IndexOf(' ') + 1));
            Assert.Equal("test_kind", json["kind"]);
            Assert.Equal(message, json["message"]);
            Assert.Equal("chi tiết", json["detail"]);
            Assert.Equal(Environment.MachineName, json["computer"]);
            Assert.NotEmpty((string)json["version"]);
            Assert.NotEmpty((string)json["os"]);
            // Exactly one log line carries this kind and message.
            Assert.Single(Regex.Matches(File.ReadAllText(ErrorReporter.LogFilePath), Regex.Escape("[test_kind] " + message)));
        }

        [Fact]
        public void Sanitize_HidesTheProfilePathAndTheUserName()
        {
            string profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            // The user name is given in upper case yet still replaced, so the match ignores case.
            Assert.Equal("<user>/a.txt của <user>",
                ErrorReporter.Sanitize(profile + "/a.txt của " + Environment.UserName.ToUpperInvariant()));
        }

        [Fact]
        public async Task Report_MovesALogOver512KbToOld()
        {
            string path = ErrorReporter.LogFilePath;
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // A small .old already exists and the log is one byte over 512 KB.
            File.WriteAllText(path + ".old", "cũ");
            File.WriteAllText(path, new string('x', 512 * 1024 + 1));
            string message = "rotate " + Guid.NewGuid();
            await ErrorReporter.ReportAsync("test_rotate", message);
            // The old .old was replaced by the big log, and the report went into a new, small log.
            Assert.True(new FileInfo(path + ".old").Length > 512 * 1024);
            Assert.Contains(message, File.ReadAllText(path));
            Assert.True(new FileInfo(path).Length < 512 * 1024);
        }
    }
}
