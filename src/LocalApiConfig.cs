using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;

/// <summary>
/// Where the local API listens and who may call it. Without a config file it is the loopback
/// default: 127.0.0.1, no bearer token. A file (TELRONEX_LOCAL_API_CONFIG_PATH, else
/// local-api-config.json in the service's outputs folder) may set bindAddress, port, requireAuth,
/// requireTrustedHttpsProxy, maxRequestBytes, requestsPerMinute and clients, each client with
/// clientId, tokenSha256 (hex SHA-256 of its bearer token), role and companyIds.
/// </summary>
internal sealed class LocalApiConfig
{
    public const int DefaultPort = 8765;
    public string BindAddress = "127.0.0.1";
    public int Port = DefaultPort;
    public bool RequireAuth;
    public bool RequireTrustedHttpsProxy;
    public int MaxRequestBytes = 1048576;
    public int RequestsPerMinute = 120;
    public List<LocalApiClientGrant> Clients = new List<LocalApiClientGrant>();

    public static string ServiceFolder
    {
        get { return Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "outputs", "telronex-service")); }
    }

    public static string DefaultPath
    {
        get
        {
            string overridePath = Environment.GetEnvironmentVariable("TELRONEX_LOCAL_API_CONFIG_PATH");
            return String.IsNullOrWhiteSpace(overridePath) ? Path.Combine(ServiceFolder, "local-api-config.json") : Path.GetFullPath(overridePath);
        }
    }

    public static string AuditPath
    {
        get { return Path.Combine(ServiceFolder, "local-api-audit.jsonl"); }
    }

    /// <summary>
    /// What the service wrote to service-status.json at its start, as the console's doctor and
    /// support-bundle and the setup window's full check show it.
    /// </summary>
    public static IDictionary<string, object> ReadServiceStatus()
    {
        string path = Path.Combine(ServiceFolder, "service-status.json");
        if (!File.Exists(path))
        {
            return new Dictionary<string, object> { { "exists", false } };
        }
        // Only the listed keys are copied into the report. Any other field in the status file is
        // dropped.
        IDictionary<string, object> json = SimpleJsonParser.ParseObjectValues(File.ReadAllText(path));
        Dictionary<string, object> values = new Dictionary<string, object>();
        values["exists"] = true;
        CopyIfPresent(json, values, "ok");
        CopyIfPresent(json, values, "timestampUtc");
        CopyIfPresent(json, values, "serviceHost");
        CopyIfPresent(json, values, "phase");
        CopyIfPresent(json, values, "errorType");
        CopyIfPresent(json, values, "message");
        CopyIfPresent(json, values, "companyId");
        CopyIfPresent(json, values, "database");
        CopyIfPresent(json, values, "configuredCompanyCount");
        return values;
    }

    private static void CopyIfPresent(IDictionary<string, object> source, IDictionary<string, object> target, string key)
    {
        object value;
        if (source.TryGetValue(key, out value))
        {
            target[key] = value;
        }
    }

    public static LocalApiConfig Loopback()
    {
        return new LocalApiConfig();
    }

    /// <summary>
    /// A missing file gives the loopback default; a malformed one throws, so the service does not
    /// start on settings it cannot read.
    /// </summary>
    public static LocalApiConfig Load(string path)
    {
        LocalApiConfig config = Loopback();
        if (!File.Exists(path)) return config;
        Dictionary<string, object> values = SimpleJsonParser.ParseObjectValues(File.ReadAllText(path, Encoding.UTF8));
        config.BindAddress = Text(values, "bindAddress", config.BindAddress);
        config.Port = Number(values, "port", config.Port);
        config.RequireAuth = Flag(values, "requireAuth", config.RequireAuth);
        config.RequireTrustedHttpsProxy = Flag(values, "requireTrustedHttpsProxy", config.RequireTrustedHttpsProxy);
        config.MaxRequestBytes = Number(values, "maxRequestBytes", config.MaxRequestBytes);
        config.RequestsPerMinute = Number(values, "requestsPerMinute", config.RequestsPerMinute);
        object clients;
        if (values.TryGetValue("clients", out clients) && clients is List<object>)
        {
            foreach (IDictionary<string, object> client in ((List<object>)clients).OfType<IDictionary<string, object>>())
            {
                object companies;
                client.TryGetValue("companyIds", out companies);
                config.Clients.Add(new LocalApiClientGrant
                {
                    ClientId = Text(client, "clientId", ""),
                    TokenSha256 = Text(client, "tokenSha256", "").ToLowerInvariant(),
                    Role = Text(client, "role", "reader").ToLowerInvariant(),
                    AllowedCompanyIds = companies is List<object>
                        ? ((List<object>)companies).Select(id => Convert.ToString(id, CultureInfo.InvariantCulture)).ToList()
                        : Text(client, "companyIds", "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(id => id.Trim()).ToList()
                });
            }
        }
        return config;
    }

    /// <summary>
    /// Outside loopback the API needs bearer clients and a trusted HTTPS proxy in front of it, and
    /// auth needs at least one client with a token.
    /// </summary>
    public LocalApiValidationResult ValidateForStart()
    {
        IPAddress address;
        if (!IPAddress.TryParse(BindAddress ?? "", out address))
            return LocalApiValidationResult.Refused("bindAddress must be an IP address.");
        if (Port < 1 || Port > 65535)
            return LocalApiValidationResult.Refused("port must be from 1 through 65535.");
        if (MaxRequestBytes < 1 || RequestsPerMinute < 1)
            return LocalApiValidationResult.Refused("maxRequestBytes and requestsPerMinute must be positive.");
        if (!IPAddress.IsLoopback(address) && (!RequireAuth || !RequireTrustedHttpsProxy))
            return LocalApiValidationResult.Refused("a non-loopback bindAddress requires requireAuth and requireTrustedHttpsProxy.");
        if (RequireAuth && !Clients.Any(client => client.ClientId.Length > 0 && client.TokenSha256.Length == 64))
            return LocalApiValidationResult.Refused("requireAuth needs at least one client with a clientId and a 64-digit tokenSha256.");
        return new LocalApiValidationResult { Ok = true, Reason = "" };
    }

    public LocalApiClientGrant FindClient(string clientId)
    {
        return Clients.FirstOrDefault(client => String.Equals(client.ClientId, clientId, StringComparison.Ordinal));
    }

    /// <summary>
    /// The token is compared by its SHA-256, in time that does not depend on where it differs.
    /// </summary>
    public LocalApiClientGrant FindClientByToken(string token)
    {
        string hash;
        using (SHA256 sha = SHA256.Create())
            hash = String.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(token)).Select(b => b.ToString("x2", CultureInfo.InvariantCulture)));
        LocalApiClientGrant found = null;
        foreach (LocalApiClientGrant client in Clients)
        {
            int difference = client.TokenSha256.Length ^ hash.Length;
            for (int i = 0; i < Math.Min(hash.Length, client.TokenSha256.Length); i++) difference |= hash[i] ^ client.TokenSha256[i];
            if (difference == 0) found = client;
        }
        return found;
    }

    private static string Text(IDictionary<string, object> values, string key, string fallback)
    {
        object value;
        return values.TryGetValue(key, out value) && value != null ? Convert.ToString(value, CultureInfo.InvariantCulture).Trim() : fallback;
    }

    private static int Number(IDictionary<string, object> values, string key, int fallback)
    {
        return int.Parse(Text(values, key, fallback.ToString(CultureInfo.InvariantCulture)), NumberStyles.Integer, CultureInfo.InvariantCulture);
    }

    private static bool Flag(IDictionary<string, object> values, string key, bool fallback)
    {
        return String.Equals(Text(values, key, fallback ? "true" : "false"), "true", StringComparison.OrdinalIgnoreCase);
    }
}

