/*
 * Starts a console program that checks a license, scans a rules folder, loads a JSON settings file
 * into jobs and runs them through a JobsRunner, either once or in timer mode, where the jobs are
 * refreshed periodically. Main runs the startup steps in order: license check, argument parsing,
 * rule scan, settings load, then restartRunner directly or through TimerWithInitialWork. The
 * static _RUNNER is shared state that each restart replaces, and writeLineAndLog with getColor
 * sends messages to both the console and the logger. A daily timer repeats the license check, and
 * an endless key-read loop keeps the process alive for the timers.
 */
using ijw.Next;
using ijw.Next.License.Client;
using ijw.Next.Log;
using Portable.Licensing;
using Lorlatro.RealtimeWellLog.Analyzing.Jobs;
using Lorlatro.RealtimeWellLog.Analyzing.Scanners;
using System;
using System.IO;
using System.Threading;

namespace Lorlatro.RealtimeWellLog.RulesAnalyzer
{
    class Program
    {
        static readonly string _VERSION = "6.0.2 (2023.8.29)";

        static readonly string _SETTING_FILENAME = "app-settings.json";
        /// <summary>
        /// Both paths resolve against the current working directory, not the executable's folder,
        /// so starting from another directory changes where Rules and the settings file are looked
        /// up.
        /// </summary>
        static readonly string _RULES_FOLDER_PATH = Path.Combine(Environment.CurrentDirectory, "Rules");
        static readonly string _SETTING_FILE_FULLNAME = Path.Combine(Environment.CurrentDirectory, _SETTING_FILENAME);

        static readonly ILogger _LOGGER = LogHelper.GetNLogger();

        /// <summary>
        /// Used as a timer period, zero makes System.Threading.Timer fire once, so timer mode
        /// without a valid interval runs only the initial work and never refreshes.
        /// </summary>
        const double _DEFAULT_TIMER_INTERVAL = 0;

        /// <summary>
        /// Null until the first restartRunner call, then replaced on every restart, which in timer
        /// mode happens on a timer thread.
        /// </summary>
        static JobsRunner? _RUNNER;

