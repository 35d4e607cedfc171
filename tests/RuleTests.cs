/*
 * Tests that scanning a folder with two copies of the rules DLL finds ThresholdRule and its
 * config, reporting one event per DLL and the second copy's types as repeats. Also tests that
 * ThresholdRule warns only strictly above Max.
 */
using Lorlatro.RealtimeWellLog.Analyzing.Scanners;
using Lorlatro.RealtimeWellLog.Rules;
using System.Collections.Generic;
using Xunit;

namespace Lorlatro.RealtimeWellLog.Tests
{
    public class RuleTests
    {
        [Fact]
        public void ScanFindsRuleAndConfigAndReportsRepeats()
        {
            RuleScanner scanner = new(new TestFolder().RulesFolder);
            List<string> events = new();
            scanner.FoundRuleDLL += (s, e) => events.Add("dll");
            scanner.FoundRepeatRule += (s, t) => events.Add("repeat rule " + t.Name);
            scanner.FoundRepeatRuleConfig += (s, t) => events.Add("repeat config " + t.Name);

            RuleScanResult result = scanner.Scan();

            // FullName is compared because the scanned type comes from the DLL loaded from the
            // folder, which need not be the same Type object the test references.
            Assert.Equal(typeof(ThresholdRule).FullName, result.Rules["ThresholdRule"].FullName);
            Assert.Equal(typeof(ThresholdRuleConfig).FullName, result.RuleConfigs["ThresholdRuleConfig"].FullName);
            // One event per file copy.
            Assert.Equal(2, events.FindAll(e => e == "dll").Count);
            // The first copy's type is kept and the second is reported exactly once.
            Assert.Single(events, "repeat rule ThresholdRule");
            Assert.Single(events, "repeat config ThresholdRuleConfig");
        }

        [Fact]
        public void ThresholdRuleWarnsOnlyAboveMax()
        {
            ThresholdRule rule = new(new ThresholdRuleConfig { Curve = "spp", Max = 30 });

            // With Max 30: 31 warns; 30 (equal) and 29 do not; a record without spp gives null.
            Assert.Equal("spp = 31 超过上限 30", rule.Check(new Dictionary<string, double> { ["spp"] = 31 }));
            Assert.Null(rule.Check(new Dictionary<string, double> { ["spp"] = 30 }));
            Assert.Null(rule.Check(new Dictionary<string, double> { ["spp"] = 29 }));
            Assert.Null(rule.Check(new Dictionary<string, double> { ["hookload"] = 99 }));
        }
    }
}
