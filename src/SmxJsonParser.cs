/*
 * Turns JSON text into SmxJsonNode trees by recursive descent over one string and one shared read
 * position. Value looks at the first character and hands off to Object, Array, String, Number or
 * the three literals, and Object and Array call Value again with a higher depth. Each helper
 * leaves position just past what it read, so the caller goes on from there, and Document then
 * requires that only whitespace follows the root value. Parse allows 256 nested levels;
 * ParseCatalogEnvelope allows one, so the root may be an object or array but nothing inside it can
 * be.
 */
using System.Globalization;
using System.IO;
using System.Text;

namespace SchiesssportManagerW
{
    /// <summary>
    /// Strict JSON reader (RFC 8259) for SMX packages and the signed catalog. Every error, a
    /// duplicate property name included, throws InvalidDataException. Tokens keep their source
    /// text in Raw and NameRaw, so ToCompactJson reproduces them as written.
    /// </summary>
    internal static class SmxJsonParser
    {
        /// <summary>
        /// A container opened from Value at depth d is refused once d reaches this limit, so with
        /// 256 the deepest allowed container is opened from Value(255).
        /// </summary>
        private const int MaximumDepth = 256;

        internal static SmxJsonNode Parse(string text) { return new Reader(text, MaximumDepth).Document(); }

        /// <summary>
        /// The catalog envelope is one flat object: any nested object or array is refused.
        /// </summary>
        internal static SmxJsonNode ParseCatalogEnvelope(string text) { return new Reader(text, 1).Document(); }

        private sealed class Reader
        {
            private readonly string text;
            private readonly int maximumDepth;
            private int position;

            internal Reader(string text, int maximumDepth)
            {
                // An empty string gets past this check and then fails in Value with "Unerwartetes
                // Ende".
                if (text == null) throw new InvalidDataException("Leere JSON-Daten.");
                this.text = text;
                this.maximumDepth = maximumDepth;
            }

            internal SmxJsonNode Document()
            {
                // The root starts at depth 0, so with a limit of 1 the root container is allowed
                // and any container inside it is refused.
                SmxJsonNode root = Value(0);
                SkipWhitespace();
                // Rejects trailing text, so "1 2" or "{} x" fails instead of returning only the
                // first value.
                if (position != text.Length) Fail("Unerwartete Zeichen nach dem JSON-Wert");
                return root;
            }

            /// <summary>
            /// Always throws, so code after a Fail call, such as the return null in Value, is never
            /// reached.
            /// </summary>
            private void Fail(string message) { throw new InvalidDataException(message + " (Position " + position.ToString(CultureInfo.InvariantCulture) + ")."); }

            /// <summary>
            /// Only these four characters count as JSON whitespace, so a non-breaking space between
            /// tokens is an error.
            /// </summary>
            private void SkipWhitespace() { while (position < text.Length && (text[position] == ' ' || text[position] == '\t' || text[position] == '\n' || text[position] == '\r')) position++; }

            private SmxJsonNode Value(int depth)
            {
                SkipWhitespace();
                if (position >= text.Length) Fail("Unerwartetes Ende der JSON-Daten");
                char c = text[position];
                if (c == '{' || c == '[')
                {
                    if (depth >= maximumDepth) Fail("Zu tief verschachtelte JSON-Daten");
                    return c == '{' ? Object(depth + 1) : Array(depth + 1);
                }
                // String has already moved position past the closing quote, so Raw covers both
                // quotes and the escapes exactly as written.
                if (c == '"') { int start = position; string value = String(); return new SmxJsonNode { Kind = SmxJsonKind.String, Text = value, Raw = text.Substring(start, position - start) }; }
                if (c == '-' || (c >= '0' && c <= '9')) return Number();
                // A literal matches on its own letters only: "trueX" reads true, and the X then
                // fails at the caller's comma or end check. A cut-off "tru" at the end compares
                // unequal.
                foreach (string literal in new[] { "true", "false", "null" })
                    if (string.CompareOrdinal(text, position, literal, 0, literal.Length) == 0)
                    {
                        position += literal.Length;
                        return new SmxJsonNode { Kind = literal == "null" ? SmxJsonKind.Null : SmxJsonKind.Boolean, Raw = literal };
                    }
                Fail("Ungültiger JSON-Wert");
                return null;
            }

