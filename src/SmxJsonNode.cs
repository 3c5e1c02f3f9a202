using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace SchiesssportManagerW
{
    /// <summary>
    /// One JSON value. Raw holds a scalar token exactly as written (strings with their quotes and
    /// escapes), Text the decoded string value. Objects keep their property order.
    /// </summary>
    internal sealed class SmxJsonNode
    {
        internal SmxJsonKind Kind;
        internal string Raw;
        internal string Text;
        internal List<SmxJsonProperty> Properties = new List<SmxJsonProperty>();
        internal List<SmxJsonNode> ArrayItems = new List<SmxJsonNode>();

        /// <summary>
        /// First property with exactly this name, or null for a missing name or a non-object.
        /// </summary>
        internal SmxJsonNode Get(string name)
        {
            if (Kind != SmxJsonKind.Object) return null;
            SmxJsonProperty property = Properties.FirstOrDefault(x => x.Name == name);
            return property == null ? null : property.Value;
        }

        /// <summary>
        /// Strings give their text, numbers and booleans their token; null, objects and arrays give "".
        /// </summary>
        internal string AsString()
        {
            if (Kind == SmxJsonKind.String) return Text ?? "";
            if (Kind == SmxJsonKind.Number || Kind == SmxJsonKind.Boolean) return Raw ?? "";
            return "";
        }

        /// <summary>
        /// Numbers and numeric strings; a fraction is cut off. Anything else, or a value outside
        /// the int range, gives 0.
        /// </summary>
        internal int AsInt()
        {
            decimal value = AsDecimal();
            return value >= int.MinValue && value <= int.MaxValue ? (int)decimal.Truncate(value) : 0;
        }

        /// <summary>
        /// Numbers and numeric strings in invariant notation; anything else gives 0.
        /// </summary>
        internal decimal AsDecimal()
        {
            if (Kind != SmxJsonKind.Number && Kind != SmxJsonKind.String) return 0m;
            decimal value;
            return decimal.TryParse(AsString().Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out value) ? value : 0m;
        }

        /// <summary>
        /// JSON true/false, the strings "true"/"false" in any case, or a number (non-zero is true);
        /// everything else gives the fallback.
        /// </summary>
        internal bool AsBool(bool fallback)
        {
            if (Kind == SmxJsonKind.Boolean) return Raw == "true";
            if (Kind == SmxJsonKind.Number) return AsDecimal() != 0m;
            bool value;
            if (Kind == SmxJsonKind.String && bool.TryParse((Text ?? "").Trim(), out value)) return value;
            return fallback;
        }

        /// <summary>
        /// Writes the value without any whitespace, names and scalar tokens as written, in the
        /// stored order. This is the text the package checksum is computed over; with
        /// omitTopLevelChecksum the "Checksum" property of this object is left out.
        /// </summary>
        internal string ToCompactJson(bool omitTopLevelChecksum)
        {
            StringBuilder builder = new StringBuilder();
            Write(builder, omitTopLevelChecksum);
            return builder.ToString();
        }

        private void Write(StringBuilder builder, bool omitChecksum)
        {
            if (Kind == SmxJsonKind.Object)
            {
                builder.Append('{');
                bool first = true;
                foreach (SmxJsonProperty property in Properties)
                {
                    if (omitChecksum && property.Name == "Checksum") continue;
                    if (!first) builder.Append(',');
                    first = false;
                    builder.Append(property.NameRaw ?? W1101Exchange.Quote(property.Name)).Append(':');
                    if (property.Value == null) builder.Append("null"); else property.Value.Write(builder, false);
                }
                builder.Append('}');
            }
            else if (Kind == SmxJsonKind.Array)
            {
                builder.Append('[');
                for (int i = 0; i < ArrayItems.Count; i++)
                {
                    if (i > 0) builder.Append(',');
                    if (ArrayItems[i] == null) builder.Append("null"); else ArrayItems[i].Write(builder, false);
                }
                builder.Append(']');
            }
            else if (Raw != null) builder.Append(Raw);
            else if (Kind == SmxJsonKind.String) builder.Append(W1101Exchange.Quote(Text));
            else builder.Append("null");
        }
    }
}
