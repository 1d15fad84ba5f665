namespace Telvonex.LoggerRegistryConfig
{
    public class LogSettings
    {
        public LogSettings(string logFilePath, int logFileSizeKb, int maxNumberOfLogFiles, int logLevel)
        {
            LogFilePath = logFilePath;
            LogFileSizeKb = logFileSizeKb;
            MaxNumberOfLogFiles = maxNumberOfLogFiles;
            LogLevel = logLevel;
        }

        public string LogFilePath { get; }

        public int LogFileSizeKb { get; }

        public int MaxNumberOfLogFiles { get; }

        /// <summary>
        ///     3 logs debug and up, 2 info and up.
        /// </summary>
        public int LogLevel { get; }

        /// <summary>
        ///     File logging is on.
        /// </summary>
        public bool IsEnable => !string.IsNullOrEmpty(LogFilePath);
    }
}
