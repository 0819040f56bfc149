using System;
using System.Linq;
using log4net;
using log4net.Appender;
using log4net.Core;
using log4net.Layout;
using log4net.Repository.Hierarchy;
using Microsoft.Extensions.Logging;

namespace Unity.Licensing.Logging.Log4Net
{
    /// <summary>
    /// Sets up a log4net repository in code (appenders and patterns) and exposes it as a
    /// Microsoft.Extensions.Logging provider or logger factory.
    /// </summary>
    public class Log4NetProviderBuilder
    {
        public const string DefaultRepositoryName = "licensing-client";

        readonly string m_RepositoryName;
        readonly Hierarchy m_Hierarchy;

        public Log4NetProviderBuilder()
            : this(DefaultRepositoryName)
        {
        }

        public Log4NetProviderBuilder(string repositoryName)
        {
            m_RepositoryName = repositoryName;
            var repository = LogManager.GetAllRepositories().FirstOrDefault(r => r.Name == repositoryName)
                ?? LogManager.CreateRepository(repositoryName);
            m_Hierarchy = (Hierarchy)repository;
            // A repository built before in this process starts again without its appenders.
            m_Hierarchy.ResetConfiguration();
            m_Hierarchy.Root.Level = Level.All;

            // Read by the %property{pid} of the patterns.
            GlobalContext.Properties["pid"] = Environment.ProcessId;
        }

        /// <summary>
        /// Appends to the file, starting a new one at <paramref name="maxFileSizeMb"/> and keeping
        /// <paramref name="maxBackups"/> old ones. Several processes may write the same file.
        /// </summary>
        public Log4NetProviderBuilder WithRollingFile(string filePath, string pattern, int maxFileSizeMb, int maxBackups)
        {
            var appender = new RollingFileAppender
            {
                Name = "RollingFile",
                File = filePath,
                AppendToFile = true,
                RollingStyle = RollingFileAppender.RollingMode.Size,
                MaximumFileSize = $"{maxFileSizeMb}MB",
                MaxSizeRollBackups = maxBackups,
                StaticLogFileName = true,
                LockingModel = new FileAppender.InterProcessLock(),
                Layout = CreateLayout(pattern)
            };
            return AddAppender(appender);
        }

        public Log4NetProviderBuilder WithColoredConsole(string pattern)
        {
            var appender = new ManagedColoredConsoleAppender
            {
                Name = "ColoredConsole",
                Layout = CreateLayout(pattern)
            };
            appender.AddMapping(new ManagedColoredConsoleAppender.LevelColors { Level = Level.Fatal, ForeColor = ConsoleColor.Magenta });
            appender.AddMapping(new ManagedColoredConsoleAppender.LevelColors { Level = Level.Error, ForeColor = ConsoleColor.Red });
            appender.AddMapping(new ManagedColoredConsoleAppender.LevelColors { Level = Level.Warn, ForeColor = ConsoleColor.Yellow });
            appender.AddMapping(new ManagedColoredConsoleAppender.LevelColors { Level = Level.Info, ForeColor = ConsoleColor.White });
            appender.AddMapping(new ManagedColoredConsoleAppender.LevelColors { Level = Level.Debug, ForeColor = ConsoleColor.Gray });
            return AddAppender(appender);
        }

        public ILoggerProvider ToProvider()
        {
            m_Hierarchy.Configured = true;
            return new Log4NetProvider(new Log4NetProviderOptions
            {
                LoggerRepository = m_RepositoryName,
                ExternalConfigurationSetup = true
            });
        }

        public Microsoft.Extensions.Logging.ILoggerFactory ToLoggerFactory()
        {
            var provider = ToProvider();
            return LoggerFactory.Create(builder =>
            {
                builder.SetMinimumLevel(LogLevel.Trace);
                builder.AddProvider(provider);
            });
        }

        Log4NetProviderBuilder AddAppender(AppenderSkeleton appender)
        {
            appender.ActivateOptions();
            m_Hierarchy.Root.AddAppender(appender);
            return this;
        }

        static PatternLayout CreateLayout(string pattern)
        {
            var layout = new PatternLayout(pattern);
            layout.ActivateOptions();
            return layout;
        }
    }
}
