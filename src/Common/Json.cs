/*
 * A small JSON reader: an object becomes a JsonObject (members in order), an array a
 * List<object>, a number a double, and strings, true, false and null what they are. Text that
 * isn't JSON throws FormatException.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace OpenFieldService.Plugins.Common
{
    /// <summary>
    /// Every reader below shares one cursor, at, passed by ref: it starts on the reader's first
    /// character and is left just past what that reader consumed.
    /// </summary>
    public static class Json
    {
        /// <summary>
        /// Reads exactly one value and then allows only white space. For "1 2", Value reads 1,
        /// SkipSpace moves to 2, and the result is "Unexpected text at position 2."
        /// </summary>
        public static object Parse(string text)
        {
            if (text == null) throw new FormatException("There is no text.");
            int at = 0;
            object value = Value(text, ref at);
            SkipSpace(text, ref at);
            if (at < text.Length) throw Error("Unexpected text", at);
            return value;
        }

        /// <summary>A scalar's text: strings as they are, numbers in their shortest invariant
        /// form, "true" or "false"; null for null, objects and arrays.</summary>
        public static string Scalar(object value)
        {
            if (value is string s) return s;
            // The "R" format gives text that parses back to the same double, so 0.1 gives "0.1"
            // and 3 gives "3".
            if (value is double d) return d.ToString("R", CultureInfo.InvariantCulture);
            if (value is bool b) return b ? "true" : "false";
            return null;
        }

        /// <summary>
        /// The reader is chosen by the first character after white space. Anything that is not an
        /// object, array, string or literal goes to Number, so "tru" ends as "Unexpected text at
        /// position 0."
        /// </summary>
        private static object Value(string text, ref int at)
        {
            SkipSpace(text, ref at);
            if (at >= text.Length) throw Error("Unexpected end", at);
            char c = text[at];
            if (c == '{') return Object(text, ref at);
            if (c == '[') return Array(text, ref at);
            if (c == '"') return String(text, ref at);
            if (Word(text, ref at, "true")) return true;
            if (Word(text, ref at, "false")) return false;
            if (Word(text, ref at, "null")) return null;
            return Number(text, ref at);
        }

        private static JsonObject Object(string text, ref int at)
        {
            var result = new JsonObject();
            at++;
            SkipSpace(text, ref at);
            // The empty object is handled before the loop. After every comma a member name is
            // required, so {"a":1,} fails with "Expected a member name".
            if (at < text.Length && text[at] == '}') { at++; return result; }
            while (true)
            {
                SkipSpace(text, ref at);
                if (at >= text.Length || text[at] != '"') throw Error("Expected a member name", at);
                string key = String(text, ref at);
                SkipSpace(text, ref at);
                Expect(text, ref at, ':');
                result.Add(key, Value(text, ref at));
                SkipSpace(text, ref at);
                if (at < text.Length && text[at] == ',') { at++; continue; }
                Expect(text, ref at, '}');
                return result;
            }
        }

        private static List<object> Array(string text, ref int at)
        {
            var result = new List<object>();
            at++;
            SkipSpace(text, ref at);
            // As in Object, the empty array is handled first. "[1,]" fails because Value, after
            // the comma, meets ']' and Number reads nothing from it.
            if (at < text.Length && text[at] == ']') { at++; return result; }
            while (true)
            {
                result.Add(Value(text, ref at));
                SkipSpace(text, ref at);
                if (at < text.Length && text[at] == ',') { at++; continue; }
                Expect(text, ref at, ']');
                return result;
            }
        }

        private static string String(string text, ref int at)
        {
            var result = new StringBuilder();
            at++;
            while (at < text.Length)
            {
                // at has already moved past c, so errors about c report at - 1 to point at the
                // character itself.
                char c = text[at++];
                if (c == '"') return result.ToString();
                if (c < ' ') throw Error("A control character in a string", at - 1);
                if (c != '\\') { result.Append(c); continue; }
                // A backslash as the last character leaves the loop and is reported as an
                // unterminated string.
                if (at >= text.Length) break;
                char e = text[at++];
                switch (e)
                {
                    case '"': case '\\': case '/': result.Append(e); break;
                    case 'b': result.Append('\b'); break;
                    case 'f': result.Append('\f'); break;
                    case 'n': result.Append('\n'); break;
                    case 'r': result.Append('\r'); break;
                    case 't': result.Append('\t'); break;
                    case 'u':
                        // Here at sits on the first of four hex digits. Fewer than four characters
                        // left, or text that is not hex, fails.
                        if (at + 4 > text.Length || !int.TryParse(text.Substring(at, 4), NumberStyles.HexNumber,
                                CultureInfo.InvariantCulture, out int code))
                            throw Error("A bad \\u escape", at);
                        // Four hex digits give at most 0xFFFF, so the cast fits. Each escape adds
                        // one UTF-16 unit, so a surrogate pair written as two escapes rebuilds the
                        // character.
                        result.Append((char)code);
                        at += 4;
                        break;
                    default: throw Error("A bad escape", at - 1);
                }
            }
            throw Error("An unterminated string", at);
        }

        private static double Number(string text, ref int at)
        {
            int start = at;
            while (at < text.Length && "+-0123456789.eE".IndexOf(text[at]) >= 0) at++;
            // The loop only gathers characters a number may use, and TryParse with the invariant
            // culture decides. "1.5e3" gives 1500 on any machine, and "-" fails at the number's
            // start.
            if (!double.TryParse(text.Substring(start, at - start), NumberStyles.Float,
                    CultureInfo.InvariantCulture, out double number))
                throw Error("Unexpected text", start);
            return number;
        }

        /// <summary>
        /// This returns true, and moves at past the word, only for an exact-case match, so "True"
        /// is rejected and falls through to Number.
        /// </summary>
        private static bool Word(string text, ref int at, string word)
        {
            if (string.CompareOrdinal(text, at, word, 0, word.Length) != 0) return false;
            at += word.Length;
            return true;
        }

        private static void Expect(string text, ref int at, char c)
        {
            if (at >= text.Length || text[at] != c) throw Error("Expected '" + c + "'", at);
            at++;
        }

        private static void SkipSpace(string text, ref int at)
        {
            while (at < text.Length && char.IsWhiteSpace(text[at])) at++;
        }

        /// <summary>
        /// For example, {"a" 1} gives "Expected ':' at position 5." The position is zero-based.
        /// </summary>
        private static FormatException Error(string what, int at) =>
            new FormatException(string.Format(CultureInfo.InvariantCulture, "{0} at position {1}.", what, at));
    }
}
