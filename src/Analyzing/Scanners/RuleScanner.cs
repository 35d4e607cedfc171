/*
 * Loads every .dll in one folder and keys each public, non-abstract class implementing IRule or
 * IRuleConfig by its simple type name. It raises an event per DLL, per newly kept type and per
 * repeated name. JobsRunner later pairs a rule with its config by appending Config to the rule's
 * name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace Lorlatro.RealtimeWellLog.Analyzing.Scanners
{
    public class RuleScanResult
    {
        public Dictionary<string, Type> Rules { get; } = new();
        public Dictionary<string, Type> RuleConfigs { get; } = new();
    }

    public class RuleScanner
    {
        private readonly string _folderPath;

        public event EventHandler<FileInfo>? FoundRuleDLL;
        public event EventHandler<Type>? FoundRule;
        public event EventHandler<Type>? FoundRepeatRule;
        public event EventHandler<Type>? FoundRuleConfig;
        public event EventHandler<Type>? FoundRepeatRuleConfig;

        public RuleScanner(string folderPath)
        {
            _folderPath = folderPath;
        }

        public RuleScanResult Scan()
        {
            RuleScanResult result = new();
            // Only the top folder is searched. GetFiles does not promise an order, so which of two
            // same-named types is kept can vary.
            foreach (FileInfo file in new DirectoryInfo(_folderPath).GetFiles("*.dll"))
            {
                // A file that is not a .NET assembly throws here and ends the whole scan.
                Assembly assembly = Assembly.LoadFrom(file.FullName);
                FoundRuleDLL?.Invoke(this, file);
                foreach (Type type in assembly.GetExportedTypes())
                {
                    // Interfaces, structs and abstract classes cannot be built by Activator, so
                    // they are skipped.
                    if (!type.IsClass || type.IsAbstract)
                        continue;
                    // A class implementing both interfaces lands in both maps.
                    if (typeof(IRule).IsAssignableFrom(type))
                        add(result.Rules, type, FoundRule, FoundRepeatRule);
                    if (typeof(IRuleConfig).IsAssignableFrom(type))
                        add(result.RuleConfigs, type, FoundRuleConfig, FoundRepeatRuleConfig);
                }
            }
            return result;
        }

        /// <summary>
        /// The first type found under a name stays; a later one is only reported.
        /// </summary>
        private void add(Dictionary<string, Type> found, Type type, EventHandler<Type>? foundEvent, EventHandler<Type>? repeatEvent)
        {
            // The key is the name without namespace. With two copies of one DLL, the second copy's
            // ThresholdRule is therefore reported as a repeat.
            if (found.TryAdd(type.Name, type))
                foundEvent?.Invoke(this, type);
            else
                repeatEvent?.Invoke(this, type);
        }
    }
}
