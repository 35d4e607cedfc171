/*
 * Reads a JSON settings file holding a connection string, a polling interval and a map from rule
 * name to rule config. It checks that every rule name was found by a rule scan, then builds one
 * Job per well listed in the monitored_wells table of that SQLite database. All jobs share the
 * same connection string, interval and rules dictionary. RefreshJobsByDatabase reads wells through
 * the connection string that Load stores, so Load comes first. A refresh rebuilds Jobs only when
 * the ordered list of well names has changed.
 */
using ijw.Next.Log;
using Lorlatro.RealtimeWellLog.Analyzing.Scanners;
using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace Lorlatro.RealtimeWellLog.Analyzing.Jobs
{
    /// <summary>
    /// One monitored well and the rules, with their configs, to run on its new records.
    /// </summary>
    public record Job(string Well, string ConnectionString, int IntervalInSeconds, Dictionary<string, JsonElement> Rules);

    public class AppSettingsFileInvalidException : Exception
    {
        public AppSettingsFileInvalidException(string message, Exception? innerException = null) : base(message, innerException)
        {
        }
    }

    public class JobInvalidException : Exception
    {
        public JobInvalidException(string message, Exception? innerException = null) : base(message, innerException)
        {
        }
    }

    public class JobsManager
    {
        /// <summary>
        /// Each member is nullable, so a missing key deserializes to null and is caught by the
        /// check in Load. Property names are matched case-sensitively by default, so a key spelled
        /// in other case also stays null.
        /// </summary>
        private record AppSettings(string? ConnectionString, int? IntervalInSeconds, Dictionary<string, JsonElement>? Rules);

        private readonly RuleScanResult _scanResult;
        private readonly string _settingFileFullName;
        private readonly ILogger _logger;
        private string _connectionString = string.Empty;
        private int _intervalInSeconds;
        private Dictionary<string, JsonElement> _rules = new();

        public List<Job> Jobs { get; private set; } = new();

        public JobsManager(RuleScanResult scanResult, string settingFileFullName, ILogger logger)
        {
            _scanResult = scanResult;
            _settingFileFullName = settingFileFullName;
            _logger = logger;
        }

        public void Load()
        {
            AppSettings? settings;
            try
            {
                // Only JsonException is wrapped here. A missing or unreadable file throws its own
                // exception, and text such as "not json" becomes AppSettingsFileInvalidException.
                settings = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(_settingFileFullName));
            }
            catch (JsonException ex)
            {
                throw new AppSettingsFileInvalidException("配置文件不是有效的 JSON: " + _settingFileFullName, ex);
            }

            // The null-conditional also covers a file whose whole content is the JSON literal
            // null.
            if (settings?.ConnectionString is null || settings.IntervalInSeconds is null || settings.Rules is null)
                throw new AppSettingsFileInvalidException("配置文件缺少 ConnectionString, IntervalInSeconds 或 Rules: " + _settingFileFullName);

            // Rule names are checked before any field is assigned, so a failed Load leaves the
            // previous settings and Jobs as they were. Only the names are checked here; the config
            // values are deserialized later by JobsRunner.Config.
            foreach (string ruleName in settings.Rules.Keys)
            {
                if (!_scanResult.Rules.ContainsKey(ruleName))
                    throw new JobInvalidException("没有找到规则: " + ruleName);
            }

            _connectionString = settings.ConnectionString;
            _intervalInSeconds = settings.IntervalInSeconds.Value;
            _rules = settings.Rules;
            Jobs = buildJobs(readWells());
        }

        /// <returns>Whether the monitored wells changed, and so the Jobs were rebuilt.</returns>
        public bool RefreshJobsByDatabase()
        {
            List<string> wells = readWells();
            // SequenceEqual compares order as well as names, and both sides come from the sorted
            // query. For example, W1,W2 against W1,W2,W3 differs, so every Job is replaced and
            // true is returned.
            if (wells.SequenceEqual(Jobs.Select(job => job.Well)))
                return false;

            Jobs = buildJobs(wells);
            return true;
        }

        private List<Job> buildJobs(List<string> wells)
        {
            // Every Job holds the same _rules dictionary instance, not a copy.
            return wells.Select(well => new Job(well, _connectionString, _intervalInSeconds, _rules)).ToList();
        }

        private List<string> readWells()
        {
            List<string> wells = new();
            using SqliteConnection connection = new(_connectionString);
            connection.Open();
            using SqliteCommand command = connection.CreateCommand();
            // Sorting keeps the list comparable to the previous one in RefreshJobsByDatabase.
            command.CommandText = "SELECT well FROM monitored_wells ORDER BY well";
            using SqliteDataReader reader = command.ExecuteReader();
            while (reader.Read())
                wells.Add(reader.GetString(0));

            // Logged on every read, including refreshes that change nothing.
            _logger.WriteInfo("监测井: " + string.Join(", ", wells));
            return wells;
        }
    }
}
