using System;
using System.Collections;
using System.Globalization;
using System.Text;

/// <summary>
/// Writes values as compact JSON on one line. Dictionaries keep their own key order, so a
/// SortedDictionary always gives the same text for the same content; the ontology code hashes
/// that text. Strings are escaped as ConnectorConfig escapes its own JSON.
/// </summary>
internal static class JsonWriter
{
    public static string Write(object value)
    {
        var builder = new StringBuilder();
        WriteValue(builder, value);
        return builder.ToString();
    }

    private static void WriteValue(StringBuilder builder, object value)
    {
        if (value == null || value == DBNull.Value)
        {
            builder.Append("null");
        }
        else if (value is string || value is char || value is Enum || value is Guid)
        {
            ConnectorConfig.WriteString(builder, Convert.ToString(value, CultureInfo.InvariantCulture), false);
        }
        else if (value is bool)
        {
            builder.Append((bool)value ? "true" : "false");
        }
        else if (value is DateTime)
        {
            ConnectorConfig.WriteString(builder, ((DateTime)value).ToString("o", CultureInfo.InvariantCulture), false);
        }
        else if (value is double || value is float)
        {
            // JSON has no NaN or Infinity, so those are written as null.
            double number = Convert.ToDouble(value, CultureInfo.InvariantCulture);
            builder.Append(double.IsNaN(number) || double.IsInfinity(number) ? "null" : number.ToString("R", CultureInfo.InvariantCulture));
        }
        else if (value is decimal || value.GetType().IsPrimitive)
        {
            builder.Append(Convert.ToString(value, CultureInfo.InvariantCulture));
        }
        else if (value is IDictionary)
        {
            builder.Append('{');
            bool first = true;
            foreach (DictionaryEntry entry in (IDictionary)value)
            {
                if (!first)
                    builder.Append(',');
                first = false;
                ConnectorConfig.WriteString(builder, Convert.ToString(entry.Key, CultureInfo.InvariantCulture), false);
                builder.Append(':');
                WriteValue(builder, entry.Value);
            }
            builder.Append('}');
        }
        else if (value is IEnumerable)
        {
            builder.Append('[');
            bool first = true;
            foreach (object item in (IEnumerable)value)
            {
                if (!first)
                    builder.Append(',');
                first = false;
                WriteValue(builder, item);
            }
            builder.Append(']');
        }
        else
        {
            ConnectorConfig.WriteString(builder, Convert.ToString(value, CultureInfo.InvariantCulture), false);
        }
    }
}
