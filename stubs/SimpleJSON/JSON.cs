// Stand-in for the part of SimpleJSON that this project uses: reading JSON text into nodes
// (JSON.Parse, used to load the language files).

using System;
using System.Globalization;
using System.Text;

namespace SimpleJSON
{
    public static class JSON
    {
        /// <summary>
        /// Reads aJSON: an object gives a JSONClass, an array a JSONArray, a string, number, true,
        /// false or null a JSONData. Text that is empty or only white space gives null; text that
        /// is not JSON throws FormatException.
        /// </summary>
        public static JSONNode Parse(string aJSON)
        {
            var parser = new Parser(aJSON);
            parser.SkipWhiteSpace();
            if (parser.AtEnd)
            {
                return null;
            }
            JSONNode root = parser.ParseValue();
            parser.SkipWhiteSpace();
            if (!parser.AtEnd)
            {
                throw parser.Error("text after the end of the JSON value");
            }
            return root;
        }

        private class Parser
        {
            private readonly string m_Text;
            private int m_Pos;

            public Parser(string text)
            {
                m_Text = text;
                // A byte order mark read as text is not part of the JSON.
                if (m_Text.Length > 0 && m_Text[0] == '\uFEFF')
                {
                    m_Pos = 1;
                }
            }

            public bool AtEnd
            {
                get { return m_Pos >= m_Text.Length; }
            }

            public FormatException Error(string what)
            {
                return new FormatException(string.Format("JSON parse error at character {0}: {1}.", m_Pos, what));
            }

            public void SkipWhiteSpace()
            {
                while (m_Pos < m_Text.Length)
                {
                    char c = m_Text[m_Pos];
                    if (c != ' ' && c != '\t' && c != '\n' && c != '\r')
                    {
                        break;
                    }
                    m_Pos++;
                }
            }

            public JSONNode ParseValue()
            {
                SkipWhiteSpace();
                if (AtEnd)
                {
                    throw Error("a value was expected");
                }
                char c = m_Text[m_Pos];
                if (c == '{')
                {
                    return ParseObject();
                }
                if (c == '[')
                {
                    return ParseArray();
                }
                if (c == '"')
                {
                    return new JSONData(ParseString());
                }
                return ParseLiteral();
            }

            private JSONClass ParseObject()
            {
                var result = new JSONClass();
                m_Pos++;
                SkipWhiteSpace();
                if (!AtEnd && m_Text[m_Pos] == '}')
                {
                    m_Pos++;
                    return result;
                }
                while (true)
                {
                    SkipWhiteSpace();
                    if (AtEnd || m_Text[m_Pos] != '"')
                    {
                        throw Error("a member name in quotes was expected");
                    }
                    string key = ParseString();
                    SkipWhiteSpace();
                    Expect(':');
                    result.Add(key, ParseValue());
                    SkipWhiteSpace();
                    if (!AtEnd && m_Text[m_Pos] == ',')
                    {
                        m_Pos++;
                        continue;
                    }
                    Expect('}');
                    return result;
                }
            }

            private JSONArray ParseArray()
            {
                var result = new JSONArray();
                m_Pos++;
                SkipWhiteSpace();
                if (!AtEnd && m_Text[m_Pos] == ']')
                {
                    m_Pos++;
                    return result;
                }
                while (true)
                {
                    result.Add(null, ParseValue());
                    SkipWhiteSpace();
                    if (!AtEnd && m_Text[m_Pos] == ',')
                    {
                        m_Pos++;
                        continue;
                    }
                    Expect(']');
                    return result;
                }
            }

            /// <summary>
            /// Reads a string from its opening quote to its closing one, undoing the escapes.
            /// </summary>
            private string ParseString()
            {
                m_Pos++;
                var result = new StringBuilder();
                while (true)
                {
                    if (AtEnd)
                    {
                        throw Error("the string has no closing quote");
                    }
                    char c = m_Text[m_Pos++];
                    if (c == '"')
                    {
                        return result.ToString();
                    }
                    if (c != '\\')
                    {
                        result.Append(c);
                        continue;
                    }
                    if (AtEnd)
                    {
                        throw Error("the string has no closing quote");
                    }
                    char e = m_Text[m_Pos++];
                    switch (e)
                    {
                        case '"':
                        case '\\':
                        case '/':
                            result.Append(e);
                            break;
                        case 'b':
                            result.Append('\b');
                            break;
                        case 'f':
                            result.Append('\f');
                            break;
                        case 'n':
                            result.Append('\n');
                            break;
                        case 'r':
                            result.Append('\r');
                            break;
                        case 't':
                            result.Append('\t');
                            break;
                        case 'u':
                            int code;
                            if (m_Pos + 4 > m_Text.Length
                                || !int.TryParse(m_Text.Substring(m_Pos, 4), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out code))
                            {
                                throw Error("\\u must be followed by four hex digits");
                            }
                            result.Append((char)code);
                            m_Pos += 4;
                            break;
                        // An unknown escape throws here, unlike SimpleJSON's own parser, which
                        // keeps the escaped character, so \q gives q.
                        default:
                            m_Pos--;
                            throw Error("unknown escape \\" + e);
                    }
                }
            }

            /// <summary>
            /// Reads a number, true, false or null.
            /// </summary>
            private JSONData ParseLiteral()
            {
                int start = m_Pos;
                while (m_Pos < m_Text.Length && IsLiteralChar(m_Text[m_Pos]))
                {
                    m_Pos++;
                }
                string token = m_Text.Substring(start, m_Pos - start);
                double number;
                // Only true, false, null and a token that starts with a minus or a digit and reads
                // as a double pass. Any other unquoted text, such as abc, throws here, unlike
                // SimpleJSON's own parser, which keeps unquoted text as a string value.
                if (token == "true" || token == "false" || token == "null"
                    || (token.Length > 0 && (token[0] == '-' || char.IsAsciiDigit(token[0]))
                        && double.TryParse(token, NumberStyles.Float, CultureInfo.InvariantCulture, out number)))
                {
                    return JSONData.FromLiteral(token);
                }
                m_Pos = start;
                throw Error("a value was expected");
            }

            private static bool IsLiteralChar(char c)
            {
                return char.IsAsciiLetterOrDigit(c) || c == '-' || c == '+' || c == '.';
            }

            private void Expect(char c)
            {
                if (AtEnd || m_Text[m_Pos] != c)
                {
                    throw Error("'" + c + "' was expected");
                }
                m_Pos++;
            }
        }
    }
}
