using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using AutoCpuBalancer;
using Xunit;

namespace RequiredProcessor.Tests
{
    [Collection("Reports")]
    public class WatchingTests
    {
        [Fact]
        public void UpdateAndBalance_CountsANamedProgram_AndMeasuresItsLoad()
        {
            // A busy shell under a name of its own, so that only this program matches. Mono reads no
            // processor time of its own children, so a shell starts it, and timeout ends it at worst.
            string name = "rpw" + Process.GetCurrentProcess().Id;
            string exe = Path.Combine(Path.GetTempPath(), name);
            File.Copy("/bin/sh", exe, true);
            var start = Process.Start(new ProcessStartInfo("/bin/sh", "-c \"timeout 60 " + exe + " -c 'while :; do :; done' >/dev/null 2>&1 & echo $!\"")
                { UseShellExecute = false, RedirectStandardOutput = true });
            string busyPid = start.StandardOutput.ReadLine();
            start.WaitForExit();
            try
            {
                Thread.Sleep(300);
                var engine = new BalancingEngine();
                var names = new List<string> { name };
                engine.UpdateAndBalance(names, 1000, null, null);
                Assert.Contains("Apps: 1", engine.GetDebugInfo());

                Thread.Sleep(300);
                double left = 0, right = 0;
                engine.UpdateAndBalance(names, 1000, null, (l, r) => { left = l; right = r; });
                Assert.True(left + right > 0);
            }
            finally
            {
                Process.Start("kill", busyPid).WaitForExit();
                File.Delete(exe);
            }
        }
    }
}
