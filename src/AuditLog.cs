/*
 * Appends one line per command outcome, built by JsonWriter from a UTC round-trip timestamp and
 * the given fields, to an audit file two directories above the application base directory. The
 * folder is created first so that a missing directory does not stop the append.
 */
using System;
using System.Collections.Generic;
using System.IO;

internal static class AuditLog
{
    public static string DefaultPath
    {
        get { return Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "outputs", "telronex-connector", "audit.jsonl")); }
    }

    public static void Write(string companyId, string database, string commandId, string type, bool ok)
    {
        string folder = Path.GetDirectoryName(DefaultPath);
        if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
        string line = JsonWriter.Write(new Dictionary<string, object>{
            {"timestampUtc", DateTime.UtcNow.ToString("o")},{"companyId", companyId},{"database", database},
            {"commandId", commandId},{"type", type},{"ok", ok}
        });
        // AppendAllText opens and closes the file on each call, and the trailing newline keeps
        // exactly one record per line.
        File.AppendAllText(DefaultPath, line + Environment.NewLine);
    }
}
