/*
 * Formats each event as one JSON object line built by string appends and hands it, with its level,
 * to the sink. The log is immutable: With returns a new log with the same sink and minimum level
 * and a longer preformatted context string. Each line holds the level, the event name, then the
 * context fields, then the call's own fields; keys that repeat are written again, not merged.
 */
using System;
using System.Globalization;
using System.Text;

namespace MimeLin.Shared
{
    /// <summary>How much a log line matters; lines below the log's level are dropped.</summary>
    public enum LogLevel
    {
        Debug = 0,
        Info = 1,
        Warning = 2,
        Error = 3,
    }

    /// <summary>
    /// The server's log: one JSON line per event, its level and name first, then the log's own
    /// fields (<see cref="With"/>) and the event's.
    /// </summary>
    public sealed class StructuredLog
    {
        private readonly Action<LogLevel, string> _sink;
        private readonly LogLevel _minimum;
        private readonly string _context;

        public StructuredLog(Action<LogLevel, string> sink, LogLevel minimum)
            : this(sink, minimum, string.Empty)
        {
        }

        private StructuredLog(Action<LogLevel, string> sink, LogLevel minimum, string context)
        {
            _sink = sink;
            _minimum = minimum;
            _context = context;
        }

        /// <summary>The level a setting names (debug, info, warning, error); Info when unset or unknown.</summary>
        public static LogLevel ParseLevel(string value)
        {
            // Case-insensitive Enum.TryParse also accepts numeric strings such as "7", hence the
            // IsDefined check; a null value fails TryParse and gives Info.
            return Enum.TryParse(value, true, out LogLevel level) && Enum.IsDefined(typeof(LogLevel), level)
                ? level
                : LogLevel.Info;
        }

        /// <summary>The same log with one more field on every line.</summary>
        public StructuredLog With(string key, object value)
        {
            // The context is a run of ",\"key\":value" fragments; the parent log's string is
            // extended in a copy and left unchanged.
            var line = new StringBuilder(_context);
            Append(line, key, value);
            return new StructuredLog(_sink, _minimum, line.ToString());
        }

        public void Debug(string eventName, params (string, object)[] fields) => Write(LogLevel.Debug, eventName, fields);

        public void Info(string eventName, params (string, object)[] fields) => Write(LogLevel.Info, eventName, fields);

        public void Warning(string eventName, params (string, object)[] fields) => Write(LogLevel.Warning, eventName, fields);

        public void Error(string eventName, params (string, object)[] fields) => Write(LogLevel.Error, eventName, fields);

        private void Write(LogLevel level, string eventName, (string, object)[] fields)
        {
            // Filtered before any formatting, so a dropped line costs no string building.
            if (level < _minimum)
            {
                return;
            }

            var line = new StringBuilder(128);
            line.Append("{\"level\":\"").Append(level.ToString().ToLowerInvariant()).Append('"');
            Append(line, "event", eventName);
            // Context fields come after the event name and before the call's own fields.
            line.Append(_context);
            foreach ((string key, object value) in fields)
            {
                Append(line, key, value);
            }
            _sink(level, line.Append('}').ToString());
        }

        private static void Append(StringBuilder line, string key, object value)
        {
            line.Append(",\"").Append(key).Append("\":");
            switch (value)
            {
                case null: line.Append("null"); break;
                case bool flag: line.Append(flag ? "true" : "false"); break;
                // Enums are written as their quoted names, not their numbers.
                case Enum _: Quote(line, value.ToString()); break;
                case sbyte _: case byte _: case short _: case ushort _: case int _: case uint _:
                case long _: case ulong _: case float _: case double _:
                    // The invariant culture keeps a '.' decimal point, so 1.5 is written as 1.5
                    // whatever the process locale.
                    line.Append(((IFormattable)value).ToString(null, CultureInfo.InvariantCulture)); break;
                // Any other type, decimal included, is written as its quoted ToString().
                default: Quote(line, value.ToString()); break;
            }
        }

        private static void Quote(StringBuilder line, string text)
        {
            // Backslashes are escaped first so the backslashes added before quotes and newlines
            // are not doubled.
            line.Append('"').Append(text.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", "\\n")).Append('"');
        }
    }
}
