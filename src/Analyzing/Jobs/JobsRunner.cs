/*
 * Turns each Job into a running job that holds one fresh rule instance per configured rule. Start
 * then gives each well a timer that reads records newer than the last time seen. Each record's
 * REAL columns are passed to every rule in order, and any warning is written to the warnings
 * table. Config must run before Start, because Start only times the jobs Config built. Stop
 * disposes the timers. ConfigureProgress carries configuration messages, per-well errors and
 * warnings, and may be raised from timer threads.
 */
using ijw.Next;
using ijw.Next.Log;
using Lorlatro.RealtimeWellLog.Analyzing.Scanners;
using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;

namespace Lorlatro.RealtimeWellLog.Analyzing.Jobs
{
    public class JobsRunner
    {
        /// <summary>
        /// A job with its rule instances and the time of the last record read for its well.
        /// </summary>
        private record RunningJob(Job Job, List<(string name, IRule rule)> Rules)
        {
            /// <summary>
            /// Starts empty. In SQLite's text comparison an empty string sorts below any non-empty
            /// time, so a well with no records gets all its later records.
            /// </summary>
            public string LastTime { get; set; } = string.Empty;
        }

        private readonly RuleScanResult _scanResult;
        private readonly List<Job> _jobs;
        private readonly ILogger _logger;
        private readonly List<RunningJob> _runningJobs = new();
        private readonly List<Timer> _timers = new();

        public event EventHandler<(string info, InfoLevelEnum infoLevel)>? ConfigureProgress;

        public JobsRunner(RuleScanResult scanResult, List<Job> jobs, ILogger logger)
        {
            _scanResult = scanResult;
            _jobs = jobs;
            _logger = logger;
        }

        public void Config()
        {
            foreach (Job job in _jobs)
            {
                RunningJob running = new(job, new());
                foreach (KeyValuePair<string, JsonElement> rule in job.Rules)
                {
                    object? config;
                    try
                    {
                        // The config type is found by appending Config to the rule name, e.g.
                        // ThresholdRule gives ThresholdRuleConfig. A missing config type throws
                        // KeyNotFoundException unwrapped. A JSON value that does not fit the type
                        // becomes JobInvalidException.
                        config = rule.Value.Deserialize(_scanResult.RuleConfigs[rule.Key + "Config"]);
                    }
                    catch (JsonException ex)
                    {
                        throw new JobInvalidException($"井 {job.Well} 的规则 {rule.Key} 配置无效", ex);
                    }
                    // Activator picks the constructor that takes the config, and each job gets its
                    // own instance, so rule state stays per well. An exception thrown inside the
                    // constructor arrives wrapped in TargetInvocationException.
                    running.Rules.Add((rule.Key, (IRule)Activator.CreateInstance(_scanResult.Rules[rule.Key], config)!));
                }

                using SqliteConnection connection = new(job.ConnectionString);
                connection.Open();
                using SqliteCommand command = connection.CreateCommand();
                command.CommandText = "SELECT MAX(time) FROM well_logs WHERE well = $well";
                command.Parameters.AddWithValue("$well", job.Well);
                // MAX gives NULL when the well has no rows, and that is not a string, so LastTime
                // becomes empty. Otherwise records already present at Config time are never
                // checked.
                running.LastTime = command.ExecuteScalar() as string ?? string.Empty;

                _runningJobs.Add(running);
                ConfigureProgress?.Invoke(this, ($"井 {job.Well} 配置完成, 规则: {string.Join(", ", running.Rules.Select(r => r.name))}", InfoLevelEnum.Info6));
            }
        }

        public void Start()
        {
            foreach (RunningJob running in _runningJobs)
                _timers.Add(new Timer(_ => tick(running), null, TimeSpan.Zero, TimeSpan.FromSeconds(running.Job.IntervalInSeconds)));
        }

        public void Stop()
        {
            // Disposing stops future ticks, but a tick already running can still finish after Stop
            // returns.
            foreach (Timer timer in _timers)
                timer.Dispose();
            _timers.Clear();
        }

        private void tick(RunningJob running)
        {
            try
            {
                using SqliteConnection connection = new(running.Job.ConnectionString);
                connection.Open();
                using SqliteCommand select = connection.CreateCommand();
                // The comparison is on text, so times must sort as text in time order, as ISO
                // strings such as 2026-01-01T00:00:02 do.
                select.CommandText = "SELECT * FROM well_logs WHERE well = $well AND time > $time ORDER BY time";
                select.Parameters.AddWithValue("$well", running.Job.Well);
                select.Parameters.AddWithValue("$time", running.LastTime);
                using SqliteDataReader reader = select.ExecuteReader();
                while (reader.Read())
                {
                    Dictionary<string, double> record = new();
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        // GetValue returns a double only for values stored as REAL. INTEGER values
                        // come back as long, and text and NULL are skipped too, so such columns
                        // never reach the rules.
                        if (reader.GetValue(i) is double value)
                            record[reader.GetName(i)] = value;
                    }
                    // LastTime moves past each record before its rules run. If a rule throws, the
                    // rest of that record's rules are skipped, and the next tick starts after that
                    // record.
                    running.LastTime = reader.GetString(reader.GetOrdinal("time"));

                    foreach ((string name, IRule rule) in running.Rules)
                    {
                        string? message = rule.Check(record);
                        if (message is not null)
                            warn(connection, running.Job.Well, running.LastTime, name, message);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure ends only this tick; the timer keeps running and the next tick
                // resumes after LastTime.
                _logger.WriteError(ex);
                ConfigureProgress?.Invoke(this, ($"井 {running.Job.Well} 分析异常: {ex.Message}", InfoLevelEnum.Error));
            }
        }

        /// <summary>
        /// The stored time is the record's time, not the time of analysis. The same text is logged
        /// at warn level and raised at Info8.
        /// </summary>
        private void warn(SqliteConnection connection, string well, string time, string rule, string message)
        {
            using SqliteCommand insert = connection.CreateCommand();
            insert.CommandText = "INSERT INTO warnings (well, time, rule, message) VALUES ($well, $time, $rule, $message)";
            insert.Parameters.AddWithValue("$well", well);
            insert.Parameters.AddWithValue("$time", time);
            insert.Parameters.AddWithValue("$rule", rule);
            insert.Parameters.AddWithValue("$message", message);
            insert.ExecuteNonQuery();

            string info = $"井 {well} {time} {rule}: {message}";
            _logger.WriteWarn(info);
            ConfigureProgress?.Invoke(this, (info, InfoLevelEnum.Info8));
        }
    }
}