            private SmxJsonNode Object(int depth)
            {
                SmxJsonNode node = new SmxJsonNode { Kind = SmxJsonKind.Object };
                position++;
                SkipWhitespace();
                // The empty object is handled before the loop, so inside the loop a comma must be
                // followed by a name and "{\"a\":1,}" fails.
                if (position < text.Length && text[position] == '}') { position++; return node; }
                while (true)
                {
                    SkipWhitespace();
                    if (position >= text.Length || text[position] != '"') Fail("Eigenschaftsname erwartet");
                    int start = position;
                    string name = String();
                    string nameRaw = text.Substring(start, position - start);
                    if (node.Get(name) != null) Fail("Doppelter Eigenschaftsname \"" + name + "\"");
                    SkipWhitespace();
                    if (position >= text.Length || text[position] != ':') Fail("Doppelpunkt erwartet");
                    position++;
                    // Children get the same depth; Value raises it only when a child is itself a
                    // container.
                    node.Properties.Add(new SmxJsonProperty { Name = name, NameRaw = nameRaw, Value = Value(depth) });
                    SkipWhitespace();
                    if (position < text.Length && text[position] == ',') { position++; continue; }
                    if (position < text.Length && text[position] == '}') { position++; return node; }
                    Fail("Komma oder } erwartet");
                }
            }

            private SmxJsonNode Array(int depth)
            {
                SmxJsonNode node = new SmxJsonNode { Kind = SmxJsonKind.Array };
                position++;
                SkipWhitespace();
                // As in Object, "[1,]" fails because Value does not accept ']' as a value.
                if (position < text.Length && text[position] == ']') { position++; return node; }
                while (true)
                {
                    node.ArrayItems.Add(Value(depth));
                    SkipWhitespace();
                    if (position < text.Length && text[position] == ',') { position++; continue; }
                    if (position < text.Length && text[position] == ']') { position++; return node; }
                    Fail("Komma oder ] erwartet");
                }
            }

            /// <summary>
            /// Reads a quoted string starting at the opening quote and returns its decoded value.
            /// Unescaped control characters are refused; \u escapes may form any UTF-16 unit.
            /// </summary>
            private string String()
            {
                // The caller has checked that the current character is the opening quote.
                position++;
                StringBuilder builder = new StringBuilder();
                while (true)
                {
                    if (position >= text.Length) Fail("Nicht abgeschlossene Zeichenkette");
                    // Position moves past the character before the checks, so error positions
                    // point just after it.
                    char c = text[position++];
                    if (c == '"') return builder.ToString();
                    // Refuses U+0000 to U+001F when they are not escaped.
                    if (c < ' ') Fail("Steuerzeichen in Zeichenkette");
                    if (c != '\\') { builder.Append(c); continue; }
                    if (position >= text.Length) Fail("Nicht abgeschlossene Zeichenkette");
                    char e = text[position++];
                    switch (e)
                    {
                        case '"': builder.Append('"'); break;
                        case '\\': builder.Append('\\'); break;
                        case '/': builder.Append('/'); break;
                        case 'b': builder.Append('\b'); break;
                        case 'f': builder.Append('\f'); break;
                        case 'n': builder.Append('\n'); break;
                        case 'r': builder.Append('\r'); break;
                        case 't': builder.Append('\t'); break;
                        case 'u':
                            int code = 0;
                            if (position + 4 > text.Length || !int.TryParse(text.Substring(position, 4), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out code)) Fail("Ungültige Unicode-Escape-Sequenz");
                            builder.Append((char)code);
                            position += 4;
                            break;
                        default: Fail("Ungültige Escape-Sequenz"); break;
                    }
                }
            }

            private SmxJsonNode Number()
            {
                int start = position;
                if (text[position] == '-') position++;
                // A leading zero stands alone: in "012" only "0" is read, and the "12" left over
                // then fails in the caller.
                if (position < text.Length && text[position] == '0') position++;
                else if (!Digits()) Fail("Ungültige Zahl");
                // A point must be followed by a digit, so "1." fails; ".5" never gets here because
                // Value does not send '.' to Number.
                if (position < text.Length && text[position] == '.') { position++; if (!Digits()) Fail("Ungültige Zahl"); }
                if (position < text.Length && (text[position] == 'e' || text[position] == 'E'))
                {
                    position++;
                    if (position < text.Length && (text[position] == '+' || text[position] == '-')) position++;
                    if (!Digits()) Fail("Ungültige Zahl");
                }
                // The number is only checked, not converted; AsDecimal parses Raw later, so a
                // value too large for decimal still parses here.
                return new SmxJsonNode { Kind = SmxJsonKind.Number, Raw = text.Substring(start, position - start) };
            }

            private bool Digits()
            {
                int start = position;
                while (position < text.Length && text[position] >= '0' && text[position] <= '9') position++;
                // Reports whether at least one digit was read.
                return position > start;
            }
        }
    }
}