internal sealed class LocalApiValidationResult
{
    public bool Ok;
    public string Reason;

    public static LocalApiValidationResult Refused(string reason)
    {
        return new LocalApiValidationResult { Ok = false, Reason = reason };
    }
}

internal sealed class LocalApiClientGrant
{
    public string ClientId;
    public string TokenSha256;
    /// <summary>
    /// "operator" may run every command its company policy allows; any other role only reads.
    /// </summary>
    public string Role;
    public List<string> AllowedCompanyIds = new List<string>();
}

internal sealed class LocalApiRequestContext
{
    public string Method;
    public string Path;
    public Dictionary<string, string> Headers;
    public string RemoteIp;
    public string ForwardedForIp;
    public int BodyBytes;
    public string CompanyId;
    public string CommandType;
    public string CommandId;
}

internal sealed class LocalApiAuthorizationDecision
{
    public bool Allowed;
    public int StatusCode;
    public string Reason;
    public string ClientId;
    public string Role;
}

/// <summary>
/// Decides each request before any handler runs: size, bearer client, trusted proxy, company
/// scope, role, rate limit and replay, in that order; the first refusal wins.
/// </summary>
internal sealed class LocalApiAuthorizer
{
    private readonly LocalApiConfig config;
    private readonly LocalApiRateLimiter rateLimiter;
    private readonly LocalApiReplayGuard replayGuard;

