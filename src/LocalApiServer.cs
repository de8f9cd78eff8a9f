/*
 * Runs a small HTTP/1.1 JSON API over a raw TCP listener. Start checks the configuration, binds
 * the socket and starts a background accept loop, which hands each connection to a thread-pool
 * worker. Each connection carries one request: ReadRequest turns the raw bytes into a request
 * object, and HandleRequest parses the command, builds a security context, asks the authorizer and
 * appends an audit entry. HandleRequest then routes allowed requests to HandleRequestCore, maps
 * exceptions to status codes and meters the outcome through RecordUsage. WriteResponse sends the
 * JSON reply with Connection: close. Dispose sets the shared volatile stopping flag and stops the
 * listener, which ends the accept loop.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;

/// <summary>
/// Owns one listener, one accept thread and one authorizer, shared by every connection the server
/// handles. Each server builds its own rate limiter and replay guard instances when it constructs
/// its authorizer, so two servers in one process hold separate instances.
/// </summary>
internal sealed class LocalApiServer : IDisposable
{
/// <summary>
/// Read by Start, Status, the discovery routes, FilterCompanies and PrivateBaseUrl. The port-only
/// constructor changes this object before anything else can read it.
/// </summary>
private readonly LocalApiConfig config;
/// <summary>
/// Decides every request in HandleRequest. It is built over the same config instance the server
/// reads, so both see the same settings.
/// </summary>
private readonly LocalApiAuthorizer authorizer;
/// <summary>
/// Both constructors take this from the static LocalApiConfig.AuditPath, not from the config passed
/// in. Every request that gets through parsing, whether allowed or denied, appends an entry here.
/// </summary>
private readonly string auditPath;
/// <summary>
/// Null until Start runs, and set back to null by Dispose. AcceptLoop reads it on every iteration.
/// </summary>
private TcpListener listener;
/// <summary>
/// Kept only as a reference to the accept thread. Nothing in this class joins or aborts it.
/// </summary>
private Thread thread;
/// <summary>
/// volatile because Dispose writes this flag while the accept thread reads it.
/// </summary>
private volatile bool stopping;

/// <summary>
/// The port is not checked here. Any refusal of it comes from ValidateForStart when Start runs.
/// </summary>
public LocalApiServer(int port)
{
    // This constructor starts from the loopback configuration and replaces only the port.
    this.config = LocalApiConfig.Loopback();
    this.config.Port = port;
    this.authorizer = new LocalApiAuthorizer(this.config, new LocalApiRateLimiter(), new LocalApiReplayGuard());
    this.auditPath = LocalApiConfig.AuditPath;
}

/// <summary>
/// The caller's config object is kept by reference, not copied, so the server and the caller share
/// it. A null config fails at once rather than later in Start.
/// </summary>
public LocalApiServer(LocalApiConfig config)
{
    if (config == null) throw new ArgumentNullException("config");
    this.config = config;
    this.authorizer = new LocalApiAuthorizer(config, new LocalApiRateLimiter(), new LocalApiReplayGuard());
    this.auditPath = LocalApiConfig.AuditPath;
}

/// <summary>
/// On a validation failure no socket is bound and no thread starts. If TcpListener.Start throws,
/// for example because the port is in use, the exception reaches the caller before the accept
/// thread is created.
/// </summary>
public void Start()
{
    // The configuration is checked before any socket is opened, so a refused configuration never
    // listens.
    LocalApiValidationResult validation = this.config.ValidateForStart();
    if (!validation.Ok)
        throw new InvalidOperationException("Local API configuration refused: " + validation.Reason);
    // BindAddress must be an IP literal. IPAddress.Parse throws FormatException for a host name
    // such as "localhost".
    this.listener = new TcpListener(IPAddress.Parse(this.config.BindAddress), this.config.Port);
    this.listener.Start();
    this.thread = new Thread(AcceptLoop);
    // A background thread does not keep the service process alive on exit.
    this.thread.IsBackground = true;
    this.thread.Start();
}

public IDictionary<string, object> Status()
{
    return new Dictionary<string, object>
    {
        {"ok", true},
        {"host", this.config.BindAddress},
        {"port", this.config.Port},
        {"authRequired", this.config.RequireAuth},
        {"privateLan", !IPAddress.IsLoopback(IPAddress.Parse(this.config.BindAddress))},
        {"baseUrl", (this.config.RequireTrustedHttpsProxy ? "https://" : "http://") + this.config.BindAddress + ":" + this.config.Port.ToString(CultureInfo.InvariantCulture)}
    };
}

/// <summary>
/// Runs on the thread created by Start. stopping is checked only between accepts, so a call blocked
/// in AcceptTcpClient is ended by Dispose stopping the listener, not by the flag alone.
/// </summary>
private void AcceptLoop()
{
    while (!this.stopping)
    {
        try
        {
            // Blocks until a client connects. If Dispose has already nulled the listener, the
            // dereference throws NullReferenceException, and the catch below treats it as
            // shutdown.
            TcpClient client = this.listener.AcceptTcpClient();
            // Each connection is handled on a thread-pool worker, so the accept loop never waits
            // on a slow client.
            ThreadPool.QueueUserWorkItem(delegate { HandleClient(client); });
        }
        catch
        {
            // This path is reached on shutdown, including when the listener was already nulled by
            // Dispose. Any other accept failure waits 250 ms so repeated errors do not spin the
            // thread.
            if (this.stopping)
                return;
            Thread.Sleep(250);
        }
    }
}

/// <summary>
/// Handles exactly one request per connection and closes it afterwards. HandleRequest converts its
/// own failures into responses. Exceptions reaching the catches here come from ReadRequest, from
/// reading or writing the socket, or from WriteResponse. Those catches therefore build their
/// replies directly and produce no audit or usage record.
/// </summary>
private void HandleClient(TcpClient client)
{
    // The using block disposes the client and its socket on every path, including when writing the
    // error reply fails as well.
    using (client)
    {
        try
        {
            // A stalled read or write throws after 30 seconds, which frees the pool worker.
            client.ReceiveTimeout = 30000;
            client.SendTimeout = 30000;
            using (NetworkStream stream = client.GetStream())
            {
                // RemoteEndPoint may not be an IPEndPoint. In that case an empty remote IP is
                // passed on, and the authorizer's context sees "".
                IPEndPoint endpoint = client.Client.RemoteEndPoint as IPEndPoint;
                LocalHttpRequest request = ReadRequest(stream, endpoint == null ? "" : endpoint.Address.ToString());
                // HandleRequest does not throw for bad input or handler failures. It returns a
                // response carrying the matching status code instead.
                LocalHttpResponse response = HandleRequest(request);
                WriteResponse(stream, response.StatusCode, response.Body);
            }
        }
        catch (LocalApiRequestTooLargeException)
        {
            // Failures while writing the error reply are swallowed, since the connection closes
            // either way.
            try { using (NetworkStream errorStream = client.GetStream()) WriteResponse(errorStream, 413, JsonWriter.Write(new Dictionary<string, object> { {"ok", false}, {"message", "request_too_large"} })); } catch { }
        }
        catch (Exception ex)
        {
            // A failure in ReadRequest, such as an incomplete or invalid request, lands here. The
            // client receives the exception's type name and message as a 500 JSON body.
            try
            {
                // A new stream is requested from the same client for the error reply. Any failure
                // here, such as a socket that is already closed, is swallowed by the empty catch
                // below.
                using (NetworkStream errorStream = client.GetStream())
                    WriteResponse(errorStream, 500, JsonWriter.Write(new Dictionary<string, object>
                    {
                        {"ok", false},
                        {"errorType", ex.GetType().FullName},
                        {"message", ex.Message}
                    }));
            }
            catch
            {
            }
        }
    }
}

/// <summary>
/// A mutable holder filled once by ReadRequest. HandleRequest, SecurityContext, the routes and
/// RecordUsage then read it in that order. Only Command is assigned after construction.
/// </summary>
private sealed class LocalHttpRequest
{
    /// <summary>
    /// Upper-cased with the invariant culture, so "get" and "GET" both route as GET.
    /// </summary>
    public string Method;
    /// <summary>
    /// The request target up to the first "?". It is not percent-decoded, so "/health%20" does not
    /// match "/health".
    /// </summary>
    public string Path;
    /// <summary>
    /// Decoded key/value pairs from the target's query string. Keys compare case-insensitively.
    /// </summary>
    public Dictionary<string, string> Query;
    /// <summary>
    /// Header names compare case-insensitively, and a repeated name keeps its last value.
    /// </summary>
    public Dictionary<string, string> Headers;
    /// <summary>
    /// The peer's IP address as text, or "" when the endpoint was not an IP endpoint.
    /// </summary>
    public string RemoteIp;
    /// <summary>
    /// Holds the declared Content-Length, even when the body was not read.
    /// </summary>
    public int BodyBytes;
    /// <summary>
    /// The body decoded as UTF-8. It is "" when there was no body or when the declared length
    /// exceeded MaxRequestBytes.
    /// </summary>
    public string Body;
    /// <summary>
    /// Filled in by HandleRequest, never by ReadRequest.
    /// </summary>
    public Dictionary<string, object> Command;
}

/// <summary>
/// A status code plus an already serialized JSON body. WriteResponse adds the status line and
/// headers.
/// </summary>
private sealed class LocalHttpResponse
{
    public int StatusCode;
    public string Body;
}

/// <summary>
/// Carries no message. Both HandleClient and HandleRequest map it to a fixed 413 body.
/// </summary>
private sealed class LocalApiRequestTooLargeException : Exception
{
}

/// <summary>
/// Reads 1024-byte chunks until the blank line that ends the header block, then parses the request
/// line and headers as ASCII text. The body length comes only from Content-Length, so a request
/// without it is treated as having no body, and Transfer-Encoding is not interpreted.
/// </summary>
private LocalHttpRequest ReadRequest(NetworkStream stream, string remoteIp)
{
    // Collects every byte read so far. This can include the start of the body when it arrived in
    // the same chunk as the headers.
    var headerBytes = new List<byte>();
    byte[] buffer = new byte[1024];
    int headerEnd = -1;
    while (headerEnd < 0)
    {
        // A return of zero means the peer closed the connection. The loop then ends with headerEnd
        // still -1.
        int read = stream.Read(buffer, 0, buffer.Length);
        if (read <= 0) break;
        for (int i = 0; i < read; i++) headerBytes.Add(buffer[i]);
        // FindHeaderEnd rescans the whole buffer from the start after each chunk, so the
        // terminator is found even when it is split across two reads.
        headerEnd = FindHeaderEnd(headerBytes);
        // The cap counts every byte buffered so far, including body bytes from the same read. It
        // is checked even when the terminator was just found.
        if (headerBytes.Count > 65536)
            throw new InvalidDataException("HTTP request header is too large.");
    }
    // The stream ended before a blank line arrived. Parse failures raised here happen outside
    // HandleRequest, so they reach HandleClient's general catch and answer 500 with no usage
    // record.
    if (headerEnd < 0) throw new InvalidDataException("Incomplete HTTP request.");
    // Only the bytes before the terminator are decoded. The ASCII decoder replaces each byte above
    // 127 with "?".
    string header = Encoding.ASCII.GetString(headerBytes.ToArray(), 0, headerEnd);
    // Lines are split on CRLF only, so a header line ending in a bare LF stays joined to the next
    // line.
    string[] lines = header.Split(new string[] { "\r\n" }, StringSplitOptions.None);
    if (lines.Length == 0) throw new InvalidDataException("Missing request line.");
    // Split on single spaces. The HTTP version in the third field is never read.
    string[] reqLine = lines[0].Split(' ');
    // At least a method and a target are required. The method is upper-cased later so that routing
    // can compare it against "GET" and "POST".
    if (reqLine.Length < 2) throw new InvalidDataException("Invalid request line.");
    // Stays 0 when no Content-Length header is present, which gives an empty body below.
    int contentLength = 0;
    var requestHeaders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    for (int i = 1; i < lines.Length; i++)
    {
        string line = lines[i];
        int colon = line.IndexOf(':');
        if (colon <= 0) continue;
        // Header names and values are trimmed, so "Content-Length : 10" is still recognised.
        string name = line.Substring(0, colon).Trim();
        string value = line.Substring(colon + 1).Trim();
        // A repeated header name keeps its last value. Lines with no colon, or that start with
        // one, are skipped.
        requestHeaders[name] = value;
        // A repeated Content-Length also keeps the last valid value. Without the header the body
        // length is 0, and a negative or non-numeric value is rejected.
        if (string.Equals(name, "Content-Length", StringComparison.OrdinalIgnoreCase))
            if (!int.TryParse(value, out contentLength) || contentLength < 0)
                throw new InvalidDataException("Invalid Content-Length header.");
    }
    // An oversized body is never buffered. The request still goes on with an empty Body and
    // BodyBytes set to the declared length, so it reaches authorization and audit with its real
    // size but nothing to parse.
    if (contentLength > this.config.MaxRequestBytes)
    {
        // The body starts four bytes after headerEnd, past the CRLFCRLF terminator. Those bytes
        // may already be in headerBytes.
        DrainRejectedBody(stream, headerBytes, headerEnd + 4, contentLength);
        // This object is built the same way as the normal return below. The differences are that
        // Body is empty and BodyBytes keeps the declared length.
        return new LocalHttpRequest { Method = reqLine[0].ToUpperInvariant(), Path = reqLine[1].Split('?')[0], Query = QueryString(reqLine[1]), Headers = requestHeaders, RemoteIp = remoteIp, BodyBytes = contentLength, Body = "" };
    }
    // headerEnd is the index of the first CR in the blank-line terminator, so the body starts four
    // bytes later. For "GET / HTTP/1.1\r\n\r\n" the terminator begins at 14 and the body at 18.
    int bodyStart = headerEnd + 4;
    // This is at most MaxRequestBytes, because a larger declared length took the branch above.
    byte[] body = new byte[contentLength];
    // Body bytes that arrived in the same reads as the header are used first, and only the rest is
    // read from the stream. With 1024 bytes buffered, headerEnd 200 and Content-Length 500, 820
    // bytes are already held and no further read happens. Bytes beyond Content-Length are ignored.
    int already = Math.Max(0, headerBytes.Count - bodyStart);
    int take = Math.Min(already, contentLength);
    if (take > 0) headerBytes.CopyTo(bodyStart, body, 0, take);
    while (take < contentLength)
    {
        // Reads straight into the body array at the current offset, so no extra copy is made.
        int read = stream.Read(body, take, contentLength - take);
        if (read <= 0) throw new InvalidDataException("Incomplete HTTP request body.");
        take += read;
    }
    // Path and Query both come from the raw target. For "/health?companyId=A" the path is
    // "/health" and the query holds companyId "A".
    return new LocalHttpRequest
    {
        Method = reqLine[0].ToUpperInvariant(),
        Path = reqLine[1].Split('?')[0],
        Query = QueryString(reqLine[1]),
        Headers = requestHeaders,
        RemoteIp = remoteIp,
        BodyBytes = contentLength,
        Body = Encoding.UTF8.GetString(body)
    };
}

/// <summary>
/// Reads and throws away the part of a rejected body that has not arrived yet. The buffered bytes
/// from the header reads count toward the declared length. A peer that closes early simply ends the
/// drain, and the request continues without an error.
/// </summary>
private static void DrainRejectedBody(NetworkStream stream, IList<byte> buffered, int bodyStart, int contentLength)
{
    // This is the number of body bytes already held in the header buffer. It is zero when nothing
    // followed the terminator.
    int available = Math.Max(0, buffered.Count - bodyStart);
    // The discard is capped at 64 KiB beyond what is already buffered, so a huge declared length
    // cannot hold a worker reading. With Content-Length 1,000,000 and 820 bytes buffered, 65,536
    // bytes are read at most.
    int remaining = Math.Min(contentLength - Math.Min(available, contentLength), 65536);
    byte[] scratch = new byte[1024];
    while (remaining > 0)
    {
        int read = stream.Read(scratch, 0, Math.Min(scratch.Length, remaining));
        // The end of the stream stops the drain silently. The caller still builds the rejected
        // request and answers it.
        if (read <= 0) return;
        remaining -= read;
    }
}

/// <summary>
/// Parses the text after the first "?" of the request target into a case-insensitive dictionary.
/// For "/health?companyId=A%20B&amp;flag" the result is companyId "A B" and flag "".
/// </summary>
private static Dictionary<string, string> QueryString(string target)
{
    var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    int query = target.IndexOf('?');
    // A target with no "?", or with "?" as its last character, gives an empty dictionary.
    if (query < 0 || query + 1 >= target.Length) return values;
    string[] parts = target.Substring(query + 1).Split('&');
    foreach (string part in parts)
    {
        // Empty parts from "&&" or a trailing "&" are skipped.
        if (part.Length == 0) continue;
        int equals = part.IndexOf('=');
        string key = equals < 0 ? part : part.Substring(0, equals);
        string value = equals < 0 ? "" : part.Substring(equals + 1);
        // A plus sign becomes a space only in values, not keys. A part without "=" gets an empty
        // value, and repeated keys keep the last one.
        values[Uri.UnescapeDataString(key)] = Uri.UnescapeDataString(value.Replace("+", " "));
    }
    return values;
}

/// <summary>
/// Returns the index of the first CR of the first CRLFCRLF, or -1 when there is none. For the bytes
/// "A\r\n\r\n", the match completes at index 4 and 1 is returned. Fewer than four bytes always give
/// -1.
/// </summary>
private static int FindHeaderEnd(List<byte> bytes)
{
    for (int i = 3; i < bytes.Count; i++)
        if (bytes[i - 3] == 13 && bytes[i - 2] == 10 && bytes[i - 1] == 13 && bytes[i] == 10)
            return i - 3;
    return -1;
}

/// <summary>
/// Runs the per-request pipeline in a fixed order: parse the command, build the context, authorize,
/// audit, then handle. Every exception is turned into a JSON response by the catches below. The
/// more specific exception types must stay ahead of the general Exception catch, or they would be
/// answered as 500.
/// </summary>
private LocalHttpResponse HandleRequest(LocalHttpRequest request)
{
    // UTC start time, passed to RecordUsage to compute the duration and the startedAt stamp.
    DateTime startedAt = DateTime.UtcNow;
    LocalHttpResponse response;
    // This stays null when parsing or context building throws before authorization.
    LocalApiAuthorizationDecision decision = null;
    try
    {
        // The command body is parsed before the security context is built, so type, companyId and
        // commandId from the body take part in authorization. A body that fails to parse throws
        // here, before authorization and audit, and only the usage record sees it.
        request.Command = ParseRequestCommand(request);
        // Built after Command is set, because SecurityContext reads type, companyId and commandId
        // from the parsed body.
        LocalApiRequestContext context = SecurityContext(request);
        decision = this.authorizer.Authorize(context);
        // The audit entry is written for allowed and denied requests alike, and always before any
        // handler runs.
        LocalApiAuditLog.Append(this.auditPath, context, decision);
        // A denied request gets the authorizer's own status code and reason text, and never
        // reaches any handler.
        response = decision.Allowed
            ? HandleRequestCore(request, decision)
            : Json(decision.StatusCode, new Dictionary<string, object>
            {
                {"ok", false},
                {"message", decision.Reason}
            });
    }
    catch (LocalApiRequestTooLargeException)
    {
        // This gives the same 413 body as HandleClient's catch, so an oversized request looks the
        // same to the client wherever it is caught.
        response = Json(413, new Dictionary<string, object>
        {
            {"ok", false},
            {"message", "request_too_large"}
        });
    }
    catch (UnauthorizedAccessException ex)
    {
        // An UnauthorizedAccessException thrown by a handler becomes 403, with the exception's
        // type and message in the body.
        response = Error(403, ex);
    }
    catch (ArgumentException ex)
    {
        // This also covers subclasses such as ArgumentNullException and
        // ArgumentOutOfRangeException, which all map to 400.
        response = Error(400, ex);
    }
    catch (InvalidDataException ex)
    {
        // InvalidDataException raised during handling is treated as client input error, 400,
        // rather than a server failure.
        response = Error(400, ex);
    }
    catch (Exception ex)
    {
        // Any other exception becomes 500. The body carries the exception's full type name and its
        // message.
        response = Error(500, ex);
    }
    // This runs on every outcome, outside the try. RecordUsage swallows its own failures, so
    // metering never changes the response.
    RecordUsage(request, response, startedAt);
    return response;
}

/// <summary>
/// Matches method and path exactly and case-sensitively, and the first match wins. "/health/" and
/// "/Health" both fall through to 404. Only GET and POST are routed. Each route wraps its result in
/// a 200 response, whatever that result's own "ok" value says.
/// </summary>
private LocalHttpResponse HandleRequestCore(LocalHttpRequest request, LocalApiAuthorizationDecision authorization)
{
    // companyId is passed as null when the query has none or its value is blank.
    if (request.Method == "GET" && request.Path == "/health")
        return Json(200, ConnectorServiceWorker.HealthOnce(QueryValue(request, "companyId")));

    // The full book list is fetched first and then narrowed to the caller's grants.
    if (request.Method == "GET" && request.Path == "/companies")
        return Json(200, FilterCompanies(ConnectorServiceWorker.Companies(), authorization.ClientId));

    // A missing companyId gives an empty allowed-commands list in the result.
    if (request.Method == "GET" && request.Path == "/capabilities")
        return Json(200, Capabilities(QueryValue(request, "companyId")));

    if (request.Method == "GET" && request.Path == "/openapi.json")
        return Json(200, OpenApi());

    // The parsed body is passed unchanged. This is the only route that passes true as the second
    // argument.
    if (request.Method == "POST" && request.Path == "/execute")
        return Json(200, ConnectorServiceWorker.ExecuteCommand(request.Command, true));

    // The command is built from the query string alone, and any body on this GET is ignored.
    // companyId becomes "" when absent.
    if (request.Method == "GET" && request.Path == "/ontology/status")
        return Json(200, ConnectorServiceWorker.ExecuteCommand(new Dictionary<string, object>
        {
            {"type", "read-ontology-status"},
            {"companyId", QueryValue(request, "companyId") ?? ""}
        }));

    if (request.Method == "POST" && request.Path == "/ontology/refresh")
    {
        // Any type sent in the body is overwritten, so this route only ever runs the refresh
        // command.
        request.Command["type"] = "refresh-company-ontology";
        // Other fields in the body, such as companyId and commandId, are passed through unchanged.
        return Json(200, ConnectorServiceWorker.ExecuteCommand(request.Command));
    }

    // An unlisted path, or a known path with the wrong method, answers 404.
    return Json(404, new Dictionary<string, object>
    {
        {"ok", false},
        {"message", "Not found"}
    });
}

/// <summary>
/// Only the two POST command routes parse the body, and every other request gets an empty
/// dictionary. A blank body gives an empty case-insensitive dictionary, so the refresh route can
/// still set its type key. A body that is present is handed to SimpleJsonParser.ParseObjectValues.
/// </summary>
private static Dictionary<string, object> ParseRequestCommand(LocalHttpRequest request)
{
    if (request.Method == "POST" && (request.Path == "/execute" || request.Path == "/ontology/refresh"))
        return string.IsNullOrWhiteSpace(request.Body) ? new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase) : SimpleJsonParser.ParseObjectValues(request.Body);
    return new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
}

/// <summary>
/// Collects what the authorizer needs. The values come from the parsed request, a few route
/// defaults and the X-Forwarded-For header. For GET /ontology/status?companyId=A the type is
/// "read-ontology-status" and the companyId is "A". For GET /health the type is "" and the
/// companyId is "".
/// </summary>
private static LocalApiRequestContext SecurityContext(LocalHttpRequest request)
{
    // A type or companyId in the body takes precedence over the route default and the query
    // string, except that /ontology/refresh is always checked as the refresh command. For
    // example, POST /execute?companyId=A with body companyId B is checked as B.
    string type = request.Path == "/ontology/refresh" ? "refresh-company-ontology" : Optional(request.Command, "type", request.Path == "/ontology/status" ? "read-ontology-status" : "");
    string companyId = Optional(request.Command, "companyId", QueryValue(request, "companyId") ?? "");
    return new LocalApiRequestContext
    {
        Method = request.Method,
        Path = request.Path,
        Headers = request.Headers,
        RemoteIp = request.RemoteIp,
        ForwardedForIp = FirstForwardedAddress(HeaderValue(request, "X-Forwarded-For")),
        BodyBytes = request.BodyBytes,
        CompanyId = companyId,
        CommandType = type,
        CommandId = Optional(request.Command, "commandId", "")
    };
}

/// <summary>
/// Narrows the upstream company list to the ids granted to the authorized client. When filtering
/// runs, the result is a new dictionary, so other keys from the upstream response are dropped.
/// clientId comes from the authorization decision.
/// </summary>
private IDictionary<string, object> FilterCompanies(IDictionary<string, object> response, string clientId)
{
    // With auth off, every configured book is listed. With auth on and an unknown client, an empty
    // list is returned rather than an error.
    if (!this.config.RequireAuth) return response;
    LocalApiClientGrant client = this.config.FindClient(clientId);
    if (client == null)
        return new Dictionary<string, object> { {"ok", true}, {"count", 0}, {"companies", new object[0]}, {"accountBooks", new object[0]} };
    object value;
    // A missing "companies" key, or a value that is not an IEnumerable<object>, leaves companies
    // null. That gives an empty filtered list.
    IEnumerable<object> companies = response.TryGetValue("companies", out value) ? value as IEnumerable<object> : null;
    var filtered = new List<object>();
    foreach (object item in companies ?? new object[0])
    {
        IDictionary<string, object> company = item as IDictionary<string, object>;
        // Company ids match the client's allowed ids case-insensitively. Entries that are not
        // dictionaries, or that lack a companyId, are dropped.
        if (company != null && ContainsIgnoreCase(client.AllowedCompanyIds, Optional(company, "companyId", "")))
            filtered.Add(item);
    }
    // companies and accountBooks both reference the same filtered list. defaultCompanyId is the id
    // of the first kept entry, or "" when none are kept.
    return new Dictionary<string, object>
    {
        {"ok", true},
        {"count", filtered.Count},
        {"defaultCompanyId", filtered.Count == 0 ? "" : Optional((IDictionary<string, object>)filtered[0], "companyId", "")},
        {"companies", filtered},
        {"accountBooks", filtered}
    };
}

/// <summary>
/// The lookup ignores case because ReadRequest builds the headers dictionary with
/// OrdinalIgnoreCase. A missing header or null value gives "".
/// </summary>
private static string HeaderValue(LocalHttpRequest request, string name)
{
    string value;
    return request.Headers != null && request.Headers.TryGetValue(name, out value) ? (value ?? "") : "";
}

/// <summary>
/// "a, b" gives "a", and a null or blank header value gives "".
/// </summary>
private static string FirstForwardedAddress(string value)
{
    return string.IsNullOrWhiteSpace(value) ? "" : value.Split(new []{','})[0].Trim();
}

/// <summary>
/// values must not be null, since foreach over null throws. An empty expected id matches only an
/// empty entry in values.
/// </summary>
private static bool ContainsIgnoreCase(IEnumerable<string> values, string expected)
{
    foreach (string value in values) if (string.Equals(value, expected, StringComparison.OrdinalIgnoreCase)) return true;
    return false;
}

/// <summary>
/// Builds a new OpenAPI 3.0.0 document on every call. Everything is fixed text except the server
/// URL from PrivateBaseUrl and the embedded catalog and examples.
/// </summary>
private IDictionary<string, object> OpenApi()
{
    var root = new Dictionary<string, object>();
    root.Add("openapi", "3.0.0");
    root.Add("info", new Dictionary<string, object>
    {
        {"title", "TelroNex Private Local Connector API"},
        {"version", "2.0-private"},
        {"description", "Authenticated private local/LAN API for approved AI clients. LAN mode requires scoped bearer credentials and a trusted HTTPS reverse proxy. Public cloud transport remains optional and separate."}
    });
    // The single server entry uses PrivateBaseUrl, so a wildcard bind shows the placeholder host
    // rather than 0.0.0.0.
    root.Add("servers", new object[] { new Dictionary<string, object> { {"url", PrivateBaseUrl()} } });
    root.Add("x-telronex-local-only", true);
    root.Add("x-telronex-private-lan-supported", true);
    root.Add("x-telronex-public-api", "https://api.ledger-gateway.example");
    root.Add("x-telronex-integration-policy", "Approved private AI clients may use this API with scoped bearer authentication. The public cloud API is an optional separate transport.");
    root.Add("components", new Dictionary<string, object>
    {
        {"securitySchemes", new Dictionary<string, object>
            {
                {"bearerAuth", new Dictionary<string, object> { {"type", "http"}, {"scheme", "bearer"} }}
            }}
    });
    // This security requirement applies to every path in the document, with no per-operation
    // overrides.
    root.Add("security", new object[] { new Dictionary<string, object> { {"bearerAuth", new object[0]} } });
    root.Add("paths", new Dictionary<string, object>
    {
        {"/health", new Dictionary<string, object>
            {
                {"get", new Dictionary<string, object>
                    {
                        {"summary", "Check TelroNex login and connector health. Optional query: companyId."}
                    }}
            }},
        {"/companies", new Dictionary<string, object>
            {
                {"get", new Dictionary<string, object>
                    {
                        {"summary", "List configured TelroNex account books without secrets"}
                    }}
            }},
        {"/capabilities", new Dictionary<string, object>
            {
                {"get", new Dictionary<string, object>
                    {
                        {"summary", "Return TelroNex command catalog, examples, and allowed commands. Optional query: companyId."}
                    }}
            }},
        {"/ontology/status", new Dictionary<string, object>
            {
                {"get", new Dictionary<string, object>
                    {
                        {"summary", "Read cached ontology status for an allowed company."}
                    }}
            }},
        {"/ontology/refresh", new Dictionary<string, object>
            {
                {"post", new Dictionary<string, object>
                    {
                        {"summary", "Explicitly refresh ontology data for an allowed company. Operator role required."}
                    }}
            }},
        {"/execute", new Dictionary<string, object>
            {
                {"post", new Dictionary<string, object>
                    {
                        {"summary", "Execute an TelroNex connector command through local policy, idempotency, and audit controls"},
                        {"description", "Approved private clients call /companies, /capabilities, and /ontology/status first, then send a fresh commandId. Company scope, role policy, idempotency, rate limits, and audit apply."},
                        {"requestBody", new Dictionary<string, object>
                            {
                                {"content", new Dictionary<string, object>
                                    {
                                        {"application/json", new Dictionary<string, object>
                                            {
                                                {"schema", new Dictionary<string, object>
                                                    {
                                                        {"type", "object"},
                                                        {"required", new[] {"commandId", "companyId", "type"}},
                                                        {"properties", new Dictionary<string, object>
                                                            {
                                                                {"commandId", new Dictionary<string, object> { {"type", "string"}, {"description", "Unique idempotency key. Do not reuse for a new request."} }},
                                                                {"companyId", new Dictionary<string, object> { {"type", "string"}, {"description", "From /companies."} }},
                                                                {"type", new Dictionary<string, object> { {"type", "string"}, {"description", "Command type from /capabilities."} }}
                                                            }}
                                                    }},
                                                {"examples", CommandExamples()}
                                            }}
                                    }}
                            }}
                    }}
            }}
    });
    // A null companyId yields a capabilities URL with no query string.
    root.Add("x-telronex-capabilities", CapabilitySummary(null));
    return root;
}

/// <summary>
/// Builds the /capabilities body. usage carries the base URL, the auth flag and fixed guidance
/// text. The catalog, operation coverage and examples are the same ones embedded in the OpenAPI
/// document. A null companyId is reported as "" and lists no allowed commands.
/// </summary>
private IDictionary<string, object> Capabilities(string companyId)
{
    return new Dictionary<string, object>
    {
        {"ok", true},
        {"usage", new Dictionary<string, object>
            {
                {"baseUrl", PrivateBaseUrl()},
                {"publicApiUrl", "https://api.ledger-gateway.example"},
                {"integrationPolicy", "Use this authenticated private API for local ontology and approved connector commands. Public cloud transport is optional and separate."},
                {"authRequired", this.config.RequireAuth},
                {"startupFlow", new[] { "GET /health", "GET /companies", "GET /capabilities?companyId={companyId}", "GET /ontology/status?companyId={companyId}", "POST /execute" }},
                {"idempotency", "Use a fresh commandId for each action. Replayed command IDs are rejected at the private boundary."},
                {"writeSafety", "Ask user confirmation before create/update/cancel/transfer commands."}
            }},
        {"companyId", companyId ?? ""},
        {"allowedCommands", AllowedCommands(companyId)},
        {"catalog", CommandCatalog()},
        {"operationCoverage", CommandMetadata.ToJsonObject()},
        {"examples", CommandExamples()}
    };
}

/// <summary>
/// The companyId is appended to the URL without escaping. For "A" the result is
/// "/capabilities?companyId=A", and a null or blank value leaves the bare path.
/// </summary>
private static IDictionary<string, object> CapabilitySummary(string companyId)
{
    return new Dictionary<string, object>
    {
        {"capabilitiesUrl", "/capabilities" + (string.IsNullOrWhiteSpace(companyId) ? "" : "?companyId=" + companyId)},
        {"commandTransport", "POST /execute"},
        {"catalog", CommandCatalog()},
        {"operationCoverage", CommandMetadata.ToJsonObject()},
        {"examples", CommandExamples()}
    };
}

/// <summary>
/// Returns a string array from the policy, or an empty object array. A policy string "a,,b" gives
/// ["a", "b"].
/// </summary>
private static object AllowedCommands(string companyId)
{
    // Without a companyId, no commands are listed. The policy list is comma-separated, and empty
    // entries are dropped.
    if (string.IsNullOrWhiteSpace(companyId))
        return new object[0];
    return CommandPolicy.GetAllowedCommands(companyId).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
}

/// <summary>
/// Builds a new dictionary of command groups on every call. Each key maps to a fixed string array,
/// except moduleLabels and policyPresets.
/// </summary>
private static IDictionary<string, object> CommandCatalog()
{
    var catalog = new Dictionary<string, object>();
    // moduleOrder and moduleLabels name the same 16 keys. stockMaintenance, bulkCreate,
    // validation, delete and policyPresets are catalog keys outside that order, and one command
    // may appear in several groups.
    catalog.Add("moduleOrder", new[] {
        "startup", "masterData", "generalMaintenance", "udf", "tax", "sales", "purchase", "ar", "ap", "arapContra", "stock", "gl", "glCashBook", "bankReconciliation", "reports", "eInvoice"
    });
    // A new module needs an entry here, a matching entry in moduleOrder, and its own catalog.Add
    // under the same key.
    catalog.Add("moduleLabels", new Dictionary<string, object>
    {
        {"startup", "Startup / Account Book"},
        {"masterData", "Master Data"},
        {"generalMaintenance", "General Maintenance"},
        {"udf", "UDF"},
        {"tax", "Tax"},
        {"sales", "Sales"},
        {"purchase", "Purchase"},
        {"ar", "AR"},
        {"ap", "AP"},
        {"arapContra", "AR/AP Contra"},
        {"stock", "Stock"},
        {"gl", "GL"},
        {"glCashBook", "GL Cash Book"},
        {"bankReconciliation", "Bank Reconciliation"},
        {"reports", "Reports"},
        {"eInvoice", "e-Invoice"}
    });
    catalog.Add("startup", new[] {
        "run-company-discovery", "read-company-profile", "read-company-ai-context", "read-field-catalog", "validate-command", "suggest-command-fixes", "explain-command-error", "create-account-book",
        "read-items", "read-debtors", "read-creditors", "read-locations", "read-default-accounts"
    });
    catalog.Add("masterData", new[] {
        "read-debtors", "get-debtor-detail", "get-debtor-credit-control", "create-debtor", "update-debtor", "void-debtor", "delete-debtor",
        "read-creditors", "get-creditor-detail", "create-creditor", "update-creditor", "void-creditor", "delete-creditor",
        "read-items", "get-stock-item-detail", "create-item", "update-item", "void-item", "delete-item"
    });
    catalog.Add("generalMaintenance", new[] {
        "list-general-account-types", "get-general-account-type", "create-general-account-type", "update-general-account-type", "void-general-account-type", "delete-general-account-type",
        "list-general-credit-terms", "get-general-credit-term", "create-general-credit-term", "update-general-credit-term", "void-general-credit-term", "delete-general-credit-term",
        "list-general-addresses", "get-general-address", "create-general-address", "update-general-address", "void-general-address", "delete-general-address",
        "list-general-areas", "get-general-area", "create-general-area", "update-general-area", "void-general-area", "delete-general-area",
        "list-general-cn-types", "get-general-cn-type", "create-general-cn-type", "update-general-cn-type", "void-general-cn-type", "delete-general-cn-type",
        "list-general-creditor-types", "get-general-creditor-type", "create-general-creditor-type", "update-general-creditor-type", "void-general-creditor-type", "delete-general-creditor-type",
        "list-general-currencies", "get-general-currency", "create-general-currency", "update-general-currency", "void-general-currency", "delete-general-currency",
        "list-general-dn-types", "get-general-dn-type", "create-general-dn-type", "update-general-dn-type", "void-general-dn-type", "delete-general-dn-type",
        "list-general-debtor-types", "get-general-debtor-type", "create-general-debtor-type", "update-general-debtor-type", "void-general-debtor-type", "delete-general-debtor-type",
        "list-general-payment-methods", "get-general-payment-method", "create-general-payment-method", "update-general-payment-method", "void-general-payment-method", "delete-general-payment-method",
        "list-general-price-categories", "get-general-price-category", "create-general-price-category", "update-general-price-category", "void-general-price-category", "delete-general-price-category",
        "list-general-projects", "get-general-project", "create-general-project", "update-general-project", "void-general-project", "delete-general-project",
        "list-general-purchase-agents", "get-general-purchase-agent", "create-general-purchase-agent", "update-general-purchase-agent", "void-general-purchase-agent", "delete-general-purchase-agent",
        "list-general-sales-agents", "get-general-sales-agent", "create-general-sales-agent", "update-general-sales-agent", "void-general-sales-agent", "delete-general-sales-agent",
        "list-general-shipping-methods", "get-general-shipping-method", "create-general-shipping-method", "update-general-shipping-method", "void-general-shipping-method", "delete-general-shipping-method"
    });
    catalog.Add("udf", new[] {
        "list-udf-tables", "list-udf-definitions", "create-udf-field", "update-udf-field"
    });
    catalog.Add("tax", new[] {
        "list-tax-types", "get-tax-type", "create-tax-type", "update-tax-type",
        "list-tax-codes", "get-tax-code", "create-tax-code", "update-tax-code",
        "list-tax-entities", "get-tax-entity", "create-tax-entity", "update-tax-entity",
        "list-tariff-codes", "get-tariff-code", "create-tariff-code", "update-tariff-code",
        "list-withholding-tax-codes", "get-withholding-tax-code", "create-withholding-tax-code", "update-withholding-tax-code",
        "read-gst-settings", "update-gst-settings", "read-sst-settings", "update-sst-settings",
        "list-gst-processors", "get-gst-processor", "create-gst-processor", "update-gst-processor",
        "list-sst-processors", "get-sst-processor", "create-sst-processor", "update-sst-processor", "create-gst-payment", "create-sst-payment"
    });
    catalog.Add("sales", new[] {
        "read-sales-detail-lines", "read-sales-invoice-lines", "read-cash-sale-lines", "read-delivery-order-lines", "read-sales-order-lines", "read-quotation-lines", "read-advanced-quotation-lines", "read-sales-credit-note-lines", "read-sales-debit-note-lines", "read-document-linkage", "partial-transfer-document", "reverse-document-transfer", "rebuild-linked-document-lines",
        "list-sales-invoices", "get-sales-invoice", "validate-sales-invoice", "create-sales-invoice", "update-sales-invoice", "cancel-sales-invoice", "void-sales-invoice", "delete-sales-invoice",
        "list-sales-orders", "get-sales-order", "validate-sales-order", "create-sales-order", "update-sales-order", "cancel-sales-order", "void-sales-order", "delete-sales-order", "transfer-sales-order-to-delivery-order", "transfer-sales-order-to-sales-invoice", "transfer-sales-order-to-purchase-order",
        "list-delivery-orders", "get-delivery-order", "validate-delivery-order", "create-delivery-order", "update-delivery-order", "cancel-delivery-order", "void-delivery-order", "delete-delivery-order", "transfer-delivery-order-to-sales-invoice",
        "list-cash-sales", "get-cash-sale", "validate-cash-sale", "create-cash-sale", "update-cash-sale", "cancel-cash-sale", "void-cash-sale", "delete-cash-sale",
        "list-quotations", "get-quotation", "validate-quotation", "create-quotation", "update-quotation", "cancel-quotation", "void-quotation", "delete-quotation", "transfer-quotation-to-sales-order", "transfer-quotation-to-delivery-order", "transfer-quotation-to-sales-invoice",
        "list-advanced-quotations", "get-advanced-quotation", "validate-advanced-quotation", "create-advanced-quotation", "update-advanced-quotation", "cancel-advanced-quotation", "void-advanced-quotation", "delete-advanced-quotation",
        "list-sales-credit-notes", "get-sales-credit-note", "validate-sales-credit-note", "create-sales-credit-note", "update-sales-credit-note", "cancel-sales-credit-note", "void-sales-credit-note", "delete-sales-credit-note",
        "list-sales-debit-notes", "get-sales-debit-note", "validate-sales-debit-note", "create-sales-debit-note", "update-sales-debit-note", "cancel-sales-debit-note", "void-sales-debit-note", "delete-sales-debit-note"
    });
    catalog.Add("purchase", new[] {
        "read-purchase-detail-lines", "read-purchase-invoice-lines", "read-cash-purchase-lines", "read-goods-received-note-lines", "read-purchase-order-lines", "read-purchase-return-lines",
        "list-purchase-orders", "get-purchase-order", "validate-purchase-order", "create-purchase-order", "update-purchase-order", "cancel-purchase-order", "void-purchase-order", "delete-purchase-order", "transfer-purchase-order-to-goods-received-note", "transfer-purchase-order-to-purchase-invoice",
        "list-goods-received-notes", "get-goods-received-note", "validate-goods-received-note", "create-goods-received-note", "update-goods-received-note", "cancel-goods-received-note", "void-goods-received-note", "delete-goods-received-note", "transfer-goods-received-note-to-purchase-invoice",
        "list-purchase-invoices", "get-purchase-invoice", "validate-purchase-invoice", "create-purchase-invoice", "update-purchase-invoice", "cancel-purchase-invoice", "void-purchase-invoice", "delete-purchase-invoice",
        "list-purchase-returns", "get-purchase-return", "validate-purchase-return", "create-purchase-return", "update-purchase-return", "cancel-purchase-return", "void-purchase-return", "delete-purchase-return",
        "list-cash-purchases", "get-cash-purchase", "validate-cash-purchase", "create-cash-purchase", "update-cash-purchase", "cancel-cash-purchase", "void-cash-purchase", "delete-cash-purchase"
    });
    catalog.Add("ar", new[] {
        "read-ar-detail-lines", "read-ar-invoice-lines", "read-ar-payment-lines", "read-ar-credit-note-lines", "read-ar-debit-note-lines", "read-ar-refund-lines", "read-ar-outstanding",
        "list-ar-payments", "get-ar-payment", "create-ar-payment", "update-ar-payment", "void-ar-payment",
        "list-ar-deposits", "get-ar-deposit", "create-ar-deposit",
        "list-ar-invoices", "get-ar-invoice", "create-ar-invoice", "update-ar-invoice", "void-ar-invoice",
        "list-ar-refunds", "get-ar-refund", "create-ar-refund", "update-ar-refund", "void-ar-refund",
        "list-ar-credit-notes", "get-ar-credit-note", "create-ar-credit-note", "update-ar-credit-note", "void-ar-credit-note",
        "list-ar-debit-notes", "get-ar-debit-note", "create-ar-debit-note", "update-ar-debit-note", "void-ar-debit-note"
    });
    catalog.Add("ap", new[] {
        "read-ap-detail-lines", "read-ap-invoice-lines", "read-ap-payment-lines", "read-ap-credit-note-lines", "read-ap-debit-note-lines", "read-ap-refund-lines", "read-ap-outstanding",
        "list-ap-payments", "get-ap-payment", "create-ap-payment", "update-ap-payment", "void-ap-payment",
        "list-ap-deposits", "get-ap-deposit", "create-ap-deposit",
        "list-ap-invoices", "get-ap-invoice", "create-ap-invoice", "update-ap-invoice", "void-ap-invoice",
        "list-ap-refunds", "get-ap-refund", "create-ap-refund", "update-ap-refund", "void-ap-refund",
        "list-ap-credit-notes", "get-ap-credit-note", "create-ap-credit-note", "update-ap-credit-note", "void-ap-credit-note",
        "list-ap-debit-notes", "get-ap-debit-note", "create-ap-debit-note", "update-ap-debit-note", "void-ap-debit-note"
    });
    catalog.Add("arapContra", new[] {
        "list-arap-contras", "get-arap-contra", "validate-arap-contra", "create-arap-contra", "update-arap-contra", "void-arap-contra"
    });
    catalog.Add("stock", new[] {
        "read-stock-detail-lines", "read-stock-adjustment-lines", "read-stock-receive-lines", "read-stock-issue-lines", "read-stock-transfer-lines", "read-stock-uom-conversion-lines", "read-stock-take-lines", "read-stock-write-off-lines", "read-stock-update-cost-lines",
        "read-items", "get-stock-item-detail", "create-item", "update-item", "stock-balance", "read-stock-movement",
        "list-stock-adjustments", "get-stock-adjustment", "create-stock-adjustment", "update-stock-adjustment", "void-stock-adjustment",
        "list-stock-receives", "get-stock-receive", "create-stock-receive", "update-stock-receive", "void-stock-receive",
        "list-stock-issues", "get-stock-issue", "create-stock-issue", "update-stock-issue", "void-stock-issue",
        "list-stock-transfers", "get-stock-transfer", "create-stock-transfer", "update-stock-transfer", "void-stock-transfer",
        "list-stock-uom-conversions", "get-stock-uom-conversion", "create-stock-uom-conversion", "update-stock-uom-conversion", "void-stock-uom-conversion",
        "list-stock-takes", "get-stock-take", "create-stock-take", "update-stock-take", "void-stock-take",
        "list-stock-write-offs", "get-stock-write-off", "create-stock-write-off", "update-stock-write-off", "void-stock-write-off",
        "list-stock-update-costs", "get-stock-update-cost", "create-stock-update-cost", "update-stock-update-cost", "void-stock-update-cost",
        "list-item-packages", "get-item-package", "create-item-package", "update-item-package", "void-item-package",
        "list-bom-items", "get-item-bom", "create-item-bom", "update-item-bom", "void-item-bom",
        "list-stock-assemblies", "get-stock-assembly", "create-stock-assembly", "update-stock-assembly", "void-stock-assembly",
        "list-stock-assembly-orders", "get-stock-assembly-order", "create-stock-assembly-order", "update-stock-assembly-order", "void-stock-assembly-order",
        "list-stock-disassemblies", "get-stock-disassembly", "create-stock-disassembly", "update-stock-disassembly", "void-stock-disassembly"
    });
    catalog.Add("gl", new[] {
        "read-chart-accounts", "get-gl-account", "read-gl-account-balance", "create-gl-account", "create-fixed-asset-gl-accounts", "update-gl-account", "void-gl-account", "delete-gl-account",
        "list-journal-entries", "get-journal-entry", "validate-journal-entry", "create-journal-entry", "update-journal-entry", "void-journal-entry", "delete-journal-entry"
    });
    catalog.Add("stockMaintenance", new[] {
        "list-stock-item-groups", "get-stock-item-group", "create-stock-item-group", "update-stock-item-group",
        "list-stock-item-types", "get-stock-item-type", "create-stock-item-type", "update-stock-item-type",
        "list-stock-item-brands", "get-stock-item-brand", "create-stock-item-brand", "update-stock-item-brand",
        "list-stock-item-categories", "get-stock-item-category", "create-stock-item-category", "update-stock-item-category"
    });
    catalog.Add("glCashBook", new[] {
        "read-payment-methods", "list-gl-bank-cash-accounts", "read-gl-cash-flow-accounts", "list-gl-cheques", "list-gl-cash-book-documents", "get-gl-cash-book-entry", "list-gl-cash-book-entries",
        "validate-gl-cash-book-payment", "validate-gl-cash-book-receipt", "create-gl-cash-book-payment", "create-gl-cash-book-receipt", "update-gl-cash-book-entry", "void-gl-cash-book-entry", "delete-gl-cash-book-entry"
    });
    catalog.Add("bankReconciliation", new[] {
        "list-gl-bank-reconciliations", "get-gl-bank-reconciliation", "list-gl-bank-reconciliation-uncleared", "validate-gl-bank-reconciliation", "create-gl-bank-reconciliation", "update-gl-bank-reconciliation", "void-gl-bank-reconciliation", "delete-gl-bank-reconciliation"
    });
    catalog.Add("reports", new[] {
        "list-telronex-report-templates", "debtor-statement-report", "creditor-statement-report", "statement-report-html",
        "arap-statement-telronex-pdf", "sales-invoice-telronex-pdf", "sales-document-telronex-pdf", "purchase-document-telronex-pdf",
        "stock-document-telronex-pdf", "gl-document-telronex-pdf", "arap-document-telronex-pdf", "sales-report-html"
    });
    catalog.Add("bulkCreate", new[] {
        "bulk-create", "bulk-create-debtors", "bulk-create-creditors", "bulk-create-items",
        "bulk-create-general-addresses", "bulk-create-general-areas", "bulk-create-general-cn-types", "bulk-create-general-creditor-types", "bulk-create-general-currencies", "bulk-create-general-dn-types", "bulk-create-general-debtor-types", "bulk-create-general-payment-methods", "bulk-create-general-price-categories", "bulk-create-general-projects", "bulk-create-general-purchase-agents", "bulk-create-general-sales-agents", "bulk-create-general-shipping-methods",
        "bulk-create-sales-invoices", "bulk-create-sales-orders", "bulk-create-delivery-orders", "bulk-create-cash-sales", "bulk-create-quotations", "bulk-create-advanced-quotations", "bulk-create-sales-credit-notes", "bulk-create-sales-debit-notes", "bulk-create-purchase-orders", "bulk-create-goods-received-notes", "bulk-create-purchase-invoices", "bulk-create-purchase-returns", "bulk-create-cash-purchases", "bulk-create-ar-invoices", "bulk-create-ap-invoices", "bulk-create-ar-credit-notes", "bulk-create-ar-debit-notes", "bulk-create-ap-credit-notes", "bulk-create-ap-debit-notes", "bulk-create-ar-refunds", "bulk-create-ap-refunds", "bulk-create-arap-contras", "bulk-create-ar-payments", "bulk-create-ap-payments",
        "bulk-create-gl-accounts", "bulk-create-fixed-asset-gl-accounts", "bulk-create-journal-entries", "bulk-create-gl-cash-book-payments", "bulk-create-gl-cash-book-receipts",
        "bulk-create-stock-adjustments", "bulk-create-stock-receives", "bulk-create-stock-issues", "bulk-create-stock-transfers", "bulk-create-stock-uom-conversions", "bulk-create-stock-takes", "bulk-create-stock-write-offs", "bulk-create-stock-update-costs", "bulk-create-item-packages", "bulk-create-item-boms", "bulk-create-stock-assemblies", "bulk-create-stock-assembly-orders", "bulk-create-stock-disassemblies"
    });
    catalog.Add("eInvoice", new[] {
        "einvoice.setting.get", "einvoice.status.list", "einvoice.consolidated.list", "einvoice.self-billed.list", "einvoice.supplier-item-mapping.list", "einvoice.status.refresh", "einvoice.submit", "einvoice.cancel", "einvoice.reject-request.sync", "einvoice.supplier-import.preview", "einvoice.supplier-import.apply", "einvoice.self-billed.create-draft", "einvoice.consolidated.create-draft", "einvoice.supplier-item-mapping.create", "einvoice.supplier-item-mapping.update"
    });
    // These commands already appear in their own module groups. This group collects them again
    // under one key.
    catalog.Add("validation", new[] {
        "validate-sales-invoice", "validate-purchase-invoice", "validate-ar-invoice", "validate-ap-invoice", "validate-journal-entry", "validate-gl-cash-book-payment", "validate-gl-cash-book-receipt", "validate-ar-payment", "validate-ap-payment", "validate-stock-adjustment"
    });
    // Like the validation group, this repeats commands listed in their module groups.
    catalog.Add("delete", new[] {
        "delete-debtor", "delete-creditor", "delete-item",
        "delete-general-account-type", "delete-general-address", "delete-general-area", "delete-general-cn-type", "delete-general-credit-term", "delete-general-creditor-type", "delete-general-currency", "delete-general-dn-type", "delete-general-debtor-type", "delete-general-payment-method", "delete-general-price-category", "delete-general-project", "delete-general-purchase-agent", "delete-general-sales-agent", "delete-general-shipping-method",
        "delete-sales-invoice", "delete-sales-order", "delete-delivery-order", "delete-cash-sale", "delete-quotation", "delete-advanced-quotation", "delete-sales-credit-note", "delete-sales-debit-note",
        "delete-purchase-order", "delete-goods-received-note", "delete-purchase-invoice", "delete-purchase-return", "delete-cash-purchase",
        "delete-ar-payment", "delete-ap-payment", "delete-ar-invoice", "delete-ap-invoice", "delete-ar-refund", "delete-ap-refund", "delete-ar-credit-note", "delete-ar-debit-note", "delete-ap-credit-note", "delete-ap-debit-note", "delete-arap-contra",
        "delete-gl-account", "delete-journal-entry", "delete-gl-cash-book-entry",
        "delete-stock-adjustment", "delete-stock-receive", "delete-stock-issue", "delete-stock-transfer", "delete-stock-uom-conversion", "delete-stock-take", "delete-stock-write-off", "delete-stock-update-cost",
        "delete-item-package", "delete-item-bom", "delete-stock-assembly", "delete-stock-assembly-order", "delete-stock-disassembly"
    });
    // Unlike AllowedCommands, empty entries are kept here.
    catalog.Add("policyPresets", CommandPolicy.PresetNames().Split(new []{','}));
    return catalog;
}

/// <summary>
/// Each example value has the shape of the /execute request body: commandId, companyId and type,
/// plus fields specific to the command. The values are fixed and are the same on every call.
/// </summary>
private static IDictionary<string, object> CommandExamples()
{
    return new Dictionary<string, object>
    {
        {"invoiceCount", new Dictionary<string, object> { {"summary", "Count/list recent sales invoices"}, {"value", new Dictionary<string, object> { {"commandId", "example-invoice-count-001"}, {"companyId", "melberatest"}, {"type", "list-sales-invoices"} } } }},
        {"getInvoice", new Dictionary<string, object> { {"summary", "Get one sales invoice by document number"}, {"value", new Dictionary<string, object> { {"commandId", "example-get-invoice-001"}, {"companyId", "melberatest"}, {"type", "get-sales-invoice"}, {"docNo", "IV-000001"} } } }},
        {"invoicePdf", new Dictionary<string, object> { {"summary", "Export TelroNex-looking sales document PDF"}, {"value", new Dictionary<string, object> { {"commandId", "example-invoice-pdf-001"}, {"companyId", "melberatest"}, {"type", "sales-document-telronex-pdf"}, {"document", "invoice"}, {"docNo", "IV-000001"}, {"out", "reports/invoice.pdf"} } } }},
        {"stockBalance", new Dictionary<string, object> { {"summary", "Read stock balance"}, {"value", new Dictionary<string, object> { {"commandId", "example-stock-balance-001"}, {"companyId", "melberatest"}, {"type", "stock-balance"} } } }},
        {"readDebtors", new Dictionary<string, object> { {"summary", "Read debtors/customers"}, {"value", new Dictionary<string, object> { {"commandId", "example-read-debtors-001"}, {"companyId", "melberatest"}, {"type", "read-debtors"} } } }},
        {"debtorDetail", new Dictionary<string, object> { {"summary", "Read one debtor/customer with all SDK fields and child tables"}, {"value", new Dictionary<string, object> { {"commandId", "example-debtor-detail-001"}, {"companyId", "melberatest"}, {"type", "get-debtor-detail"}, {"accNo", "300-A001"} } } }},
        {"debtorCreditControl", new Dictionary<string, object> { {"summary", "Read one debtor credit-control settings"}, {"value", new Dictionary<string, object> { {"commandId", "example-debtor-credit-control-001"}, {"companyId", "melberatest"}, {"type", "get-debtor-credit-control"}, {"accNo", "300-A001"} } } }},
        {"creditorDetail", new Dictionary<string, object> { {"summary", "Read one creditor/supplier with all SDK fields and child tables"}, {"value", new Dictionary<string, object> { {"commandId", "example-creditor-detail-001"}, {"companyId", "melberatest"}, {"type", "get-creditor-detail"}, {"accNo", "400-S001"} } } }},
        {"stockItemDetail", new Dictionary<string, object> { {"summary", "Read one stock item with all SDK fields and child tables"}, {"value", new Dictionary<string, object> { {"commandId", "example-stock-item-detail-001"}, {"companyId", "melberatest"}, {"type", "get-stock-item-detail"}, {"itemCode", "ITEM001"} } } }}
    };
}


private string PrivateBaseUrl()
{
    // The listener itself writes plain HTTP. The https scheme only reflects the configured proxy
    // in front of it.
    string scheme = this.config.RequireTrustedHttpsProxy ? "https" : "http";
    // A wildcard bind address cannot be dialled, so a placeholder host name is shown for it
    // instead.
    string host = this.config.BindAddress == "0.0.0.0" ? "connector-host" : this.config.BindAddress;
    return scheme + "://" + host + ":" + this.config.Port.ToString(CultureInfo.InvariantCulture);
}

/// <summary>
/// Re-derives its fields from the request and response rather than from the authorization context.
/// Only an /execute body is parsed again, so a refresh request is metered as
/// "local-api:ontology/refresh" whatever its body holds. The response body is parsed back from the
/// JSON that was produced. Any exception skips the record for that request.
/// </summary>
private static void RecordUsage(LocalHttpRequest request, LocalHttpResponse response, DateTime startedAt)
{
    try
    {
        DateTime completedAt = DateTime.UtcNow;
        // This parses independently of request.Command, so values added to Command by a route are
        // not seen here.
        var body = request.Path == "/execute" && !string.IsNullOrWhiteSpace(request.Body)
            ? SimpleJsonParser.ParseObjectValues(request.Body)
            : new Dictionary<string, object>();
        var responseObject = string.IsNullOrWhiteSpace(response.Body)
            ? new Dictionary<string, object>()
            : SimpleJsonParser.ParseObjectValues(response.Body);
        // companyId comes from the body first and then from the query, with "" as the last
        // fallback.
        string companyId = Optional(body, "companyId", QueryValue(request, "companyId") ?? "");
        // Only /execute bodies are read for the type. Every other route is metered under its path,
        // for example GET /health becomes "local-api:health".
        string type = Optional(body, "type", "local-api:" + request.Path.TrimStart(new []{'/'}));
        // A request succeeds only with a 2xx or 3xx status and, when the body has a boolean "ok",
        // only when it is true. A 200 with ok false is recorded as failed.
        bool success = response.StatusCode >= 200 && response.StatusCode < 400;
        // Only a real boolean "ok" affects the result. A string "false", for example, is ignored.
        if (responseObject.ContainsKey("ok") && responseObject["ok"] is bool)
        {
            success = success && (bool)responseObject["ok"];
        }
        // For POST /execute with body {"type":"list-sales-invoices","companyId":"A"} and a 200
        // response with ok true, this records type "list-sales-invoices", companyId "A" and status
        // "done".
        ConnectorServiceWorker.RecordLocalUsageEvent(new Dictionary<string, object>
        {
            {"source", "local-api"},
            {"endpoint", request.Method + " " + request.Path},
            {"type", type},
            {"companyId", companyId},
            {"originalCommandId", Optional(body, "commandId", "")},
            {"status", success ? "done" : "failed"},
            {"failed", !success},
            {"errorType", Optional(responseObject, "errorType", "")},
            {"message", Optional(responseObject, "message", "")},
            {"startedAt", startedAt.ToString("o")},
            {"completedAt", completedAt.ToString("o")},
            {"durationMs", (int)Math.Max(0, (completedAt - startedAt).TotalMilliseconds)}
        });
    }
    catch
    {
        // Metering must never change API behavior.
    }
}

/// <summary>
/// The body has the same shape as HandleClient's 500 reply: ok false, the exception's full type
/// name and its message.
/// </summary>
private static LocalHttpResponse Error(int statusCode, Exception ex)
{
    return Json(statusCode, new Dictionary<string, object>
    {
        {"ok", false},
        {"errorType", ex.GetType().FullName},
        {"message", ex.Message}
    });
}

/// <summary>
/// Returns the decoded query value, or null when it is missing or blank. Callers turn null into
/// their own default, such as "" or no companyId.
/// </summary>
private static string QueryValue(LocalHttpRequest request, string key)
{
    string value;
    // Empty or whitespace values count as absent, so "?companyId=" behaves like no companyId at
    // all.
    return request.Query != null && request.Query.TryGetValue(key, out value) && !string.IsNullOrWhiteSpace(value) ? value : null;
}

/// <summary>
/// Returns the value as a string, or the fallback when the dictionary is null, the key is missing,
/// or the value is null.
/// </summary>
private static string Optional(IDictionary<string, object> values, string key, string fallback)
{
    object value;
    // Whitespace-only values fall back the same way as missing ones. Non-string values go through
    // Convert.ToString, so a number 42 is returned as "42".
    return values != null && values.TryGetValue(key, out value) && value != null && !string.IsNullOrWhiteSpace(Convert.ToString(value)) ? Convert.ToString(value) : fallback;
}

/// <summary>
/// Serializes the body once with JsonWriter. WriteResponse later sends that text as UTF-8.
/// </summary>
private static LocalHttpResponse Json(int statusCode, IDictionary<string, object> body)
{
    return new LocalHttpResponse
    {
        StatusCode = statusCode,
        Body = JsonWriter.Write(body)
    };
}

/// <summary>
/// Writes a complete HTTP/1.1 response for the single request on this connection. The headers
/// always include Connection: close.
/// </summary>
private static void WriteResponse(NetworkStream stream, int statusCode, string body)
{
    // Codes not in this table keep their number but get the "Internal Server Error" reason text.
    string status = statusCode == 200 ? "OK" : (statusCode == 400 ? "Bad Request" : (statusCode == 401 ? "Unauthorized" : (statusCode == 403 ? "Forbidden" : (statusCode == 404 ? "Not Found" : (statusCode == 409 ? "Conflict" : (statusCode == 413 ? "Payload Too Large" : (statusCode == 429 ? "Too Many Requests" : "Internal Server Error")))))));
    // Content-Length counts UTF-8 bytes, not characters, so "é" counts as 2.
    byte[] bodyBytes = Encoding.UTF8.GetBytes(body ?? "");
    string header = "HTTP/1.1 " + statusCode.ToString(CultureInfo.InvariantCulture) + " " + status + "\r\n" +
                    "Content-Type: application/json; charset=utf-8\r\n" +
                    "Content-Length: " + bodyBytes.Length.ToString(CultureInfo.InvariantCulture) + "\r\n" +
                    "Connection: close\r\n\r\n";
    // Every part of the header is ASCII, so this encoding changes no characters.
    byte[] headerBytes = Encoding.ASCII.GetBytes(header);
    // The header and body go out as two separate writes on the same stream, and the header is sent
    // first.
    stream.Write(headerBytes, 0, headerBytes.Length);
    stream.Write(bodyBytes, 0, bodyBytes.Length);
}

/// <summary>
/// Safe to reach when Start never ran, because listener is null then and only the flag changes. A
/// second call finds listener null and likewise only sets the flag again.
/// </summary>
public void Dispose()
{
    // stopping is set before the listener stops, so the exception this raises in AcceptTcpClient
    // ends the loop instead of triggering a retry. The accept thread is not joined, and requests
    // already queued keep running.
    this.stopping = true;
    if (this.listener != null)
    {
        // The listener is nulled after Stop, and AcceptLoop treats the resulting failure as
        // shutdown because stopping is already true.
        this.listener.Stop();
        this.listener = null;
    }
}
}
