// Stand-in for the maker's logging library, which is not served: the members its callers use,
// handing on to log4net with a rolling file appender under LogPath.
using System;
using System.IO;
using System.Reflection;
using log4net;
using log4net.Appender;
using log4net.Layout;
using log4net.Repository.Hierarchy;

namespace Logging
{
    public static class LoggingDefaults
    {
        public static string DefaultLogDir =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Visualization", "Logs");
    }

    public static class Logger
    {
        private static readonly object LOCK = new object();
        private static string _LogPath = LoggingDefaults.DefaultLogDir;
        private static RollingFileAppender _Appender;

        /// <summary>Directory of the log file; setting it moves the file appender there.</summary>
        public static string LogPath
        {
            get => _LogPath;
            set
            {
                lock (LOCK)
                {
                    _LogPath = value;
                    if (_Appender != null)
                    {
                        _Appender.File = Path.Combine(_LogPath, "visualization.log");
                        _Appender.ActivateOptions();
                    }
                }
            }
        }

        public static ILog Default()
        {
            lock (LOCK)
            {
                if (_Appender == null)
                {
                    var hierarchy = (Hierarchy)LogManager.GetRepository(Assembly.GetEntryAssembly() ?? typeof(Logger).Assembly);
                    var layout = new PatternLayout("%date [%thread] %-5level %message%newline%exception");
                    layout.ActivateOptions();
                    _Appender = new RollingFileAppender
                    {
                        File = Path.Combine(_LogPath, "visualization.log"),
                        AppendToFile = true,
                        RollingStyle = RollingFileAppender.RollingMode.Size,
                        MaxSizeRollBackups = 5,
                        MaximumFileSize = "10MB",
                        StaticLogFileName = true,
                        Layout = layout,
                    };
                    _Appender.ActivateOptions();
                    hierarchy.Root.AddAppender(_Appender);
                    hierarchy.Root.Level = log4net.Core.Level.Debug;
                    hierarchy.Configured = true;
                }
                return LogManager.GetLogger(Assembly.GetEntryAssembly() ?? typeof(Logger).Assembly, "Visualization");
            }
        }

        /// <summary>Writes out what is buffered and closes the file, before the process ends.</summary>
        public static void FlushAndCloseBufferedFileAppender()
        {
            lock (LOCK)
            {
                _Appender?.Flush(1000);
                _Appender?.Close();
                _Appender = null;
            }
        }
    }

    public static class DirectoryUtil
    {
        /// <summary>Creates the directory, open for the local users; <paramref name="created"/> tells whether it was created now.</summary>
        public static bool TryCreateDirectoryWithPermissions(string path, out bool created)
        {
            created = false;
            try
            {
                if (Directory.Exists(path)) return true;
                Directory.CreateDirectory(path);
                created = true;
                return true;
            }
            catch (Exception e)
            {
                Logger.Default().Warn("Directory could not be created: " + path, e);
                return false;
            }
        }

        public static string GetTemporaryFileDirectory() => Path.Combine(Path.GetTempPath(), "Visualization");
    }
}
