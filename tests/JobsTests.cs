/*
 * Tests job building from settings and the database, rejection of bad settings, and an end-to-end
 * runner pass. Each test uses its own TestFolder, so databases and rule copies are never shared.
 */
using ijw.Next;
using ijw.Next.Log;
using Lorlatro.RealtimeWellLog.Analyzing.Jobs;
using Lorlatro.RealtimeWellLog.Analyzing.Scanners;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using Xunit;

namespace Lorlatro.RealtimeWellLog.Tests
{
    public class JobsTests
    {
        private static readonly ILogger _LOGGER = LogHelper.GetNLogger();

        private static JobsManager load(TestFolder folder)
        {
            RuleScanResult scanResult = new RuleScanner(folder.RulesFolder).Scan();
            JobsManager manager = new(scanResult, folder.SettingFile, _LOGGER);
            manager.Load();
            return manager;
        }

        [Fact]
        public void LoadMakesAJobPerWellAndRefreshFollowsTheDatabase()
        {
            TestFolder folder = new();
            folder.Execute("INSERT INTO monitored_wells VALUES ('W1'), ('W2')");

            JobsManager manager = load(folder);
            Assert.Equal(new[] { "W1", "W2" }, manager.Jobs.Select(job => job.Well));
            // The wells have not changed since Load, so nothing is rebuilt.
            Assert.False(manager.RefreshJobsByDatabase());

            folder.Execute("INSERT INTO monitored_wells VALUES ('W3')");
            // W3 makes the sorted list W1,W2,W3, which differs from the old one.
            Assert.True(manager.RefreshJobsByDatabase());
            Assert.Contains(manager.Jobs, job => job.Well == "W3");
        }

        [Fact]
        public void LoadRejectsInvalidSettingsAndUnknownRules()
        {
            // The text fails JSON parsing, so it is rejected before any rule name is looked at.
            Assert.Throws<AppSettingsFileInvalidException>(() => load(new TestFolder("not json")));
            // The settings are valid, but no scanned type is named NoSuchRule, so the error names
            // it.
            JobInvalidException ex = Assert.Throws<JobInvalidException>(() => load(new TestFolder(
                "{ \"ConnectionString\": \"Data Source=welllog.db\", \"IntervalInSeconds\": 1, \"Rules\": { \"NoSuchRule\": {} } }")));
            Assert.Contains("NoSuchRule", ex.Message);
        }

        [Fact]
        public void RunnerWarnsOnlyOnRecordsAfterConfig()
        {
            TestFolder folder = new();
            // This record's spp of 40 is above 30, but its time becomes LastTime at Config, so it
            // must never warn.
            folder.Execute("INSERT INTO monitored_wells VALUES ('W1'); INSERT INTO well_logs VALUES ('W1', '2026-01-01T00:00:01', 100, 40, 5)");
            JobsManager manager = load(folder);
            JobsRunner runner = new(new RuleScanner(folder.RulesFolder).Scan(), manager.Jobs, _LOGGER);
            ConcurrentQueue<(string info, InfoLevelEnum infoLevel)> progress = new();
            runner.ConfigureProgress += (s, e) => progress.Enqueue(e);

            runner.Config();
            runner.Start();
            // Of the two new records, spp 35 at :02 exceeds Max 30 and spp 10 at :03 does not.
            // Exactly one warning, timed :02, is expected.
            folder.Execute("INSERT INTO well_logs VALUES ('W1', '2026-01-01T00:00:02', 101, 35, 5), ('W1', '2026-01-01T00:00:03', 102, 10, 5)");
            // Waits up to 10 seconds. SQLite returns COUNT as a long, hence the cast.
            bool warned = SpinWait.SpinUntil(() => (long)folder.Execute("SELECT COUNT(*) FROM warnings")! > 0, 10000);
            // Stopping before the asserts keeps later ticks from adding rows while they run.
            runner.Stop();

            Assert.True(warned);
            Assert.Equal(1L, folder.Execute("SELECT COUNT(*) FROM warnings WHERE well = 'W1'"));
            Assert.Equal("2026-01-01T00:00:02", folder.Execute("SELECT time FROM warnings"));
            Assert.Contains(progress, p => p.infoLevel == InfoLevelEnum.Info8 && p.info.Contains("spp = 35 超过上限 30"));
        }
    }
}
