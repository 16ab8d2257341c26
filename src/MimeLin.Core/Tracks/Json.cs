/*
 * A small hand-written JSON reader and writer. Parse walks the text once with a shared index that
 * each Parse* helper advances past what it consumed; ParseValue picks a helper from the first
 * non-space character, and objects and arrays call back into it for their members. The reader is
 * lenient: it accepts extra commas, a missing colon, or text that ends inside a container. Number
 * and Escape produce text that the reader takes back, and results come back as Value trees.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace MimeLin.Core.Tracks
{
    /// <summary>
    /// Minimal JSON for track authoring files, read and written with the invariant culture.
    /// </summary>
    public static class Json
    {
        public static string Number(float value)
        {
            // The "R" round-trip format writes enough digits that ParseNumber returns the same
            // float, and the invariant culture keeps the decimal point a '.' on every machine.
            return value.ToString("R", CultureInfo.InvariantCulture);
        }

        public static float ParseNumber(string text)
        {
            return float.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        public static string Escape(string value)
        {
            // A null string and an empty string both come out as the two-character literal "".
            if (string.IsNullOrEmpty(value))
            {
                return "\"\"";
            }
            var sb = new StringBuilder(value.Length + 2);
            sb.Append('"');
            foreach (var c in value)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < 0x20)
                        {
                            sb.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                        }
                        else
                        {
                            sb.Append(c);
                        }
                        break;
                }
            }
            sb.Append('"');
            return sb.ToString();
        }

        /// <summary>
        /// Whatever follows the first complete value is skipped over, not read, so only one value
        /// is returned.
        /// </summary>
        public static Value Parse(string text)
        {
            int index = 0;
            var value = ParseValue(text, ref index);
            SkipWhitespace(text, ref index);
            return value;
        }

        private static void SkipWhitespace(string text, ref int index)
        {
            while (index < text.Length && char.IsWhiteSpace(text[index]))
            {
                index++;
            }
        }

        private static Value ParseValue(string text, ref int index)
        {
            SkipWhitespace(text, ref index);
            // Running out of text where a value should start gives a null Value instead of an
            // exception.
            if (index >= text.Length)
            {
                return new Value { IsNull = true };
            }
            switch (text[index])
            {
                case '{': return ParseObject(text, ref index);
                case '[': return ParseArray(text, ref index);
                case '"': return new Value { Text = ParseString(text, ref index) };
                // The literals true, false and null are matched by their first letter only, and
                // the index then jumps by the literal's length.
                case 't': index += 4; return new Value { BoolValue = true };
                case 'f': index += 5; return new Value { BoolValue = false };
                case 'n': index += 4; return new Value { IsNull = true };
                default: return ParseNumberValue(text, ref index);
            }
        }

        private static Value ParseObject(string text, ref int index)
        {
            var dict = new Dictionary<string, Value>();
            index++; // {
            while (true)
            {
                SkipWhitespace(text, ref index);
                // The end of the text ends the object just as '}' does. The increment past the
                // brace is harmless because every later check compares the index against the
                // length.
                if (index >= text.Length || text[index] == '}')
                {
                    index++;
                    break;
                }
                // Commas are skipped wherever they appear, so a trailing comma or a repeated one
                // is accepted.
                if (text[index] == ',')
                {
                    index++;
                    continue;
                }
                var key = ParseString(text, ref index);
                SkipWhitespace(text, ref index);
                if (index < text.Length && text[index] == ':')
                {
                    index++;
                }
                // If a key appears twice, the later value overwrites the earlier one.
                dict[key] = ParseValue(text, ref index);
            }
            return new Value { Object = dict };
        }

        private static Value ParseArray(string text, ref int index)
        {
            var list = new List<Value>();
            index++; // [
            while (true)
            {
                SkipWhitespace(text, ref index);
                if (index >= text.Length || text[index] == ']')
                {
                    index++;
                    break;
                }
                if (text[index] == ',')
                {
                    index++;
                    continue;
                }
                list.Add(ParseValue(text, ref index));
            }
            return new Value { Array = list };
        }

        private static string ParseString(string text, ref int index)
        {
            SkipWhitespace(text, ref index);
            if (index >= text.Length || text[index] != '"')
            {
                // When no opening quote is found, an empty string is returned and the index is
                // left at the non-quote character.
                return "";
            }
            index++; // opening quote
            var sb = new StringBuilder();
            while (index < text.Length && text[index] != '"')
            {
                char c = text[index++];
                if (c == '\\')
                {
                    char e = text[index++];
                    switch (e)
                    {
                        case 'n': sb.Append('\n'); break;
                        case 'r': sb.Append('\r'); break;
                        case 't': sb.Append('\t'); break;
                        case 'u':
                        {
                            var hex = text.Substring(index, 4);
                            sb.Append((char)int.Parse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture));
                            index += 4;
                            break;
                        }
                        // Escapes other than n, r, t and u give back the character after the
                        // backslash, so \" becomes ", \\ becomes \ and \/ becomes /.
                        default: sb.Append(e); break;
                    }
                }
                else
                {
                    sb.Append(c);
                }
            }
            index++; // closing quote
            return sb.ToString();
        }

        private static Value ParseNumberValue(string text, ref int index)
        {
            int start = index;
            // The slice takes every following character from this set; for example, in "-1.5e3,"
            // it stops at the comma and parses to -1500.
            while (index < text.Length && "+-.eE0123456789".IndexOf(text[index]) >= 0)
            {
                index++;
            }
            var slice = text.Substring(start, index - start);
            return new Value { NumberValue = ParseNumber(slice) };
        }

        /// <summary>
        /// What kind of JSON value this is shows only in which field is set: Object, Array or Text
        /// is non-null, or IsNull is true. A number or boolean sets none of those, and the unused
        /// scalar fields stay at their defaults.
        /// </summary>
        public sealed class Value
        {
            public Dictionary<string, Value> Object;
            public List<Value> Array;
            public string Text;
            public float NumberValue;
            public bool BoolValue;
            public bool IsNull;

            /// <summary>
            /// The indexer and At return this one shared instance for every missing key or index,
            /// so lookups can be chained without null checks.
            /// </summary>
            public static readonly Value Absent = new Value { IsNull = true };

            public Value this[string key]
            {
                get
                {
                    return Object != null && Object.TryGetValue(key, out var v) ? v : Absent;
                }
            }

            public int Count => Array?.Count ?? 0;

            public Value At(int index)
            {
                return Array != null && index >= 0 && index < Array.Count ? Array[index] : Absent;
            }

            public string AsString(string fallback = "") => Text ?? fallback;
            /// <summary>
            /// These accessors only check IsNull. A string, object or array value read as a number
            /// gives 0, and read as a bool gives false, rather than the fallback.
            /// </summary>
            public float AsFloat(float fallback = 0f) => IsNull ? fallback : NumberValue;
            /// <summary>
            /// The cast to int truncates toward zero, so 2.9 becomes 2 and -2.9 becomes -2.
            /// </summary>
            public int AsInt(int fallback = 0) => IsNull ? fallback : (int)NumberValue;
            public bool AsBool(bool fallback = false) => IsNull ? fallback : BoolValue;

            public IEnumerable<Value> Items()
            {
                if (Array == null)
                {
                    yield break;
                }
                foreach (var item in Array)
                {
                    yield return item;
                }
            }
        }
    }
}
