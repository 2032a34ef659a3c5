/*
 * Writes levelled log lines for each class. Log<T> reads T's [LogInfo] once, drops messages above
 * its current level, formats the rest and hands them to LogCore, which appends a timestamped line
 * to the named file in the configured log folder. All channels share LogCore's single lock, so
 * writes from different threads and channels run one at a time. The level starts at Info and
 * changes only through UpdateLoggingLevel, which reads the named phone-system parameter, or
 * through OnParameterChanged with a parameter of that name. LoggerNet.Log forwards to one such
 * channel, which writes Backend.log.
 */
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using TCX.Configuration;

namespace GenericUtilsNet
{
    /// <summary>
    /// Names the log file of a class, the phone-system parameter holding its level and the prefix of its lines.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public sealed class LogInfoAttribute : Attribute
    {
        /// <summary>
        /// Joined with the configured log folder in LogCore.Write.
        /// </summary>
        public string FileName { get; set; }
        /// <summary>
        /// When null or empty, the level never leaves its starting value of Info.
        /// </summary>
        public string ParemeterName { get; set; }
        /// <summary>
        /// Put before each formatted message; null counts as empty.
        /// </summary>
        public string Prefix { get; set; }
    }

    /// <summary>
    /// Log channel of T, set up from T's [LogInfo]: levels Error &lt; Warn &lt; Info &lt; Debug &lt; Trace,
    /// Info by default.
    /// </summary>
    public static class Log<T>
    {
        /// <summary>
        /// Static fields of a generic class exist once per type argument, so each T keeps its own
        /// attribute and level. Without the attribute, Prefix and ParemeterName are null, so lines
        /// get no prefix and the level stays Info.
        /// </summary>
        private static readonly LogInfoAttribute _info =
            typeof(T).GetCustomAttribute<LogInfoAttribute>() ?? new LogInfoAttribute { FileName = typeof(T).Name + ".log" };
        /// <summary>
        /// Volatile, so a level set by a parameter change on one thread is seen by writers on other
        /// threads.
        /// </summary>
        private static volatile LogCore.Level _level = LogCore.Level.Info;

        public static void Trace(string format, params object[] args) => Write(LogCore.Level.Trace, format, args);
        public static void Debug(string format, params object[] args) => Write(LogCore.Level.Debug, format, args);
        public static void Info(string format, params object[] args) => Write(LogCore.Level.Info, format, args);
        public static void Warn(string format, params object[] args) => Write(LogCore.Level.Warn, format, args);
        public static void Error(string format, params object[] args) => Write(LogCore.Level.Error, format, args);
        /// <summary>
        /// Passes null arguments, so stack text containing braces is written as it is instead of
        /// being formatted.
        /// </summary>
        public static void Exception(Exception e) => Write(LogCore.Level.Error, e.ToString(), null);

        public static void UpdateLoggingLevel()
        {
            if (!string.IsNullOrEmpty(_info.ParemeterName))
            {
                _level = LogCore.Parse(PhoneSystem.Root.GetParameterValue(_info.ParemeterName));
            }
        }

        public static void OnParameterChanged(Parameter p)
        {
            // Changes to any other parameter are ignored; the name match is ordinal and
            // case-sensitive.
            if (p != null && !string.IsNullOrEmpty(_info.ParemeterName) && p.Name == _info.ParemeterName)
            {
                _level = LogCore.Parse(p.Value);
            }
        }

        private static void Write(LogCore.Level level, string format, object[] args)
        {
            // Error is 0 and Trace is 4, so a message passes when its number is at most the
            // current one. For example, with Warn (1), Error and Warn are written and Info (2) is
            // dropped, before any formatting cost.
            if (level <= _level)
            {
                LogCore.Write(_info.FileName, level, (_info.Prefix ?? "") + LogCore.Format(format, args));
            }
        }
    }

    internal static class LogCore
    {
        internal enum Level { Error, Warn, Info, Debug, Trace }

        private static readonly object _lock = new object();

        /// <summary>A level name (any case) or its number 0-4; anything else gives Info.</summary>
        internal static Level Parse(string text)
        {
            // For example, "3" gives Debug, while "7" or "-1" gives Info. Null fails both parses
            // and also gives Info.
            if (int.TryParse(text, out var n))
            {
                return n >= 0 && n <= 4 ? (Level)n : Level.Info;
            }
            return Enum.TryParse<Level>(text, true, out var level) ? level : Level.Info;
        }

        /// <summary>Text without arguments is written verbatim, so callers may pass text holding braces.</summary>
        internal static string Format(string format, object[] args)
        {
            if (args == null || args.Length == 0)
            {
                return format;
            }
            try
            {
                // The invariant culture makes numbers and dates format the same whatever the
                // machine's culture is.
                return string.Format(CultureInfo.InvariantCulture, format, args);
            }
            catch (FormatException)
            {
                // A bad placeholder does not lose the message. For example, "x={1}" with the
                // single argument 5 gives "x={1} 5".
                return format + " " + string.Join(", ", args);
            }
        }

        internal static void Write(string fileName, Level level, string message)
        {
            // The timestamp is local time, taken before waiting on the lock, so it records when
            // the call was made.
            var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {level.ToString().ToUpperInvariant()} {message}";
            // One lock for every channel and file, so appends never overlap.
            lock (_lock)
            {
                try
                {
                    // The folder is read on every write rather than cached.
                    var folder = ApplicationConfiguration.Instance.Log.Folder;
                    if (string.IsNullOrEmpty(folder))
                    {
                        Console.Error.WriteLine(line);
                        return;
                    }
                    // Does nothing when the folder already exists, and creates it on first use.
                    Directory.CreateDirectory(folder);
                    File.AppendAllText(Path.Combine(folder, fileName), line + Environment.NewLine);
                }
                catch (Exception e)
                {
                    // A failed append never reaches the caller; the line still appears on standard
                    // error with the reason.
                    Console.Error.WriteLine(line + " (log write failed: " + e.Message + ")");
                }
            }
        }
    }
}

namespace LoggerNet
{
    /// <summary>
    /// Has no ParemeterName, so this channel always logs at Info and above.
    /// </summary>
    [GenericUtilsNet.LogInfo(FileName = "Backend.log", Prefix = "")]
    internal sealed class LoggerNetChannel
    {
    }

    /// <summary>
    /// Static front for code that logs without naming a channel type.
    /// </summary>
    public static class Log
    {
        public static void Trace(string format, params object[] args) => GenericUtilsNet.Log<LoggerNetChannel>.Trace(format, args);
        public static void Debug(string format, params object[] args) => GenericUtilsNet.Log<LoggerNetChannel>.Debug(format, args);
        public static void Info(string format, params object[] args) => GenericUtilsNet.Log<LoggerNetChannel>.Info(format, args);
        public static void Warn(string format, params object[] args) => GenericUtilsNet.Log<LoggerNetChannel>.Warn(format, args);
        public static void Error(string format, params object[] args) => GenericUtilsNet.Log<LoggerNetChannel>.Error(format, args);
        public static void Exception(Exception e) => GenericUtilsNet.Log<LoggerNetChannel>.Exception(e);
    }
}
