/*
 * Configures log4net in code, without a config file. Two named loggers, each writing only to its
 * own size-rolling file under LogFolder, are built once under a lock, the first time either getter
 * runs. Both getters take loggers from this assembly's repository.
 */
using System;
using System.IO;
using log4net;
using log4net.Appender;
using log4net.Core;
using log4net.Layout;
using log4net.Repository.Hierarchy;

namespace Torritix.Core
{
    /// <summary>
    /// The client log and the crash log, each a rolling file in the user's local application data.
    /// log4net is configured on the first call.
    /// </summary>
    public static class Logging
    {
        private const string ClientLoggerName = "Client";
        private const string CrashLoggerName = "Crash";
        private static readonly object configureLock = new object();
        private static bool configured;

        public static readonly string LogFolder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Torritix", "DigitalDelivery", "Logs");

        public static ILog GetClientLogger()
        {
            Configure();
            return LogManager.GetLogger(typeof(Logging).Assembly, ClientLoggerName);
        }

        public static ILog GetCrashLogger()
        {
            Configure();
            return LogManager.GetLogger(typeof(Logging).Assembly, CrashLoggerName);
        }

        private static void Configure()
        {
            lock (configureLock)
            {
                if (configured) return;
                // Set before the setup work, so a setup that throws is never retried and later
                // calls return at once.
                configured = true;

                Hierarchy hierarchy = (Hierarchy)LogManager.GetRepository(typeof(Logging).Assembly);
                AddFileLogger(hierarchy, ClientLoggerName, "DeliveryTray.log", Level.Debug);
                AddFileLogger(hierarchy, CrashLoggerName, "DeliveryTrayCrash.log", Level.Error);
                hierarchy.Configured = true;
            }
        }

        private static void AddFileLogger(Hierarchy hierarchy, string loggerName, string fileName, Level level)
        {
            var layout = new PatternLayout("%date [%thread] %-5level - %message%newline%exception");
            layout.ActivateOptions();

            // Rolls at 5MB and keeps five old files, so each log takes at most about 30MB.
            // MinimalLock opens the file only while writing, which lets more than one process
            // append to it.
            var appender = new RollingFileAppender
            {
                Name = loggerName,
                File = Path.Combine(LogFolder, fileName),
                AppendToFile = true,
                RollingStyle = RollingFileAppender.RollingMode.Size,
                MaxSizeRollBackups = 5,
                MaximumFileSize = "5MB",
                StaticLogFileName = true,
                LockingModel = new FileAppender.MinimalLock(),
                Layout = layout
            };
            appender.ActivateOptions();

            Logger logger = (Logger)hierarchy.GetLogger(loggerName);
            // With additivity off, these events stay out of the root logger's appenders. The level
            // drops client messages below Debug and crash messages below Error.
            logger.Additivity = false;
            logger.Level = level;
            logger.AddAppender(appender);
        }
    }
}
