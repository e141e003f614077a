// Stand-in for the platform's Melnotro.NetConfiguration logging helper: hands each call on to NLog,
// writing <LogFolder>/<logger name>.log.
using System;
using System.IO;
using NLog;
using NLog.Config;
using NLog.Targets;

namespace Melnotro.NetConfiguration.Classes
{
    public static class NLogHelper
    {
        private static Logger logger = LogManager.CreateNullLogger();

        public static void ConfigurateLogger(string name)
        {
            var folder = AppsServerConfigWrapper.Instance.LogFolder ?? Path.Combine(Path.GetTempPath(), "notifications-logs");
            var config = new LoggingConfiguration();
            var file = new FileTarget("file") { FileName = Path.Combine(folder, name + ".log") };
            config.AddRule(LogLevel.Trace, LogLevel.Fatal, file);
            LogManager.Configuration = config;
            logger = LogManager.GetLogger(name);
        }

        public static void Trace(string message, params object[] args)
        {
            logger.Trace(message, args);
        }

        public static void Debug(string message, params object[] args)
        {
            logger.Debug(message, args);
        }

        public static void Info(string message, params object[] args)
        {
            logger.Info(message, args);
        }

        public static void Error(string message, params object[] args)
        {
            logger.Error(message, args);
        }

        public static void Error(Exception exception)
        {
            logger.Error(exception.GetExceptionDetails());
        }

        public static string GetExceptionDetails(this Exception exception)
        {
            return exception.ToString();
        }
    }
}
