/*
 * Builds and shows the real form and checks that its layout label gives this machine's
 * Environment.ProcessorCount as the total thread count.
 */
using System;
using AutoCpuBalancer;
using Xunit;

namespace RequiredProcessor.Tests
{
    public class StartTests
    {
        [Fact]
        public void MainForm_ShowsTheLayoutDetectedOnThisMachine()
        {
            using (var form = new MainForm())
            {
                form.Show();
                Assert.Contains("Tổng luồng: " + Environment.ProcessorCount, form.Controls["lblLayout"].Text);
            }
        }
    }
}
