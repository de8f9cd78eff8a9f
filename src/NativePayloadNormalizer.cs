using System;
using System.Collections.Generic;

/// <summary>
/// Brings a command written in the TelroNex native shape (PascalCase field names, a "Master"
/// section and a "Details" list, as in the field catalog) to the shape the connector reads, and
/// picks out the native master fields that NativeFieldEngine writes straight to SDK properties.
/// </summary>
internal static class NativePayloadNormalizer
{
    /// <summary>
    /// Returns a case-insensitive copy, so "DocNo" answers a lookup of "docNo". Fields of a
    /// "Master" section fill in top-level keys that are not set, and a "Details" list stands in
    /// for "lines" when no "lines" key is given. The caller's dictionary is left unchanged.
    /// </summary>
    public static Dictionary<string, object> Normalize(Dictionary<string, object> command)
    {
        var normalized = new Dictionary<string, object>(command, StringComparer.OrdinalIgnoreCase);
        object value;
        var master = normalized.TryGetValue("Master", out value) ? value as IDictionary<string, object> : null;
        if (master != null)
        {
            foreach (var item in master)
            {
                if (!normalized.ContainsKey(item.Key))
                    normalized[item.Key] = item.Value;
            }
        }
        if (!normalized.ContainsKey("lines") && normalized.TryGetValue("Details", out value) && value is List<object>)
            normalized["lines"] = value;
        return normalized;
    }

    /// <summary>
    /// The master counterpart of the detail-field gathering: "fields", then "nativeFields", then
    /// nativeFields "Master", in one case-insensitive map where the first source to name a field
    /// wins. Plain command keys are not native fields, so they are not included.
    /// </summary>
    public static IDictionary<string, object> NativeMasterFields(IDictionary<string, object> command)
    {
        var fields = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        object value;
        var plain = command != null && command.TryGetValue("fields", out value) ? value as IDictionary<string, object> : null;
        var native = command != null && command.TryGetValue("nativeFields", out value) ? value as IDictionary<string, object> : null;
        var nativeMaster = native != null && native.TryGetValue("Master", out value) ? value as IDictionary<string, object> : null;
        foreach (var source in new[] { plain, native, nativeMaster })
        {
            if (source == null)
                continue;
            foreach (var item in source)
            {
                // Section keys are structure, not fields.
                if (item.Value is IDictionary<string, object> || item.Value is List<object> || fields.ContainsKey(item.Key))
                    continue;
                fields[item.Key] = item.Value;
            }
        }
        return fields;
    }
}