        public static void Main(string[] args)
        {
            writeLineAndLog("==================SRIPE实时预警程序 v" + _VERSION + "=======================");

            // Runs before anything else; on failure checkLicense ends the process itself.
            checkLicense();

            double timerIntervalInHours = _DEFAULT_TIMER_INTERVAL;
            bool isTimerMode = false;

            //处理命令行参数
            if (args.Length > 0)
            {
                // Only "-t" in first position is recognized; any other first argument is reported
                // and the program continues in non-timer mode.
                if (args[0] == "-t")
                {
                    isTimerMode = true;
                    writeLineAndLog("定时模式!");

                    if (args.Length > 1)
                    {
                        timerIntervalInHours = args[1].ToDoubleAnyway(timerIntervalInHours);
                    }
                    else
                    {
                        try
                        {
                            // AppSettings yields null for an absent key; any exception from
                            // reading or converting lands in the catch and leaves zero.
                            timerIntervalInHours = System.Configuration.ConfigurationManager.AppSettings["TimerIntervalInHours"].ToDouble();
                        }
                        catch
                        {
                            timerIntervalInHours = _DEFAULT_TIMER_INTERVAL;
                        }
                    }

                    writeLineAndLog($"  定时间隔: {timerIntervalInHours} 小时");
                }
                else
                {
                    writeLineAndLog("Unknown argument " + args[0]);
                }
            }
            else
            {
                writeLineAndLog("非定时模式!");
            }

            // First fires one day after start, then daily, since the startup check has already
            // run.
            Timer tmrLicense = new Timer((_) => checkLicense(), null, TimeSpan.FromDays(1), TimeSpan.FromDays(1));


            try
            {
                //扫描规则库
                writeLineAndLog("开始扫描规则库:", InfoLevelEnum.Info4);
                RuleScanResult scanResult = scanRules();
                writeLineAndLog("规则库扫描完成!", InfoLevelEnum.Info5);

                if (!File.Exists(_SETTING_FILE_FULLNAME))
                {
                    writeLineAndLog("尝试解析配置文件 " + _SETTING_FILENAME + ":", InfoLevelEnum.Info8);
                    // Not matched by the two specific catches below, so the generic catch logs it
                    // and rethrows, ending the program.
                    throw new ApplicationException("没有找到配置文件: " + _SETTING_FILE_FULLNAME + "!");
                }

                writeLineAndLog("尝试解析配置文件 " + _SETTING_FILENAME + ":", InfoLevelEnum.Info4);
                JobsManager jobManager = new (scanResult, _SETTING_FILE_FULLNAME, _LOGGER);
                // Must succeed before any runner is built, because restartRunner reads
                // jobManager.Jobs.
                jobManager.Load();
                writeLineAndLog("配置文件解析成功!", InfoLevelEnum.Info5);

                if (!isTimerMode)
                {
                    restartRunner(scanResult, jobManager);
                }
                else
                {
                    // With a zero first delay the initial work starts at once on a thread-pool
                    // thread, so Main moves on to the wait loop while the runner starts.
                    TimerWithInitialWork tmrDefault = new (
                        initialWork:                () => restartRunner(scanResult, jobManager),
                        repeatWork:                 () =>
                        {
                                                        writeLineAndLog("定时任务开始:", InfoLevelEnum.Info4);
                                                        try
                                                        {
                                                            // True leads to a rebuilt runner using the refreshed
                                                            // Jobs; false leaves the current runner running.
                                                            if (jobManager.RefreshJobsByDatabase())
                                                            {
                                                                writeLineAndLog("监测井有变化!", InfoLevelEnum.Info6);
                                                                restartRunner(scanResult, jobManager);
                                                            }
                                                            else
                                                            {
                                                                writeLineAndLog("监测井没有变化!", InfoLevelEnum.Info5);
                                                            }
                                                        }
                                                        catch(Exception ex)
                                                        {
                                                            writeLineAndLog("定时任务异常!", InfoLevelEnum.Info8);
                                                            writeLineAndLog(ex.Message, InfoLevelEnum.Info8);
                                                            // Rethrown in a timer callback it would end the process; the next tick tries again.
                                                        }
                                                    },
                        interval:                   TimeSpan.FromHours(timerIntervalInHours)
                    );

                }


            }
            catch (AppSettingsFileInvalidException ex)
            {
                // Settings and job errors are reported and swallowed, so Main falls through to the
                // wait loop with no runner; only the generic catch below rethrows.
                writeLineAndLog("配置文件解析失败!详情参见日志!", InfoLevelEnum.Info8);
                _LOGGER?.WriteError(ex);
            }
            catch (JobInvalidException ex)
            {
                writeLineAndLog("井配置错误!详情参见日志!", InfoLevelEnum.Info8);
                _LOGGER?.WriteError(ex);
            }
            catch (Exception ex)
            {
                writeLineAndLog("规则加载失败! ", InfoLevelEnum.Info8);
                _LOGGER?.WriteError(ex);
                throw;
            }

            // Keeps the process and its timers alive; only Ctrl+C or Environment.Exit ends it.
            while (true)
            {
                ConsoleHelper.ReadKey("  按 Control + C 退出...", true);
            }
        }

        /// <summary>
        /// Replaces the shared runner with a fresh one built from the scan result and the manager's
        /// current Jobs; it is used both for the single start and for each timer rebuild.
        /// </summary>
        private static void restartRunner(RuleScanResult scanResult, JobsManager jobManager)
        {
            if (_RUNNER != null)
            {
                // The old runner is stopped and unsubscribed so a discarded runner no longer
                // writes progress to the console.
                _RUNNER.Stop();
                _RUNNER.ConfigureProgress -= runner_ConfigureProgress;
            }

            _RUNNER = new(scanResult, jobManager.Jobs, _LOGGER);
            // Subscribing before Config lets progress reported during configuration reach the
            // console; Start comes last.
            _RUNNER.ConfigureProgress += runner_ConfigureProgress;
            _RUNNER.Config();
            _RUNNER.Start();
        }

        private static void checkLicense()
        {
            _LOGGER.WriteInfo("Begin license checking....");
            LicenseChecker checker = new();
            try
            {
                checker.CheckLicense();
            }
            catch(Exception ex)
            {
                writeLineAndLog("授权失败!请联系 示例软件授权中心 获取授权! Email: license@support.example", InfoLevelEnum.Error);
                // Each validation failure is listed with its type, message and resolution; only
                // when there are none is the exception itself logged.
                if(checker.ValidationFailures is not null && checker.ValidationFailures.Length > 0)
                    foreach ( var failure in checker.ValidationFailures)
                        writeLineAndLog($"{failure.GetType().Name}: {failure.Message} - {failure.HowToResolve}", InfoLevelEnum.Error);
                else
                    _LOGGER?.WriteError(ex);

                // Exits with code 0 even on failure; because the daily timer also calls this, it
                // can end the program mid-run.
                Environment.Exit(0);
            }

            _LOGGER.WriteInfo("License is valid!");
        }

