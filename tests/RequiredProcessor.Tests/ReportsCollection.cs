using System.Configuration;
using Xunit;

namespace RequiredProcessor.Tests
{
    /// <summary>
    /// Mono reads application settings from the entry assembly's config, and a test run has none,
    /// so this copies ReportUrl from this project's App.config before any test that reports.
    /// </summary>
    public class LoopbackReportUrl
    {
        public LoopbackReportUrl()
        {
            var section = (ClientSettingsSection)ConfigurationManager.GetSection("applicationSettings/RequiredProcessor.Properties.Settings");
            Properties.Settings.Default["ReportUrl"] = section.Settings.Get("ReportUrl").Value.ValueXml.InnerText;
        }
    }

    [CollectionDefinition("Reports")]
    public class ReportsCollection : ICollectionFixture<LoopbackReportUrl> { }
}
