/*
 * Reads JSON text by recursive descent and writes JSON string literals. One cursor, at, is shared
 * by every reader method. Value skips whitespace and picks a reader from the next character. Each
 * reader starts on its opening character and leaves the cursor just past its closing one. Parse
 * requires the text after the first value to be whitespace only. Any error becomes a
 * FormatException carrying the cursor position.
 */
using System;
using System.Globalization;
using System.Text;
using System.Collections.Generic;

namespace Broadside
{
    // PURE C#: the library's documents are read and written here. Only the shapes a
    // design file uses exist — objects, arrays, strings, numbers, bools and null.

    public sealed class KwBpJson
    {
        private readonly string text;
        /// <summary>
        /// Index of the next unread character; only moves forward.
        /// </summary>
        private int at;

        private KwBpJson(string text) { this.text = text; }

        // Objects come back as Dictionary<string,object>, arrays as List<object>, numbers
        // as double, strings as string, bools as bool, and a missing value as null.
        public static object Parse(string text)
        {
            // A null text reads as empty, so it throws "the text ends early" rather than returning
            // null.
            var reader = new KwBpJson(text ?? "");
            object value = reader.Value();
            reader.Space();
            // For example "1 2" fails here at character 2, while "1  " passes because trailing
            // spaces were skipped.
            if (reader.at < reader.text.Length)
            {
                throw reader.Fail("more text after the end");
            }
            return value;
        }

        public static string Quote(string value)
        {
            var sb = new StringBuilder("\"");
            // A null value is written as the empty string "".
            string text = value ?? "";
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (c == '"' || c == '\\')
                {
                    sb.Append('\\').Append(c);
                }
                else if (c == '\n')
                {
                    sb.Append("\\n");
                }
                else if (c < ' ')
                {
                    sb.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                }
                else
                {
                    sb.Append(c);
                }
            }
            return sb.Append('"').ToString();
        }

        // ---- the grammar ----

        private object Value()
        {
            Space();
            if (at >= text.Length)
            {
                throw Fail("the text ends early");
            }

            // Anything not matched by a case falls through to the number reader, so a stray
            // character is reported as "a value expected".
            switch (text[at])
            {
                case '{': return ReadObject();
                case '[': return ReadArray();
                case '"': return ReadString();
                case 't': return Word("true", true);
                case 'f': return Word("false", false);
                case 'n': return Word("null", null);
                default: return ReadNumber();
            }
        }

        private Dictionary<string, object> ReadObject()
        {
            var pairs = new Dictionary<string, object>();
            at++;                                            // the brace
            Space();
            // An empty object returns before the loop, so "{}" never needs a name.
            if (Take('}'))
            {
                return pairs;
            }

            do
            {
                Space();
                // After a comma a quoted name must follow, so a trailing comma such as {"a":1,}
                // fails here.
                if (at >= text.Length || text[at] != '"')
                {
                    throw Fail("a name in quotes expected");
                }
                string name = ReadString();
                Space();
                Expect(':');
                // A repeated name overwrites the earlier value; the last one wins.
                pairs[name] = Value();
                Space();
            }
            while (Take(','));
            Expect('}');
            return pairs;
        }

        private List<object> ReadArray()
        {
            var items = new List<object>();
            at++;
            Space();
            if (Take(']'))
            {
                return items;
            }

            do
            {
                // A trailing comma such as [1,] reaches Value on ']', which goes to ReadNumber and
                // fails on the empty text.
                items.Add(Value());
                Space();
            }
            while (Take(','));
            Expect(']');
            return items;
        }

        private string ReadString()
        {
            var sb = new StringBuilder();
            at++;                                            // the opening quote
            // An unclosed string runs to the end of the text, and the Expect below then throws.
            while (at < text.Length && text[at] != '"')
            {
                char c = text[at++];
                sb.Append(c == '\\' ? Escape() : c);
            }
            Expect('"');
            return sb.ToString();
        }

        private char Escape()
        {
            if (at >= text.Length)
            {
                throw Fail("the text ends in an escape");
            }
            char c = text[at++];
            switch (c)
            {
                case 'n': return '\n';
                case 't': return '\t';
                case 'r': return '\r';
                case 'b': return '\b';
                case 'f': return '\f';
                case 'u': return Unicode();
                default:  return c;                          // a quote or a backslash
            }
        }

        private char Unicode()
        {
            int code;
            if (at + 4 > text.Length || !int.TryParse(text.Substring(at, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out code))
            {
                throw Fail("a bad \\u escape");
            }
            at += 4;
            return (char)code;
        }

        private double ReadNumber()
        {
            int start = at;
            // Only collects the characters a number may use; double.TryParse then decides whether
            // they form one, so "1.2.3" is rejected.
            while (at < text.Length && "+-0123456789.eE".IndexOf(text[at]) >= 0)
            {
                at++;
            }

            double value;
            if (!double.TryParse(text.Substring(start, at - start), NumberStyles.Float, CultureInfo.InvariantCulture, out value))
            {
                throw Fail("a value expected");
            }
            return value;
        }

        private object Word(string word, object value)
        {
            // Compares just the word's length from the cursor, so "tru" at the end of the text
            // fails, while "trueX" passes here and leaves X for the caller to reject.
            if (string.CompareOrdinal(text, at, word, 0, word.Length) != 0)
            {
                throw Fail("a value expected");
            }
            at += word.Length;
            return value;
        }

        private void Space()
        {
            while (at < text.Length && char.IsWhiteSpace(text[at]))
            {
                at++;
            }
        }

        private bool Take(char c)
        {
            if (at >= text.Length || text[at] != c)
            {
                return false;
            }
            at++;
            return true;
        }

        private void Expect(char c)
        {
            if (!Take(c))
            {
                throw Fail("'" + c + "' expected");
            }
        }

        /// <summary>
        /// The position is the cursor at the moment of failure, a zero-based character index.
        /// </summary>
        private FormatException Fail(string why) => new FormatException(why + " at character " + at);
    }
}
