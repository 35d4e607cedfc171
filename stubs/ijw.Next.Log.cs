// Stand-in for the outside library ijw.Next.Log: a logger that hands each call on to NLog.
using System;
using NLog;

namespace ijw.Next.Log
{
    public interface ILogger
    {
        void WriteTrace(string message);
        void WriteInfo(string message);
        void WriteWarn(string message);
        void WriteError(string message);
        void WriteError(Exception exception);
    }

    public static class LogHelper
    {
        public static ILogger GetNLogger()
        {
            return new NLogger(LogManager.GetCurrentClassLogger());
        }

        private class NLogger : ILogger
        {
            private readonly Logger _logger;

            public NLogger(Logger logger)
            {
                _logger = logger;
            }

            public void WriteTrace(string message) => _logger.Trace(message);
            public void WriteInfo(string message) => _logger.Info(message);
            public void WriteWarn(string message) => _logger.Warn(message);
            public void WriteError(string message) => _logger.Error(message);
            public void WriteError(Exception exception) => _logger.Error(exception, exception.Message);
        }
    }
}
