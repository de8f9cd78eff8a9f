/*
 * Keeps the result of each command per company and command id as a JSON file, so a repeated
 * command can be answered from the stored result. Save writes the result through JsonWriter.
 * TryLoad reads it back through SimpleJsonParser and marks it as a replay. Files sit in one
 * subfolder per company under a root two levels above the executable's folder.
 */
using System;
using System.Collections.Generic;
using System.IO;

internal static class IdempotencyStore
{
    /// <summary>
    /// Unlike ConnectorConfig.DefaultPath, no environment override or installed-package location is
    /// consulted here.
    /// </summary>
    public static string DefaultRoot
    {
        get
        {
            return Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "outputs", "telronex-connector", "idempotency"));
        }
    }

    public static bool TryLoad(string companyId, string commandId, out IDictionary<string, object> result)
    {
        var path = ResultPath(companyId, commandId);
        if (!File.Exists(path))
        {
            result = null;
            return false;
        }

        result = SimpleJsonParser.ParseObjectValues(File.ReadAllText(path));
        // The flag is added only to the returned dictionary; the stored file is not changed.
        result["idempotentReplay"] = true;
        return true;
    }

    public static void Save(string companyId, string commandId, IDictionary<string, object> result)
    {
        var path = ResultPath(companyId, commandId);
        var directory = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(directory))
            Directory.CreateDirectory(directory);
        // Overwrites any earlier result stored under the same key.
        File.WriteAllText(path, JsonWriter.Write(result));
    }

    private static string ResultPath(string companyId, string commandId)
    {
        // For example, company "Shop" and command "Cmd/42" map to
        // "<root>\shop\cmd_42.result.json".
        return Path.Combine(DefaultRoot, SafeSegment(companyId), SafeSegment(commandId) + ".result.json");
    }

    /// <summary>
    /// Trims and lowercases the value, then replaces every character other than a to z, 0 to 9,
    /// dash, underscore and dot with an underscore. Ids that differ only in case or in replaced
    /// characters, such as "a/b" and "a:b", therefore share one file. A blank value throws.
    /// </summary>
    private static string SafeSegment(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            throw new ArgumentException("Idempotency key segment is required.");
        var chars = value.Trim().ToLowerInvariant().ToCharArray();
        for (var i = 0; i < chars.Length; i++)
        {
            var c = chars[i];
            if (!((c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '-' || c == '_' || c == '.'))
                chars[i] = '_';
        }
        return new string(chars);
    }
}
