/*
 * Runs ontology refreshes on a daily local-time timer and on demand. Each refresh loads a
 * company's connector config, logs in an SDK client, opens that company's store, runs the refresh
 * engine and, when it completes, materializes intelligence metrics, logging out afterwards. The
 * timer callback refreshes every active company. TryExecute sends ontology commands to a handler,
 * first materializing missing metrics for intelligence reads, and gives the handler delegates that
 * check policy and validate or execute commands only when privately authorized. Start arms the
 * timer; Dispose stops it and waits for a running callback.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using TelroNex.ConnectorSetup;

internal sealed class OntologyServiceHost : IDisposable
{
    /// <summary>
    /// Read on every scheduling step, so a changed value applies from the next re-arm.
    /// </summary>
    private const string ScheduleEnvironmentVariable =
        "TELRONEX_ONTOLOGY_REFRESH_LOCAL_TIME";
    private const string DefaultScheduleLocalTime = "02:00";
    private readonly object timerSync = new object();
    private readonly Action scheduledAction;
    /// <summary>
    /// Starts signaled; a running callback resets it and sets it again when done, and Dispose waits
    /// on it.
    /// </summary>
    private readonly ManualResetEvent callbackIdle = new ManualResetEvent(true);
    private Timer timer;
    /// <summary>
    /// 0 or 1, swapped atomically so a callback that fires while another runs returns at once.
    /// </summary>
    private int refreshRunning;
    private bool disposed;
    /// <summary>
    /// Holds the last exception from a callback or from re-arming, since nothing may escape the
    /// timer thread.
    /// </summary>
    private Exception lastScheduleError;
    public OntologyServiceHost()
    { }
    /// <summary>
    /// The given action replaces the loop over all companies in each callback.
    /// </summary>
    internal OntologyServiceHost(Action scheduledAction)
    { this.scheduledAction = scheduledAction; }
    public void Start()
    {
        // Parsed before the lock, so an invalid environment value throws before any timer exists.
        var schedule = ConfiguredSchedule();
        lock (timerSync)
        {
            if (disposed)
                throw new ObjectDisposedException("OntologyServiceHost");
            // A second Start leaves the running timer untouched.
            if (timer != null) return;
            // Created disarmed; ScheduleNext arms it as one-shot and each callback re-arms it.
            timer = new Timer(_ => ScheduledCallback(), null,
                Timeout.Infinite,Timeout.Infinite);
            ScheduleNext(schedule);
        }
    }
    public IDictionary<string, object> RefreshOnce(
        string companyId,IDictionary<string,string> options)
    {
        // Sits outside the try, so an invalid option throws to the caller rather than becoming a
        // failure result.
        var request = ParseRequest(companyId, options);
        TelroNexSdkClient client = null;
        try
        {
            var config = ConnectorConfig.Load(ConnectorConfig.DefaultPath, companyId);
            client = new TelroNexSdkClient(config);
            client.Login();
            using (var store=new OntologyStore(config.CompanyId,
                OntologyPaths.ResolveDatabasePath(config.CompanyId)))
            {
                store.Initialize();
                var engine=new OntologyRefreshEngine(store,client.ReadOntologySource);
                // The request and store use the company id from the loaded config, not the
                // argument.
                request.CompanyId=config.CompanyId;
                var result=engine.Refresh(request);
                if(ResultText(result,"status")=="completed")
                {
                    // A date-to day becomes the last tick of that day in UTC; otherwise the
                    // request's as-of time is used. The window start is the date-from day at UTC
                    // midnight, or twelve months before that end.
                    var asOf=request.DateTo.HasValue
                        ? DateTime.SpecifyKind(request.DateTo.Value.Date.AddDays(1)
                            .AddTicks(-1),DateTimeKind.Utc)
                        : request.AsOfUtc;
                    var defaultFrom=request.DateFrom.HasValue
                        ? DateTime.SpecifyKind(request.DateFrom.Value.Date,DateTimeKind.Utc)
                        : asOf.AddMonths(-12);
                    result["intelligence"]=new OntologyIntelligenceMaterializer(store)
                        .Materialize(defaultFrom,asOf,asOf,
                            Convert.ToString(result["refreshRunId"],
                                CultureInfo.InvariantCulture));
                }
                return result;
            }
        }
        catch (OntologyRefreshBusyException ex)
        { return Failure("busy", ex); }
        catch (Exception ex)
        { return Failure("failed", ex); }
        finally { if (client != null) client.Logout(); }
    }
    /// <summary>
    /// Reads only the local store; a bad schedule setting throws here because nothing is caught.
    /// </summary>
    public IDictionary<string,object> Status(string companyId)
    {
        using(var store=new OntologyStore(companyId,
            OntologyPaths.ResolveDatabasePath(companyId)))
        {
            store.Initialize();
            // The reader throws, so status never reaches TelroNex.
            var engine=new OntologyRefreshEngine(store,command =>
                throw new InvalidOperationException(
                    "Ontology status must not read an TelroNex source."));
            var status=engine.Status();
            status["scheduleLocalTime"]=ScheduleText(ConfiguredSchedule());
            status["scheduleTimeZone"]="local";
            status["nextScheduledLocal"]=NextOccurrence(DateTime.Now,ConfiguredSchedule())
                .ToString("o",CultureInfo.InvariantCulture);
            return status;
        }
    }
    public bool TryExecute(IDictionary<string,object> command,
        out IDictionary<string,object> result)
    { return TryExecute(command, out result, false); }
    /// <summary>
    /// The public overload passes false, so the handler then gets no context for policy checks or
    /// command execution.
    /// </summary>
    internal bool TryExecute(IDictionary<string,object> command,
        out IDictionary<string,object> result,bool privateLocalAuthorized)
    {
        result=null;
        if(command==null) return false;
        object companyValue;
        object typeValue;
        var companyId=command.TryGetValue("companyId",out companyValue) && companyValue!=null
            ? Convert.ToString(companyValue,CultureInfo.InvariantCulture) : "";
        var type=command.TryGetValue("type",out typeValue) && typeValue!=null
            ? Convert.ToString(typeValue,CultureInfo.InvariantCulture) : "";
        // False means not handled: result stays null when the company or type is blank or the type
        // is not an ontology command.
        if(string.IsNullOrWhiteSpace(companyId)
            || string.IsNullOrWhiteSpace(type)
            || !OntologyCommandHandler.IsCommand(type)) return false;
        using(var store=new OntologyStore(companyId,
            OntologyPaths.ResolveDatabasePath(companyId)))
        {
            store.Initialize();
            // Can throw on a malformed or reversed range before the handler runs.
            EnsureRequestedMaterialization(command,type,store);
            var privilegedContext=privateLocalAuthorized
                ? new OntologyActionContext
                {
                    EnsureAllowed=commandType =>
                        CommandPolicy.EnsureAllowed(companyId,commandType),
                    ValidateCommand=actionCommand=>ExecuteControlledCommand(
                        companyId,actionCommand,true),
                    ExecuteCommand=actionCommand=>ExecuteControlledCommand(
                        companyId,actionCommand,false)
                }
                : null;
            var handler=new OntologyCommandHandler(
                companyId,
                store,
                refreshCommand=>RefreshOnce(companyId,ObjectOptions(refreshCommand)),
                () => DateTime.UtcNow,privilegedContext);
            return handler.TryExecute(command,out result);
        }
    }

    /// <summary>
    /// Acts only for intelligence reads that carry both fromUtc and toUtc, at top level or in
    /// payload, and skips ranges whose metrics are already materialized.
    /// </summary>
    private static void EnsureRequestedMaterialization(
        IDictionary<string,object> command,string type,OntologyStore store)
    {
        if(!IsIntelligenceRead(type)) return;
        object from;
        object to;
        if(!TryCommandValue(command,"fromUtc",out from)
            || !TryCommandValue(command,"toUtc",out to)) return;
        var fromUtc=ParseCommandUtc(from,"fromUtc");
        var toUtc=ParseCommandUtc(to,"toUtc");
        if(toUtc<fromUtc) throw new ArgumentException("toUtc must be on or after fromUtc.");
        if(store.HasMaterializedMetrics(fromUtc,toUtc)) return;
        new OntologyIntelligenceMaterializer(store).Materialize(
            fromUtc,toUtc,toUtc,
            "on-demand-"+DateTime.UtcNow.ToString(
                "yyyyMMddHHmmssfff",CultureInfo.InvariantCulture));
    }

    private static bool IsIntelligenceRead(string type)
    {
        // Ordinal match: the business overview or any type ending in "-intelligence".
        return type=="read-business-overview"
            || type.EndsWith("-intelligence",StringComparison.Ordinal);
    }

    private static bool TryCommandValue(
        IDictionary<string,object> command,string key,out object value)
    {
        // A top-level key wins over the same key in payload.
        if(command.TryGetValue(key,out value)) return true;
        object payload;
        IDictionary<string,object> payloadDictionary;
        if(command.TryGetValue("payload",out payload)
            && (payloadDictionary=payload as IDictionary<string,object>)!=null
            && payloadDictionary.TryGetValue(key,out value)) return true;
        value=null;
        return false;
    }

    private static DateTime ParseCommandUtc(object value,string name)
    {
        // A DateTime value skips text parsing; a bare yyyy-MM-dd text becomes midnight UTC for
        // fromUtc and the last tick of that day for toUtc.
        var text=value is DateTime? "" : Convert.ToString(
            value,CultureInfo.InvariantCulture).Trim();
        DateTime day;
        if(text.Length>0 && DateTime.TryParseExact(
            text,"yyyy-MM-dd",CultureInfo.InvariantCulture,
            DateTimeStyles.None,out day))
        {
            var utcDay=DateTime.SpecifyKind(day.Date,DateTimeKind.Utc);
            return name=="toUtc" ? utcDay.AddDays(1).AddTicks(-1) : utcDay;
        }
        DateTime parsed;
        if(value is DateTime) parsed=(DateTime)value;
        else if(!DateTime.TryParse(text,CultureInfo.InvariantCulture,
            DateTimeStyles.AdjustToUniversal|DateTimeStyles.AssumeUniversal,
            out parsed))
            throw new ArgumentException(name+" must be an ISO-8601 date/time.");
        // ToUniversalTime treats an Unspecified kind as local time.
        return parsed.Kind==DateTimeKind.Utc ? parsed : parsed.ToUniversalTime();
    }

    private static IDictionary<string,object> ExecuteControlledCommand(
        string companyId,IDictionary<string,object> source,bool validateOnly)
    {
        // Copied into a case-insensitive dictionary so the source is not changed; companyId is
        // then overwritten with the host's company.
        var command=new Dictionary<string,object>(StringComparer.OrdinalIgnoreCase);
        foreach(var item in source) command[item.Key]=item.Value;
        command["companyId"]=companyId;
        if(validateOnly) command["validateOnly"]=true;
        else command["verifyAfterSave"]=true;
        var type=Convert.ToString(command["type"],CultureInfo.InvariantCulture);
        // The policy check runs before any config load or login.
        CommandPolicy.EnsureAllowed(companyId,type);
        TelroNexSdkClient client=null;
        try
        {
            var config=ConnectorConfig.Load(ConnectorConfig.DefaultPath,companyId);
            client=new TelroNexSdkClient(config);
            client.Login();
            return new CommandExecutor(client,config).Execute(command);
        }
        finally { if(client!=null) client.Logout(); }
    }

    /// <summary>
    /// completed, partial and never-run map to 0, cancelled to 4, busy to 5, and anything else,
    /// including failed or a missing status, to 3.
    /// </summary>
    public static int ExitCode(IDictionary<string,object> result)
    {
        var status=ResultText(result,"status");
        if(status=="completed" || status=="partial" || status=="never-run") return 0;
        if(status=="cancelled") return 4;
        if(status=="busy") return 5;
        return 3;
    }
    public void Dispose()
    {
        Timer timerToDispose;
        lock (timerSync)
        {
            // Set under the lock so ScheduleNext can no longer re-arm the timer.
            disposed = true;
            timerToDispose = timer;
            timer = null;
        }
        if (timerToDispose != null)
        {
            using (var idle = new ManualResetEvent(false))
            {
                // The handle is signaled once queued callbacks have finished, then the idle event
                // covers a callback still running.
                timerToDispose.Dispose(idle);
                idle.WaitOne();
            }
        }
        callbackIdle.WaitOne();
        callbackIdle.Dispose();
    }
    /// <summary>
    /// With schedule 02:00, a now of 01:59 gives 02:00 today, while exactly 02:00 gives 02:00
    /// tomorrow, because equal counts as passed.
    /// </summary>
    internal static DateTime NextOccurrence(DateTime localNow, TimeSpan schedule)
    {
        var next = localNow.Date.Add(schedule);
        if (next <= localNow) next = next.AddDays(1);
        return next;
    }
    private void ScheduledCallback()
    {
        if (Interlocked.Exchange(ref refreshRunning, 1) == 1) return;
        callbackIdle.Reset();
        try
        {
            if (scheduledAction != null)
            {
                scheduledAction();
                return;
            }
            var companies = ConnectorConfig.ListCompanies(ConnectorConfig.DefaultPath);
            foreach (var company in companies)
            {
                // Inactive companies are skipped; failures inside RefreshOnce's try come back as
                // results, so the loop goes on to the next company.
                if (!company.Active) continue;
                RefreshOnce(company.CompanyId,
                    new Dictionary<string,string>{{"refresh-type","daily"}});
            }
        }
        catch (Exception ex) { lastScheduleError = ex; }
        finally
        {
            // The flag clears and the idle event is set before re-arming, and a re-arm error is
            // recorded rather than thrown.
            Interlocked.Exchange(ref refreshRunning, 0);
            callbackIdle.Set();
            try { ScheduleNext(); }
            catch (Exception ex) { lastScheduleError = ex; }
        }
    }
    internal void RunScheduledCallbackForTest()
    { ScheduledCallback(); }
    internal Exception LastScheduleError { get { return lastScheduleError; } }
    private void ScheduleNext()
    { ScheduleNext(ConfiguredSchedule()); }
    private void ScheduleNext(TimeSpan schedule)
    {
        lock (timerSync)
        {
            if (disposed || timer == null) return;
            var delay = NextOccurrence(DateTime.Now, schedule) - DateTime.Now;
            // At least 1 ms so Change never gets zero, and capped at int.MaxValue; the period
            // stays Infinite so the timer fires once.
            var milliseconds = Math.Max(1, (int)Math.Min(int.MaxValue,
                Math.Ceiling(delay.TotalMilliseconds)));
            timer.Change(milliseconds, Timeout.Infinite);
        }
    }

    private static TimeSpan ConfiguredSchedule()
    {
        var value = Environment.GetEnvironmentVariable(ScheduleEnvironmentVariable);
        if (string.IsNullOrWhiteSpace(value))
            value = DefaultScheduleLocalTime;
        TimeSpan schedule;
        // Requires exactly two-digit hours and minutes; a blank setting falls back to 02:00, and
        // anything else throws.
        if (!TimeSpan.TryParseExact(value.Trim(),"hh\\:mm",
            CultureInfo.InvariantCulture,out schedule)
            || schedule < TimeSpan.Zero
            || schedule >= TimeSpan.FromDays(1))
        {
            throw new ArgumentException(
                "TELRONEX_ONTOLOGY_REFRESH_LOCAL_TIME must use local 24-hour HH:mm format.");
        }
        return schedule;
    }

    private static string ScheduleText(TimeSpan value)
    {
        return value.ToString("hh\\:mm",CultureInfo.InvariantCulture);
    }

    internal static OntologyRefreshRequest ParseRequest(string companyId,IDictionary<string,string> options)
    {
        if (options == null) options = new Dictionary<string,string>();
        // Defaults: daily refresh, page size 500, overlap 3 days, as-of now in UTC.
        var request = new OntologyRefreshRequest { CompanyId = companyId,
            RefreshType = Option(options,"refresh-type","daily"),
            EntityId = Option(options,"entity-id",""),
            ItemCode = Option(options,"item-code",""),
            DocumentType = Option(options,"document",""),
            DocumentNo = Option(options,"doc-no",""),
            Workflow = Option(options,"workflow",""),
            PageSize = IntegerOption(options,"page-size",500),
            OverlapDays = IntegerOption(options,"overlap-days",3),
            AsOfUtc = DateTime.UtcNow, CancellationToken=CancellationToken.None };
        var source = Option(options, "source", "");
        if (!string.IsNullOrWhiteSpace(source))
        {
            // Comma-separated source names are trimmed and blanks dropped; without the option
            // SourceTypes stays unset.
            request.SourceTypes = new List<string>();
            foreach(var value in source.Split(','))
                if(!string.IsNullOrWhiteSpace(value)) request.SourceTypes.Add(value.Trim());
        }
        var from = Option(options,"date-from",""); var to = Option(options,"date-to","");
        if(!string.IsNullOrWhiteSpace(from)) request.DateFrom=ParseDate(from,"date-from");
        if(!string.IsNullOrWhiteSpace(to)) request.DateTo=ParseDate(to,"date-to");
        // Checked only when the key is given; an empty value falls back to 500, which passes.
        if (options.ContainsKey("page-size") && (request.PageSize < 1 || request.PageSize > 1000))
            throw new ArgumentException("--page-size must be from 1 through 1000.");
        if (options.ContainsKey("overlap-days") && (request.OverlapDays < 1
            || request.OverlapDays > 31))
            throw new ArgumentException("--overlap-days must be from 1 through 31.");
        OntologyRefreshPlanner.ValidateSyntax(request);
        return request;
    }

    private static DateTime ParseDate(string value,string name)
    {
        DateTime parsed;
        if(!DateTime.TryParseExact(value,"yyyy-MM-dd",CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal|DateTimeStyles.AdjustToUniversal,out parsed))
            throw new ArgumentException("--" + name + " must use yyyy-MM-dd format.");
        // Returned as midnight of the given day in UTC.
        return DateTime.SpecifyKind(parsed.Date,DateTimeKind.Utc);
    }

    private static int IntegerOption(IDictionary<string,string> options,string name,int fallback)
    {
        // A missing or empty value gives the fallback; a non-integer throws.
        var value = Option(options,name,""); if(value.Length==0) return fallback;
        int parsed; if(!int.TryParse(value,NumberStyles.Integer,CultureInfo.InvariantCulture,out parsed))
            throw new ArgumentException("--" + name + " must be an integer.");
        return parsed;
    }
    private static string Option(IDictionary<string,string> options,string name,string fallback)
    { string value; return options.TryGetValue(name,out value) && value != null ? value : fallback; }
    private static IDictionary<string,string> ObjectOptions(IDictionary<string,object> command)
    {
        var result=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
        // Top-level entries are copied first, so payload entries with the same name overwrite
        // them.
        CopyObjectOptions(result,command);
        object payload;
        IDictionary<string,object> payloadDictionary;
        if(command.TryGetValue("payload",out payload)
            && (payloadDictionary=payload as IDictionary<string,object>)!=null)
            CopyObjectOptions(result,payloadDictionary);
        return result;
    }

    private static void CopyObjectOptions(
        IDictionary<string,string> output,
        IDictionary<string,object> values)
    {
        // Maps camelCase command keys onto the dashed option names ParseRequest reads; other keys
        // keep their names.
        var aliases=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase){
            {"refreshType","refresh-type"},
            {"entityId","entity-id"},
            {"itemCode","item-code"},
            {"docNo","doc-no"},
            {"pageSize","page-size"},
            {"overlapDays","overlap-days"},
            {"dateFrom","date-from"},
            {"dateTo","date-to"}
        };
        foreach(var pair in values)
        {
            // Null values are skipped, and so is the payload entry, which ObjectOptions copies
            // separately.
            if(pair.Value==null || pair.Key=="payload") continue;
            string name;
            if(!aliases.TryGetValue(pair.Key,out name)) name=pair.Key;
            output[name]=Convert.ToString(pair.Value,CultureInfo.InvariantCulture);
        }
    }

    private static IDictionary<string, object> Failure(string status, Exception ex)
    { return new Dictionary<string, object> { {"ok",false},{"localOnly",true},{"status",status},{"errorType",ex.GetType().FullName},{"message",ex.Message} }; }
    private static string ResultText(IDictionary<string,object> values,string name)
    { object value; return values != null && values.TryGetValue(name,out value) && value != null ? Convert.ToString(value,CultureInfo.InvariantCulture).ToLowerInvariant() : ""; }
}