        private static void runner_ConfigureProgress(object? sender, (string info, InfoLevelEnum infoLevel) e)
        {
            // Runner progress goes to the console only, not the logger, unlike writeLineAndLog.
            ConsoleHelper.WriteLineInColor(e.info.PrefixShortDateTime(), getColor(e.infoLevel));
        }

        private static ConsoleColor getColor(InfoLevelEnum level)
        {
            // Info4 and Info5 share cyan, Info6 and Info7 share green, and unlisted levels fall
            // back to white.
            return level switch
            {
                InfoLevelEnum.Info => ConsoleColor.White,
                InfoLevelEnum.Trace => ConsoleColor.Gray,
                InfoLevelEnum.Warn => ConsoleColor.Yellow,
                InfoLevelEnum.Error => ConsoleColor.Red,
                InfoLevelEnum.Info4 => ConsoleColor.Cyan,
                InfoLevelEnum.Info5 => ConsoleColor.Cyan,
                InfoLevelEnum.Info8 => ConsoleColor.DarkRed,
                InfoLevelEnum.Info6 => ConsoleColor.Green,
                InfoLevelEnum.Info7 => ConsoleColor.Green,
                _ => ConsoleColor.White
            };
        }

        private static RuleScanResult scanRules()
        {
            // Handlers are attached before Scan so every rule, config and duplicate found during
            // the scan is printed.
            RuleScanner scanner = new(_RULES_FOLDER_PATH);
            scanner.FoundRuleDLL += (s, e) => writeLineAndLog(" 发现规则库: " + e.Name, InfoLevelEnum.Info6);
            scanner.FoundRule += (s, t) => writeLineAndLog("   发现规则: " + t.FullName);
            scanner.FoundRepeatRule += (s, t) => writeLineAndLog("   规则重复! " + t.AssemblyQualifiedName);
            scanner.FoundRuleConfig += (s, t) => writeLineAndLog("   发现配置: " + t.FullName);
            scanner.FoundRepeatRuleConfig += (s, t) => writeLineAndLog("   配置重复! " + t.AssemblyQualifiedName);

            return scanner.Scan();
        }

        private static void writeLineAndLog(string info, InfoLevelEnum infoLevel = InfoLevelEnum.Info)
        {
            ConsoleHelper.WriteLineInColor(info.PrefixShortDateTime(), getColor(infoLevel));

            // Info8, shown in dark red, is logged at warn level; Info4 to Info7 and any unlisted
            // level are logged as info.
            switch (infoLevel)
            {
                case InfoLevelEnum.Trace:
                    _LOGGER.WriteTrace(info);
                    break;
                case InfoLevelEnum.Warn:
                case InfoLevelEnum.Info8:
                    _LOGGER.WriteWarn(info);
                    break;
                case InfoLevelEnum.Error:
                    _LOGGER.WriteError(info);
                    break;
                case InfoLevelEnum.Info:
                case InfoLevelEnum.Info4:
                case InfoLevelEnum.Info5:
                case InfoLevelEnum.Info6:
                case InfoLevelEnum.Info7:
                default:
                    _LOGGER.WriteInfo(info);
                    break;

            }

        }
    }

    /// <summary>
    /// Runs initialWork on the first tick of a System.Threading.Timer and repeatWork on every later
    /// tick.
    /// </summary>
    public class TimerWithInitialWork : IDisposable
    {
        private readonly Timer _timer;
        private bool _disposedValue;

        /// <summary>
        /// Set to false on the first tick, so initialWork runs at most once per instance.
        /// </summary>
        private bool _firstRun = true;


        public TimerWithInitialWork(Action initialWork, Action repeatWork, TimeSpan interval, TimeSpan timespanBeforeInitialWork)
        {

            // The callback runs on thread-pool threads; a null action is skipped by the
            // null-conditional Invoke.
            _timer = new Timer(_ =>
            {
                if (_firstRun)
                {
                    _firstRun = false;
                    initialWork?.Invoke();

                }
                else
                {
                    repeatWork?.Invoke();
                }

            }, null, timespanBeforeInitialWork, interval);
        }

        /// <summary>
        /// A zero first delay makes the initial work start immediately.
        /// </summary>
        public TimerWithInitialWork(Action initialWork, Action repeatWork, TimeSpan interval) : this(initialWork, repeatWork, interval, TimeSpan.Zero)
        {

        }


        protected virtual void Dispose(bool disposing)
        {
            // The flag turns repeat calls into no-ops; the timer is disposed only on the disposing
            // path reached through Dispose().
            if (!_disposedValue)
            {
                if (disposing)
                {
                    _timer.Dispose();
                }

                _disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }
    }
}