    public LocalApiAuthorizer(LocalApiConfig config, LocalApiRateLimiter rateLimiter, LocalApiReplayGuard replayGuard)
    {
        this.config = config;
        this.rateLimiter = rateLimiter;
        this.replayGuard = replayGuard;
    }

    public LocalApiAuthorizationDecision Authorize(LocalApiRequestContext context)
    {
        var decision = new LocalApiAuthorizationDecision { ClientId = "local", Role = "operator" };
        // A forwarded address counts, for the rate limit and the audit, only behind the trusted proxy
        // checked below; anyone else could vary the header to escape the limit.
        if (!config.RequireTrustedHttpsProxy) context.ForwardedForIp = "";
        if (context.BodyBytes > config.MaxRequestBytes) return Refuse(decision, 413, "request_too_large");
        if (config.RequireAuth)
        {
            string header;
            if (context.Headers == null || !context.Headers.TryGetValue("Authorization", out header)
                || !header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) || header.Substring(7).Trim().Length == 0)
                return Refuse(decision, 401, "bearer_token_required");
            LocalApiClientGrant client = config.FindClientByToken(header.Substring(7).Trim());
            if (client == null) return Refuse(decision, 401, "invalid_bearer_token");
            decision.ClientId = client.ClientId;
            decision.Role = client.Role;
            // A request naming a company must name one of the client's. One naming none runs for the
            // default company and is checked as it, except where the route reads no company's data
            // or filters by client: /companies, /capabilities and /openapi.json.
            if (String.IsNullOrWhiteSpace(context.CompanyId) && context.Path != "/companies" && context.Path != "/capabilities" && context.Path != "/openapi.json")
                context.CompanyId = ConnectorConfig.DefaultCompanyId(ConnectorConfig.DefaultPath);
            if (!String.IsNullOrWhiteSpace(context.CompanyId)
                && !client.AllowedCompanyIds.Any(id => String.Equals(id, context.CompanyId, StringComparison.OrdinalIgnoreCase)))
                return Refuse(decision, 403, "company_not_allowed");
        }
        if (config.RequireTrustedHttpsProxy)
        {
            string proto;
            IPAddress remote;
            if (!IPAddress.TryParse(context.RemoteIp ?? "", out remote) || !IPAddress.IsLoopback(remote)
                || context.Headers == null || !context.Headers.TryGetValue("X-Forwarded-Proto", out proto)
                || !String.Equals(proto, "https", StringComparison.OrdinalIgnoreCase))
                return Refuse(decision, 403, "trusted_https_proxy_required");
        }
        // Any other role runs reads and the read-only preset's commands, all but the refresh, which
        // rewrites the company's ontology store.
        if (decision.Role != "operator" && !String.IsNullOrWhiteSpace(context.CommandType)
            && OntologyActionEngine.Classify(context.CommandType) != "read_only"
            && (context.CommandType == "refresh-company-ontology" || !CommandPolicy.CommandsForPublicPreset("read-only").Split(',').Contains(context.CommandType)))
            return Refuse(decision, 403, "operator_role_required");
        string rateKey = decision.ClientId + "|" + (context.ForwardedForIp.Length == 0 ? context.RemoteIp : context.ForwardedForIp);
        if (!rateLimiter.TryAcquire(rateKey, config.RequestsPerMinute, DateTime.UtcNow)) return Refuse(decision, 429, "rate_limited");
        if (context.Method == "POST" && context.Path == "/execute" && !String.IsNullOrWhiteSpace(context.CommandId)
            && !replayGuard.TryReserve(decision.ClientId, context.CommandId, DateTime.UtcNow))
            return Refuse(decision, 409, "replayed_command_id");
        decision.Allowed = true;
        decision.StatusCode = 200;
        decision.Reason = "allowed";
        return decision;
    }

    private static LocalApiAuthorizationDecision Refuse(LocalApiAuthorizationDecision decision, int statusCode, string reason)
    {
        decision.Allowed = false;
        decision.StatusCode = statusCode;
        decision.Reason = reason;
        return decision;
    }
}
