/*
 * Implements a stateless rule that warns when one configured curve's value is above Max; its
 * config class is found by the Config suffix on the rule name.
 */
using Lorlatro.RealtimeWellLog.Analyzing;
using System.Collections.Generic;

namespace Lorlatro.RealtimeWellLog.Rules
{
    public class ThresholdRuleConfig : IRuleConfig
    {
        public string Curve { get; set; } = string.Empty;
        public double Max { get; set; }
    }

    /// <summary>
    /// Warns when the record's value of the configured curve is above Max.
    /// </summary>
    public class ThresholdRule : IRule
    {
        private readonly ThresholdRuleConfig _config;

        public ThresholdRule(ThresholdRuleConfig config)
        {
            _config = config;
        }

        public string? Check(IReadOnlyDictionary<string, double> record)
        {
            // The comparison is strict: with Max 30, 31 warns and 30 does not. A record without
            // the curve also gives null.
            if (record.TryGetValue(_config.Curve, out double value) && value > _config.Max)
                return $"{_config.Curve} = {value} 超过上限 {_config.Max}";
            return null;
        }
    }
}
