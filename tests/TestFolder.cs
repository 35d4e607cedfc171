using Lorlatro.RealtimeWellLog.Rules;
using Microsoft.Data.Sqlite;
using System;
using System.IO;

namespace Lorlatro.RealtimeWellLog.Tests
{
    /// <summary>
    /// A temporary folder laid out as the program's: Rules holds the rule library twice, under two
    /// file names, welllog.db is made from schema.sql, and app-settings.json is the given text.
    /// </summary>
    internal class TestFolder
    {
        public TestFolder(string settings = "{ \"ConnectionString\": \"Data Source=welllog.db\", \"IntervalInSeconds\": 1, \"Rules\": { \"ThresholdRule\": { \"Curve\": \"spp\", \"Max\": 30 } } }")
        {
            Directory.CreateDirectory(RulesFolder);
            File.Copy(typeof(ThresholdRule).Assembly.Location, Path.Combine(RulesFolder, "Lorlatro.RealtimeWellLog.Rules.dll"));
            File.Copy(typeof(ThresholdRule).Assembly.Location, Path.Combine(RulesFolder, "CopyOfRules.dll"));
            File.WriteAllText(SettingFile, settings.Replace("welllog.db", Path.Combine(Root, "welllog.db")));
            Execute(File.ReadAllText("schema.sql"));
        }

        public string Root { get; } = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        public string RulesFolder => Path.Combine(Root, "Rules");
        public string SettingFile => Path.Combine(Root, "app-settings.json");

        public object? Execute(string sql)
        {
            using SqliteConnection connection = new("Data Source=" + Path.Combine(Root, "welllog.db"));
            connection.Open();
            using SqliteCommand command = connection.CreateCommand();
            command.CommandText = sql;
            return command.ExecuteScalar();
        }
    }
}
