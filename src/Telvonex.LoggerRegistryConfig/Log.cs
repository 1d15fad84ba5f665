/*
 * Writes timestamped, level-tagged lines to the console and, when a file path is set, appends them
 * to a size-capped file with numbered backups. The Settings setter and Write share one lock, so
 * settings cannot change during a write and lines from parallel callers do not interleave. Debug
 * passes only when the configured level is 3 or higher, while Info, Warn and Error share level 2.
 * Before each append, RollOver checks the file size and shifts older files down the numbered
 * chain.
 */
using System;
using System.IO;

namespace Telvonex.LoggerRegistryConfig
{
    /// <summary>
    ///     Writes "yyyy-MM-dd HH:mm:ss.fff LEVEL message" lines to standard output and, once <see cref="Settings" /> is set,
    ///     to its file, rolled over at its size into at most its number of files.
    /// </summary>
    public static class Log
    {
        private const int DebugLevel = 3;
        private const int InfoLevel = 2;
        /// <summary>
        /// Guards settings and all console and file output; the Settings setter and Write both take
        /// it.
        /// </summary>
        private static readonly object SyncRoot = new object();
        private static LogSettings settings;

        public static LogSettings Settings
        {
            get => settings;
            set
            {
                // The new settings are stored even when the folder cannot be created; that failure
                // is only reported on the console, and later writes report their own failures.
                lock (SyncRoot)
                {
                    settings = value;
                    if (settings != null && settings.IsEnable)
                    {
                        try
                        {
                            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(settings.LogFilePath)));
                        }
                        catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException)
                        {
                            Console.WriteLine($"Log folder for {settings.LogFilePath} could not be created: {exception.Message}");
                        }
                    }
                }
            }
        }

        public static string ApplicationName { get; private set; }

        public static string ServiceName { get; private set; }

        public static void Init(string applicationName, string serviceName)
        {
            ApplicationName = applicationName;
            ServiceName = serviceName;
        }

        public static void Debug(string message, params object[] args)
        {
            Write(DebugLevel, "DEBUG", Format(message, args));
        }

        public static void Info(string message, params object[] args)
        {
            Write(InfoLevel, "INFO", Format(message, args));
        }

        public static void Warn(string message, params object[] args)
        {
            Write(InfoLevel, "WARN", Format(message, args));
        }

        public static void Error(string message, params object[] args)
        {
            Write(InfoLevel, "ERROR", Format(message, args));
        }

        public static void Error(string message, Exception exception)
        {
            // The exception is appended through its ToString, which includes its type, message and
            // stack trace.
            Write(InfoLevel, "ERROR", message + " " + exception);
        }

        private static string Format(string message, object[] args)
        {
            // Without arguments the message is used as it is, so literal braces need no escaping;
            // with arguments it goes through string.Format.
            return args == null || args.Length == 0 ? message : string.Format(message, args);
        }

        private static void Write(int level, string levelName, string message)
        {
            lock (SyncRoot)
            {
                // A message is dropped when its level exceeds the configured one. With no settings
                // the limit is 2, so Debug is dropped; a LogLevel of 1 or less drops every
                // message, errors included.
                if (level > (settings?.LogLevel ?? InfoLevel))
                {
                    return;
                }

                // The timestamp uses local time, not UTC.
                var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {levelName} {message}";
                Console.WriteLine(line);
                // Every message that passes the level check reaches the console; the file only
                // gets it when a non-empty path is set.
                if (settings == null || !settings.IsEnable)
                {
                    return;
                }

                try
                {
                    // Rolling over before the append lets the file grow past the limit by one
                    // line; the next write then rotates it.
                    RollOver();
                    File.AppendAllText(settings.LogFilePath, line + Environment.NewLine);
                }
                catch (IOException exception)
                {
                    // I/O and access failures go to the console instead of reaching the caller.
                    Console.WriteLine($"Log file {settings.LogFilePath} could not be written: {exception.Message}");
                }
                catch (UnauthorizedAccessException exception)
                {
                    Console.WriteLine($"Log file {settings.LogFilePath} could not be written: {exception.Message}");
                }
            }
        }

        private static void RollOver()
        {
            var file = new FileInfo(settings.LogFilePath);
            // Rotation starts once the file reaches the limit, so 1024 KB means at least 1,048,576
            // bytes; the long multiplier keeps large KB values from overflowing int.
            if (!file.Exists || file.Length < settings.LogFileSizeKb * 1024L)
            {
                return;
            }

            // Works from the oldest backup to the newest. With three files, log.2 is deleted and
            // log.1 becomes log.2, then log becomes log.1; the next append recreates log, leaving
            // three files. With one file or fewer the loop is skipped.
            for (var index = settings.MaxNumberOfLogFiles - 1; index > 0; index--)
            {
                var older = $"{settings.LogFilePath}.{index}";
                var newer = index == 1 ? settings.LogFilePath : $"{settings.LogFilePath}.{index - 1}";
                if (File.Exists(older))
                {
                    File.Delete(older);
                }

                if (File.Exists(newer))
                {
                    File.Move(newer, older);
                }
            }

            // The main file is still present here only when the loop did not move it, that is when
            // MaxNumberOfLogFiles is 1 or less; it is then deleted and started afresh.
            if (File.Exists(settings.LogFilePath))
            {
                File.Delete(settings.LogFilePath);
            }
        }
    }
}
