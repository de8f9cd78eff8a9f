/*
 * Guards the local API with a per-key request counter, a per-client reservation of command ids
 * that rejects repeats, and a JSON-lines audit writer. Each class locks its own state, so one
 * instance can serve concurrent requests.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text;

/// <summary>
/// Windows are fixed per key: a window starts at the first call for that key and resets only when a
/// call arrives one minute or more after that start.
/// </summary>
internal sealed class LocalApiRateLimiter
{
    private readonly object sync = new object();
    private readonly Dictionary<string, Bucket> buckets =
        new Dictionary<string, Bucket>(StringComparer.Ordinal);
    public bool TryAcquire(string key, int limit, DateTime nowUtc)
    {
        lock (sync)
        {
            Bucket bucket;
            if (!buckets.TryGetValue(key, out bucket)
                || nowUtc - bucket.StartUtc >= TimeSpan.FromMinutes(1)) {
                bucket = new Bucket { StartUtc = nowUtc };
            }
            // A rejected call uses no slot. With limit 3, calls at 0s, 10s and 20s pass, one at
            // 30s fails, and one at 60s opens a new window and passes.
            if (bucket.Count >= limit) { buckets[key] = bucket; return false; }
            bucket.Count++;
            buckets[key] = bucket;
            return true;
        }
    }
    private sealed class Bucket
    {
        public DateTime StartUtc;
        public int Count;
    }
}
internal sealed class LocalApiReplayGuard
{
    private readonly object sync = new object();
    private readonly Dictionary<string, DateTime> seen =
        new Dictionary<string, DateTime>(StringComparer.Ordinal);
    public bool TryReserve(string clientId, string commandId, DateTime nowUtc)
    {
        lock (sync)
        {
            // Entries older than 24 hours are pruned only once more than 10000 are held, so a
            // repeat within 24 hours is always rejected.
            if (seen.Count > 10000) {
                foreach (var expired in seen.Where(item =>
                    nowUtc - item.Value > TimeSpan.FromHours(24)).Select(item => item.Key).ToArray())
                { seen.Remove(expired); }
            }
            var key = clientId + "|" + commandId;
            if (seen.ContainsKey(key)) return false;
            seen[key] = nowUtc;
            return true;
        }
    }
}
internal static class LocalApiAuditLog
{
    private static readonly object Sync = new object();
    public static void Append(string path, LocalApiRequestContext request,
        LocalApiAuthorizationDecision decision)
    {
        var fullPath = System.IO.Path.GetFullPath(path);
        var directory = System.IO.Path.GetDirectoryName(fullPath);
        if (!string.IsNullOrEmpty(directory))
        { System.IO.Directory.CreateDirectory(directory); }
        // Null text fields become empty strings; the forwarded-for address is logged instead of
        // the remote address when it is non-empty.
        var values = new Dictionary<string, object>
        {
            {"observedAtUtc",DateTime.UtcNow.ToString("o",CultureInfo.InvariantCulture)},
            {"clientId",decision.ClientId??""},{"role",decision.Role??""},
            {"remoteIp",request.ForwardedForIp.Length==0?request.RemoteIp:request.ForwardedForIp},
            {"method",request.Method??""},{"path",request.Path??""},
            {"companyId",request.CompanyId??""},{"commandType",request.CommandType??""},
            {"commandId",request.CommandId??""},{"allowed",decision.Allowed},
            {"statusCode",decision.StatusCode},{"reason",decision.Reason??""}
        };
        lock (Sync)
        {
            // No byte-order mark is written, so the file holds one plain JSON object per line.
            System.IO.File.AppendAllText(fullPath,JsonWriter.Write(values)+
                Environment.NewLine,new UTF8Encoding(false));
        }
    }
}
