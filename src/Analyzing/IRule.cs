using System.Collections.Generic;

namespace Lorlatro.RealtimeWellLog.Analyzing
{
    /// <summary>
    /// Each well gets its own instance, so a rule may keep state between records.
    /// </summary>
    public interface IRule
    {
        /// <returns>The warning's text, or null.</returns>
        string? Check(IReadOnlyDictionary<string, double> record);
    }

    /// <summary>
    /// The rule named X is configured by the class named XConfig and has a constructor that takes it.
    /// </summary>
    public interface IRuleConfig
    {
    }
}
