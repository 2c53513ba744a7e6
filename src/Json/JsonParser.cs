/*
 * Turns JSON text into nested Dictionary<string, object>, List<object> and plain values by
 * recursive descent. FromJson peeks at the first token to choose the top-level shape, and
 * ParseValue reads one value, calling itself for each member or element. The private Tokenizer
 * walks the text with a single position that only moves forward. Callers keep a strict
 * Peek-then-Next order: Peek only classifies the next character, while Next consumes the token and
 * leaves a literal's value in Value, which must be read before the next Next call. Every parse
 * error is a FormatException that carries the position where reading stopped.
 */
namespace Json
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Text;

    /// <summary>
    /// Parses JSON text into dictionaries, lists and plain values.
    /// </summary>
    public static class JsonParser
    {
        /// <summary>
        /// Parses a JSON object or array. Objects become Dictionary&lt;string, object&gt;, arrays
        /// List&lt;object&gt;, strings string, numbers double, true/false bool and null null.
        /// A top-level array is returned under the single key "array0". Empty array slots, as in
        /// [1,,2], are read as null. Trailing whitespace and semicolons are ignored.
        /// </summary>
        /// <exception cref="ArgumentNullException">json is null.</exception>
        /// <exception cref="FormatException">json is not a well-formed JSON object or array.</exception>
        public static IDictionary<string, object> FromJson(string json)
        {
            if (json == null)
            {
                throw new ArgumentNullException("json");
            }

            Tokenizer tokenizer = new Tokenizer(json);
            IDictionary<string, object> result;
            // Only the first non-whitespace character is inspected here; an empty or
            // all-whitespace string peeks as Unknown and falls to the default branch.
            switch (tokenizer.Peek())
            {
                case JsonToken.LeftBrace:
                    result = (IDictionary<string, object>)ParseValue(tokenizer);
                    break;
                case JsonToken.LeftBracket:
                    result = new Dictionary<string, object> { { "array0", ParseValue(tokenizer) } };
                    break;
                default:
                    throw tokenizer.Error("expected '{' or '['");
            }

            // Runs only after the whole top-level value is read, so text such as "{}x" fails here
            // instead of the trailing part being dropped.
            tokenizer.End();
            return result;
        }

        /// <summary>
        /// Consumes exactly one value, including its closing brace or bracket, and leaves the
        /// tokenizer just past it; nested objects and arrays recurse, so nesting depth is bounded
        /// only by the call stack.
        /// </summary>
        private static object ParseValue(Tokenizer tokenizer)
        {
            JsonToken token = tokenizer.Next();
            switch (token)
            {
                case JsonToken.LeftBrace:
                    Dictionary<string, object> dict = new Dictionary<string, object>();
                    // Seeding token with Comma lets a non-empty object enter the loop through the
                    // same test as every later member, while "{}" consumes its brace here and
                    // skips the loop.
                    token = tokenizer.Peek() == JsonToken.RightBrace ? tokenizer.Next() : JsonToken.Comma;
                    while (token == JsonToken.Comma)
                    {
                        string key = (string)tokenizer.Expect(JsonToken.String, "a string key");
                        tokenizer.Expect(JsonToken.Colon, "':'");
                        dict[key] = ParseValue(tokenizer);
                        // After each value the next token must be ',' for another member or '}' to
                        // close; for {"a":1,"a":2} the later value overwrites the earlier one in
                        // dict.
                        token = tokenizer.Next();
                    }
                    if (token != JsonToken.RightBrace)
                    {
                        throw tokenizer.Error("expected ',' or '}'");
                    }
                    return dict;
                case JsonToken.LeftBracket:
                    // An empty slot, as in [1,,2] or [,1], is read as null; a ']' right after a
                    // comma adds nothing, as in JavaScript.
                    List<object> list = new List<object>();
                    while ((token = tokenizer.Peek()) != JsonToken.RightBracket)
                    {
                        // A Comma where a value should start records null without consuming it,
                        // and the Expect below then eats that comma; [,1] thus gives null, then 1.
                        list.Add(token == JsonToken.Comma ? null : ParseValue(tokenizer));
                        // In [1,2], after 1 the Peek sees ',' and Expect consumes it; after 2 the
                        // Peek sees ']' and the comma check is skipped.
                        if (tokenizer.Peek() != JsonToken.RightBracket)
                        {
                            tokenizer.Expect(JsonToken.Comma, "',' or ']'");
                        }
                    }
                    // Consumes the ']' that ended the loop; text that ends early makes ParseValue
                    // or Expect throw inside the loop, so this line only runs on a real ']'.
                    tokenizer.Next();
                    return list;
                case JsonToken.String:
                case JsonToken.Number:
                case JsonToken.True:
                case JsonToken.False:
                case JsonToken.Null:
                    // Next has already stored the converted literal, so it is returned as is: a
                    // string, a double, a boxed bool or null.
                    return tokenizer.Value;
                default:
                    // Reached for '}', ']', ':' or ',' where a value should start; {"a":} reports
                    // "unexpected RightBrace".
                    throw tokenizer.Error("unexpected " + token);
            }
        }

        /// <summary>
        /// Splits the text into JsonToken values.
        /// </summary>
        private sealed class Tokenizer
        {
            private readonly string json;
            /// <summary>
            /// Index of the next unread character; it ranges from 0 to json.Length.
            /// </summary>
            private int pos;

            public Tokenizer(string json)
            {
                this.json = json;
            }

            /// <summary>
            /// Holds only the most recent literal read by Next; punctuation tokens leave the
            /// previous value in place.
            /// </summary>
            public object Value { get; private set; }

            // Returns the type of the next token without reading it; Unknown at the end or on an
            // unexpected character.
            public JsonToken Peek()
            {
                // Skipping whitespace advances pos, so Next always starts on the token's first
                // character.
                while (pos < json.Length && char.IsWhiteSpace(json[pos]))
                {
                    pos++;
                }
                // '\0' stands for the end of text; a real NUL character in the input also
                // classifies as Unknown, and Next tells the two apart by pos.
                char c = pos < json.Length ? json[pos] : '\0';
                switch (c)
                {
                    case '{': return JsonToken.LeftBrace;
                    case '}': return JsonToken.RightBrace;
                    case ':': return JsonToken.Colon;
                    case ',': return JsonToken.Comma;
                    case '[': return JsonToken.LeftBracket;
                    case ']': return JsonToken.RightBracket;
                    case '"': return JsonToken.String;
                    case 't': return JsonToken.True;
                    case 'f': return JsonToken.False;
                    case 'n': return JsonToken.Null;
                    // Only the first character is checked, so "-", "1.2.3" or "tru" are classified
                    // here and rejected later by ReadNumber or the word comparison in Next.
                    default: return c == '-' || (c >= '0' && c <= '9') ? JsonToken.Number : JsonToken.Unknown;
                }
            }

            // Reads the next token and returns its type; Value holds the value of a literal.
            public JsonToken Next()
            {
                JsonToken token = Peek();
                switch (token)
                {
                    case JsonToken.Unknown:
                        throw Error(pos < json.Length ? "unexpected character" : "unexpected end");
                    case JsonToken.String: Value = ReadString(); break;
                    case JsonToken.Number: Value = ReadNumber(); break;
                    case JsonToken.True:
                    case JsonToken.False:
                    case JsonToken.Null:
                        // The keyword is the lowercased enum name, so True, False and Null give
                        // the JSON words true, false and null.
                        string word = token.ToString().ToLowerInvariant();
                        // Compares at most word.Length characters from pos; a misspelling or text
                        // ending early, such as a final "nul", fails here.
                        if (string.CompareOrdinal(json, pos, word, 0, word.Length) != 0)
                        {
                            throw Error("unexpected character");
                        }
                        pos += word.Length;
                        Value = token == JsonToken.Null ? null : (object)(token == JsonToken.True);
                        break;
                    // Every punctuation token is one character long, so one step consumes it.
                    default: pos++; break;
                }
                return token;
            }

            // Reads the next token, throws unless it is of the expected type, and returns its value.
            public object Expect(JsonToken expected, string description)
            {
                // When a wrong token was read, Next has already moved past it, so the reported
                // position is just after that token.
                if (Next() != expected)
                {
                    throw Error("expected " + description);
                }
                return Value;
            }

            // Throws unless only whitespace and semicolons are left.
            public void End()
            {
                // Semicolons are removed wherever they occur in the rest before trimming, so "{}
                // ;\n" passes.
                if (json.Substring(pos).Replace(";", string.Empty).Trim().Length > 0)
                {
                    throw Error("unexpected text after the end");
                }
            }

            public FormatException Error(string message)
            {
                // Returned rather than thrown so callers can write throw tokenizer.Error(...) and
                // the compiler sees the branch end.
                return new FormatException(string.Format("Invalid JSON at position {0}: {1}.", pos, message));
            }

            private string ReadString()
            {
                StringBuilder sb = new StringBuilder();
                // Skips the opening quote that Peek saw.
                pos++;
                while (pos < json.Length)
                {
                    char c = json[pos++];
                    if (c == '"')
                    {
                        return sb.ToString();
                    }
                    if (c != '\\')
                    {
                        sb.Append(c);
                        continue;
                    }
                    c = pos < json.Length ? json[pos++] : '\0';
                    // The two escape strings pair by index: 'n' sits at index 5 in the first and
                    // the newline at index 5 in the second; a backslash at the very end yields
                    // '\0', which is not found and so gives "bad escape".
                    int simple = "\"\\/bfnrt".IndexOf(c);
                    int code;
                    if (simple >= 0)
                    {
                        sb.Append("\"\\/\b\f\n\r\t"[simple]);
                    }
                    else if (c == 'u' && pos + 4 <= json.Length && int.TryParse(json.Substring(pos, 4),
                        NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out code))
                    {
                        sb.Append((char)code);
                        pos += 4;
                    }
                    else
                    {
                        throw Error("bad escape");
                    }
                }
                // Reached when the text ends before the closing quote, as in "\"abc".
                throw Error("unterminated string");
            }

            private double ReadNumber()
            {
                int start = pos;
                // Gathers the longest run of characters that can occur in a number without
                // checking their order; "1-2" is taken whole and then rejected by TryParse.
                while (pos < json.Length && "+-.0123456789eE".IndexOf(json[pos]) >= 0)
                {
                    pos++;
                }
                double number;
                // The invariant culture keeps '.' as the decimal point on any machine; -12.5e3
                // gives -12500.
                if (!double.TryParse(json.Substring(start, pos - start), NumberStyles.Float,
                    CultureInfo.InvariantCulture, out number))
                {
                    throw Error("bad number");
                }
                return number;
            }
        }
    }
}
