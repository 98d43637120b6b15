/*
 * Wraps a JSON HTTP API for attendance, leave, timesheets, rosters, approvals, payslips and
 * notifications behind one client that keeps the sign-in session in a cookie container. Most
 * public calls go through SendAsync, which serializes an optional body as JSON, sends it on the
 * shared HttpClient and turns a non-success status into an HttpRequestException whose message
 * comes from ParseError. A 401 also expires the stored cookies. Read methods walk the returned
 * JsonDocument through accessors with per-field fallbacks and map it into result types, while
 * write methods use SendVoidAsync and drop the body. GetRawAsync repeats the same status handling
 * but returns the body text unparsed.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Linq;

namespace PridaLia.Desktop;

public sealed class TimeApiClient
{
    /// <summary>
    /// Read once when the type initializes: the environment variable overrides the built-in
    /// default, and trailing slashes are trimmed so that BaseUrl + "/" in the constructor ends in
    /// exactly one slash and relative paths such as "api/me" resolve beneath it.
    /// </summary>
    public static readonly string BaseUrl = (Environment.GetEnvironmentVariable("FINITETIME_URL")
        ?? "https://app.example").TrimEnd('/');

    /// <summary>
    /// One HttpClient serves every call; its handler holds _cookies, so cookies set by the login
    /// response are replayed on later requests.
    /// </summary>
    private readonly HttpClient _http;
    private readonly CookieContainer _cookies = new();

    public TimeApiClient()
    {
        // With UseCookies on, the handler stores Set-Cookie headers in _cookies; HasSession and
        // ClearSession inspect and expire that same container.
        var handler = new HttpClientHandler { CookieContainer = _cookies, UseCookies = true };
        // The 60-second timeout applies to each request; HttpClient reports a timeout as a
        // TaskCanceledException, which does not pass through ParseError.
        _http = new HttpClient(handler)
        {
            BaseAddress = new Uri(BaseUrl + "/"),
            Timeout = TimeSpan.FromSeconds(60),
        };
        // Every request asks for JSON, matching the parsing done in SendAsync.
        _http.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        // Identify the client.
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("FiniteTime-Windows/1.0.0");
    }

    /// <summary>
    /// True only when the container holds a cookie named ft_session with a non-empty value for the
    /// base URL; once ClearSession has marked the cookies expired, GetCookies stops returning them
    /// and this turns false.
    /// </summary>
    public bool HasSession =>
        _cookies.GetCookies(new Uri(BaseUrl)).Cast<Cookie>()
            .Any(c => c.Name == "ft_session" && !string.IsNullOrEmpty(c.Value));

    public void ClearSession()
    {
        // Marks each cookie for the base URL as expired, so the handler stops sending it and
        // HasSession reports no session.
        foreach (Cookie c in _cookies.GetCookies(new Uri(BaseUrl)))
            c.Expired = true;
    }

    // ---- Auth ----

    public async Task<TimeUser> LoginAsync(string email, string password)
    {
        using JsonDocument doc = await SendAsync(HttpMethod.Post, "api/login",
            new { email = email.Trim(), password });
        // If the response has no user property, a default JsonElement goes to ParseUser, and the
        // trimmed sign-in email serves as the fallback.
        JsonElement root = doc.RootElement;
        return ParseUser(root.TryGetProperty("user", out var u) ? u : default, email.Trim());
    }

    public async Task<TimeUser> MeAsync()
    {
        using JsonDocument doc = await SendAsync(HttpMethod.Get, "api/me");
        // A successful response that lacks a user property is treated as a lapsed session, the
        // same exception ParseUser raises when the email is missing.
        if (!doc.RootElement.TryGetProperty("user", out var u))
            throw new SessionExpiredException("Please sign in to continue.");
        // With an empty fallback, a user object that has no email also ends in
        // SessionExpiredException.
        return ParseUser(u, "");
    }

    /// <summary>
    /// Email is the one required field: name falls back to the email, role to "member", the manager
    /// flag to false and org to an empty string.
    /// </summary>
    private static TimeUser ParseUser(JsonElement u, string fallbackEmail)
    {
        string email = u.Str("email", fallbackEmail);
        // The literal text "null" is rejected just like a blank email.
        if (string.IsNullOrWhiteSpace(email) || email == "null")
            throw new SessionExpiredException("Please sign in to continue.");
        return new TimeUser(
            email,
            u.Str("name", email),
            u.Str("role", "member"),
            u.Bool("is_manager", false),
            u.Str("org", ""));
    }

    // ---- Attendance ----

    public async Task<TodayStatus> TodayAsync()
    {
        using JsonDocument doc = await SendAsync(HttpMethod.Get, "api/attendance/today");
        JsonElement root = doc.RootElement;
        // Stays null when punch is missing, null or anything other than an object.
        Punch? punch = null;
        if (root.TryGetProperty("punch", out JsonElement p) && p.ValueKind == JsonValueKind.Object)
        {
            punch = new Punch(
                p.Str("status", ""),
                p.NullableDouble("clock_in"),
                p.NullableDouble("clock_out"),
                p.Int("total_minutes", 0),
                p.Str("project_name", ""),
                p.Str("task", ""));
        }
        // The shift name is empty unless shift is an object.
        string shift = root.TryGetProperty("shift", out JsonElement s) && s.ValueKind == JsonValueKind.Object
            ? s.Str("name", "")
            : "";
        // day_minutes wins whenever the key exists, even with value 0; only when it is absent is
        // today_minutes read. For example {"day_minutes":0,"today_minutes":90} yields 0.
        int dayMinutes = root.TryGetProperty("day_minutes", out _)
            ? root.Int("day_minutes", 0)
            : root.Int("today_minutes", 0);

        // Unified flags: top-level on the punch response, or nested on the punch
        // row (the status endpoint nests them). Read whichever is present.
        bool Flag(string name) =>
            root.Bool(name, false) || (punch != null && p.Bool(name, false));

        // Each flag is true if set at the top level or on the punch row; p is only read when punch
        // is non-null, which means p was assigned as an object above.
        return new TodayStatus(punch, shift, dayMinutes, Flag("late"), Flag("early_out"), Flag("undertime"));
    }

    public async Task<IReadOnlyList<Project>> ProjectsAsync()
    {
        using JsonDocument doc = await SendAsync(HttpMethod.Get, "api/projects");
        // A missing or non-array projects property yields an empty list rather than an error.
        var result = new List<Project>();
        if (doc.RootElement.TryGetProperty("projects", out JsonElement arr) &&
            arr.ValueKind == JsonValueKind.Array)
        {
            foreach (JsonElement e in arr.EnumerateArray())
            {
                // Ids are kept as strings, and ClockInAsync sends such a string back as the
                // project value.
                result.Add(new Project(
                    e.IdString("id"),
                    e.Str("name", ""),
                    e.Str("project_code", "")));
            }
        }
        return result;
    }

    /// <summary>
    /// The body carries the project id as given, the task, and an always-empty note.
    /// </summary>
    public Task ClockInAsync(string projectId, string task) =>
        SendVoidAsync(HttpMethod.Post, "api/attendance/clock-in", new { project = projectId, task, note = "" });

    /// <summary>
    /// new { } serializes to "{}", so the POST still carries a JSON body.
    /// </summary>
    public Task ClockOutAsync() =>
        SendVoidAsync(HttpMethod.Post, "api/attendance/clock-out", new { });

    // ---- Leave ----

    public async Task<LeaveData> LeaveAsync()
    {
        using JsonDocument doc = await SendAsync(HttpMethod.Get, "api/leave");
        JsonElement root = doc.RootElement;

        var leaves = new List<LeaveItem>();
        if (root.TryGetProperty("leave", out JsonElement lv) && lv.ValueKind == JsonValueKind.Array)
        {
            foreach (JsonElement e in lv.EnumerateArray())
            {
                // Status defaults to "pending" when the row omits it.
                leaves.Add(new LeaveItem(
                    e.IdString("id"),
                    e.Str("leave_type", ""),
                    e.Str("start_date", ""),
                    e.Str("end_date", ""),
                    e.Dbl("days", 0),
                    e.Str("status", "pending"),
                    e.Str("reason", "")));
            }
        }

        var balances = new List<LeaveBalance>();
        if (root.TryGetProperty("balances", out JsonElement bals) && bals.ValueKind == JsonValueKind.Array)
        {
            foreach (JsonElement e in bals.EnumerateArray())
            {
                balances.Add(new LeaveBalance(
                    e.Str("type", ""),
                    e.Dbl("allocation", 0),
                    e.Dbl("used", 0),
                    e.Dbl("available", 0)));
            }
        }

        // Entries are added in server order; a JSON null becomes an empty string.
        var types = new List<string>();
        if (root.TryGetProperty("types", out JsonElement ts) && ts.ValueKind == JsonValueKind.Array)
        {
            foreach (JsonElement e in ts.EnumerateArray())
                types.Add(e.GetString() ?? "");
        }
        // With no types from the server (missing or empty array), the choices fall back to the
        // balance types, in balance order.
        if (types.Count == 0)
            types = balances.Select(b => b.Type).ToList();

        var ineligible = new List<string>();
        if (root.TryGetProperty("ineligible", out JsonElement inl) && inl.ValueKind == JsonValueKind.Array)
        {
            foreach (JsonElement e in inl.EnumerateArray())
            {
                string? v = e.GetString();
                // Unlike types, null or empty entries are dropped here.
                if (!string.IsNullOrEmpty(v)) ineligible.Add(v);
            }
        }

        return new LeaveData(leaves, balances, types, ineligible);
    }

    // ---- Setup ----

    public async Task<SetupStatus> SetupStatusAsync()
    {
        using JsonDocument doc = await SendAsync(HttpMethod.Get, "api/setup/status");
        JsonElement r = doc.RootElement;
        // Each count defaults to 0 when the key is absent.
        return new SetupStatus(
            r.Int("employees", 0),
            r.Int("projects", 0),
            r.Int("shifts", 0),
            r.Int("holidays", 0),
            r.Int("leave_types", 0),
            r.Int("geofences", 0));
    }

    /// <summary>
    /// The action string is forwarded unchanged as the only body field.
    /// </summary>
    public Task SampleDataAsync(string action) =>
        SendVoidAsync(HttpMethod.Post, "api/setup/sample-data", new { action });

    // ---- ERP integration ----

    public async Task<ErpStatus> ErpStatusAsync()
    {
        using JsonDocument doc = await SendAsync(HttpMethod.Get, "api/erp/status");
        JsonElement r = doc.RootElement;
        // connected defaults to false, so a response without it reads as disconnected; reason is
        // empty unless the server supplies one.
        return new ErpStatus(
            r.Str("hub", "FiniteERP"),
            r.Bool("connected", false),
            r.Int("employees", 0),
            r.Int("projects", 0),
            r.Int("latency_ms", 0),
            r.Str("reason", ""));
    }

    public Task CreateLeaveAsync(string type, string start, string end, string reason,
        bool halfDay = false, double hours = 0)
    {
        // A dictionary is used so that optional keys can be left out entirely instead of being
        // sent as false or 0.
        var body = new Dictionary<string, object>
        {
            ["leave_type"] = type, ["start_date"] = start, ["end_date"] = end, ["reason"] = reason,
        };
        if (halfDay) body["half_day"] = true;
        // Zero or negative hours are omitted, e.g. hours 0 sends only the four base fields.
        if (hours > 0) body["hours"] = hours;
        return SendVoidAsync(HttpMethod.Post, "api/leave", body);
    }

    /// <summary>
    /// Posts {"id": id}; the leave row id is the one parsed by LeaveAsync.
    /// </summary>
    public Task CancelLeaveAsync(long id) =>
        SendVoidAsync(HttpMethod.Post, "api/leave/cancel", new { id });

    // ---- Timesheet ----

    public async Task<TimesheetWeek> TimesheetAsync()
    {
        using JsonDocument doc = await SendAsync(HttpMethod.Get, "api/timesheet");
        JsonElement root = doc.RootElement;

        // ts becomes a default (Undefined) element when timesheet is missing or not an object, and
        // every later read of ts checks its ValueKind first.
        JsonElement ts = root.TryGetProperty("timesheet", out JsonElement tsx) && tsx.ValueKind == JsonValueKind.Object
            ? tsx
            : default;

        var raw = new List<TimesheetLine>();
        var full = new List<TimesheetLineFull>();
        // Each line feeds two lists: raw for the per-project summary and full for the editable
        // rows with ids, dates and tasks.
        if (root.TryGetProperty("lines", out JsonElement lines) && lines.ValueKind == JsonValueKind.Array)
        {
            foreach (JsonElement e in lines.EnumerateArray())
            {
                // Lines without a project name group together under "-".
                raw.Add(new TimesheetLine(e.Str("project_name", "-"), e.Dbl("hours", 0)));
                full.Add(new TimesheetLineFull(
                    e.LongId("id"),
                    e.Str("project_name", "-"),
                    e.Str("task", ""),
                    e.Str("work_date", ""),
                    e.Dbl("hours", 0)));
            }
        }

        // The API may return several rows for the same project + date; aggregate by
        // project (summed) so the weekly summary is not duplicated.
        IReadOnlyList<TimesheetLine> grouped = raw
            .GroupBy(l => l.ProjectName)
            .Select(g => new TimesheetLine(g.Key, g.Sum(x => x.Hours)))
            .OrderByDescending(l => l.Hours)
            .ToList();

        // Day strings keep server order; a JSON null becomes an empty string.
        var days = new List<string>();
        if (root.TryGetProperty("days", out JsonElement ds) && ds.ValueKind == JsonValueKind.Array)
        {
            foreach (JsonElement e in ds.EnumerateArray())
                days.Add(e.GetString() ?? "");
        }

        // The top-level week_start wins; the timesheet's own week_start is only the fallback, and
        // the empty string is used when neither exists.
        string weekStart = root.Str("week_start", ts.ValueKind == JsonValueKind.Object ? ts.Str("week_start", "") : "");
        // Status reads "draft" when there is no timesheet object.
        string status = ts.ValueKind == JsonValueKind.Object ? ts.Str("status", "draft") : "draft";
        // The server total wins when the timesheet has total_hours; otherwise the grouped sum is
        // used, e.g. lines A 4, A 3.5, B 2 give groups A 7.5 and B 2 and a total of 9.5.
        double total = ts.ValueKind == JsonValueKind.Object && ts.TryGetProperty("total_hours", out _)
            ? ts.Dbl("total_hours", 0)
            : grouped.Sum(l => l.Hours);

        return new TimesheetWeek(weekStart, status, total, grouped, full, days);
    }

    /// <summary>
    /// The anonymous type takes the parameter names as keys, so the body is {weekStart, projectId,
    /// task, date, hours}.
    /// </summary>
    public Task AddTimesheetLineAsync(string weekStart, int projectId, string task, string date, double hours) =>
        SendVoidAsync(HttpMethod.Post, "api/timesheet/line",
            new { weekStart, projectId, task, date, hours });

    /// <summary>
    /// The id is the one read into TimesheetLineFull by TimesheetAsync.
    /// </summary>
    public Task DeleteTimesheetLineAsync(long id) =>
        SendVoidAsync(HttpMethod.Post, "api/timesheet/line/delete", new { id });

    /// <summary>
    /// Posts only the week start.
    /// </summary>
    public Task SubmitTimesheetAsync(string weekStart) =>
        SendVoidAsync(HttpMethod.Post, "api/timesheet/submit", new { weekStart });

    /// <summary>
    /// Posts only the target week start.
    /// </summary>
    public Task CopyLastWeekAsync(string weekStart) =>
        SendVoidAsync(HttpMethod.Post, "api/timesheet/copy", new { weekStart });

    // ---- Team roster & Team Month grid ----

    private static List<EmpRef> ParseEmps(JsonElement root, string key)
    {
        // Shared by RosterAsync and TeamMonthAsync; a missing or non-array key gives an empty
        // list.
        var list = new List<EmpRef>();
        if (root.TryGetProperty(key, out JsonElement arr) && arr.ValueKind == JsonValueKind.Array)
        {
            foreach (JsonElement e in arr.EnumerateArray())
            {
                string name = e.Str("name", "");
                // The name falls back to the email, so it is blank only when both are.
                if (name.Length == 0) name = e.Str("email", "");
                list.Add(new EmpRef(name, e.Str("email", "")));
            }
        }
        return list;
    }

    public async Task<RosterData> RosterAsync(string? start, int days = 7)
    {
        // start is added only when non-null, e.g. RosterAsync(null) requests api/roster?days=7.
        string path = "api/roster?days=" + days + (start != null ? "&start=" + start : "");
        using JsonDocument doc = await SendAsync(HttpMethod.Get, path);
        JsonElement root = doc.RootElement;

        var shifts = new List<RosterShift>();
        // Shifts give id and name pairs, which are the ids the grid cells refer to.
        if (root.TryGetProperty("shifts", out JsonElement shArr) && shArr.ValueKind == JsonValueKind.Array)
            foreach (JsonElement e in shArr.EnumerateArray())
                shifts.Add(new RosterShift(e.LongId("id"), e.Str("name", "")));

        var dates = new List<string>();
        if (root.TryGetProperty("dates", out JsonElement dArr) && dArr.ValueKind == JsonValueKind.Array)
            foreach (JsonElement e in dArr.EnumerateArray())
                dates.Add(e.GetString() ?? "");

        // grid: email (lowercased) -> date (YYYY-MM-DD) -> shift id (cell value).
        var grid = new Dictionary<string, Dictionary<string, string>>();
        // Each property of grid is one employee, whose value is an object keyed by date.
        if (root.TryGetProperty("grid", out JsonElement gridEl) && gridEl.ValueKind == JsonValueKind.Object)
        {
            foreach (JsonProperty emp in gridEl.EnumerateObject())
            {
                var byDate = new Dictionary<string, string>();
                foreach (JsonProperty cell in emp.Value.EnumerateObject())
                    byDate[cell.Name] = cell.Value.ValueKind == JsonValueKind.String
                        ? cell.Value.GetString() ?? ""
                        : cell.Value.GetRawText();
                // Keys are lowercased, so two emails differing only in case collapse and the later
                // one wins.
                grid[emp.Name.ToLowerInvariant()] = byDate;
            }
        }

        var defaults = new Dictionary<string, long>();
        // Only numeric values that fit in a long are kept; every other default is skipped.
        if (root.TryGetProperty("defaults", out JsonElement defEl) && defEl.ValueKind == JsonValueKind.Object)
            foreach (JsonProperty d in defEl.EnumerateObject())
                if (d.Value.ValueKind == JsonValueKind.Number && d.Value.TryGetInt64(out long sid))
                    defaults[d.Name.ToLowerInvariant()] = sid;

        return new RosterData(
            root.Str("start", ""),
            dates,
            shifts,
            ParseEmps(root, "employees"),
            grid,
            defaults);
    }

    /// <summary>
    /// With off set, shiftId is ignored and the body is {email, date, off: true}; the cast to
    /// object lets the two anonymous types share one conditional expression.
    /// </summary>
    public Task SetRosterCellAsync(string email, string date, long shiftId, bool off = false) =>
        SendVoidAsync(HttpMethod.Post, "api/roster",
            off ? new { email, date, off = true } : (object)new { email, date, shift_id = shiftId });

    /// <summary>
    /// Sends the start and end strings as given.
    /// </summary>
    public Task RosterAutoFillAsync(string start, string end) =>
        SendVoidAsync(HttpMethod.Post, "api/roster/auto-fill", new { start, end });

    public async Task<TeamMonth> TeamMonthAsync(string month)
    {
        using JsonDocument doc = await SendAsync(HttpMethod.Get, "api/team/month?month=" + month);
        JsonElement root = doc.RootElement;

        // DateOnly.Parse throws when first is missing or malformed, failing the whole call; first
        // fixes the year and month that every local helper below checks against.
        DateOnly first = DateOnly.Parse(root.Str("first", ""), System.Globalization.CultureInfo.InvariantCulture);
        int dim = root.Int("days_in_month", 0);

        // Week-off day-of-week set (0=Mon..6=Sun).
        var weekOff = new HashSet<int>();
        // Indices use 0 for Monday through 6 for Sunday.
        if (root.TryGetProperty("weekoff", out JsonElement woe) && woe.ValueKind == JsonValueKind.Array)
            foreach (JsonElement d in woe.EnumerateArray())
                if (d.TryGetInt32(out int dw)) weekOff.Add(dw);
        var holOff = new HashSet<int>();
        // Converts .NET DayOfWeek (Sunday = 0) to that index: Monday 1 → 0, Saturday 6 → 5, Sunday
        // → 6; holOff then holds days of the month, not weekdays.
        for (int day = 1; day <= dim; day++)
        {
            var d = new DateOnly(first.Year, first.Month, day);
            if (weekOff.Contains(d.DayOfWeek == DayOfWeek.Sunday ? 6 : (int)d.DayOfWeek - 1)) holOff.Add(day);
        }
        // Holiday keys are dates; only those in the current month are added, through DayOfMonth.
        if (root.TryGetProperty("holidays", out JsonElement hol) && hol.ValueKind == JsonValueKind.Object)
            foreach (JsonProperty p in hol.EnumerateObject())
            {
                int? hd = DayOfMonth(p.Name);
                if (hd != null) holOff.Add(hd.Value);
            }

        var employees = ParseEmps(root, "employees");

        // Per-employee extra days off (the API's off_overrides).
        var overrides = new Dictionary<string, HashSet<int>>();
        // Per-email sets of extra off days, keyed in lowercase; dates outside the month are
        // dropped.
        if (root.TryGetProperty("off_overrides", out JsonElement oo) && oo.ValueKind == JsonValueKind.Object)
            foreach (JsonProperty o in oo.EnumerateObject())
            {
                var set = new HashSet<int>();
                if (o.Value.ValueKind == JsonValueKind.Array)
                    foreach (JsonElement dEl in o.Value.EnumerateArray())
                        if (DayOfMonth(dEl.GetString() ?? "") is int ovDay) set.Add(ovDay);
                overrides[o.Name.ToLowerInvariant()] = set;
            }

        var cells = new Dictionary<string, Dictionary<int, string>>();
        // Leave marks "H" when half_day equals 1 and "L" otherwise; this runs before the remote
        // pass, and MarkCell keeps the first mark, so leave wins on a day covered by both.
        if (root.TryGetProperty("leave", out JsonElement lv) && lv.ValueKind == JsonValueKind.Array)
            foreach (JsonElement r in lv.EnumerateArray())
                MarkRange(r, (x) => x.Int("half_day", 0) == 1 ? "H" : "L");

        // Remote marks "W" for kind "wfh" and "O" for any other kind.
        if (root.TryGetProperty("remote", out JsonElement rm) && rm.ValueKind == JsonValueKind.Array)
            foreach (JsonElement r in rm.EnumerateArray())
                MarkRange(r, (x) => x.Str("kind", "") == "wfh" ? "W" : "O");

        // Days off per person: org holidays and week-offs plus personal overrides.
        var offMap = new Dictionary<string, HashSet<int>>();
        // Each listed employee gets a copy of holOff, widened by their overrides; overrides for
        // emails not in employees are not carried into offMap.
        foreach (EmpRef emp in employees)
        {
            string key = emp.Email.ToLowerInvariant();
            var set = new HashSet<int>(holOff);
            if (overrides.TryGetValue(key, out HashSet<int>? ov)) set.UnionWith(ov);
            offMap[key] = set;
        }

        return new TeamMonth(
            root.Str("month", ""),
            dim,
            root.Str("first", ""),
            employees,
            cells,
            offMap);

        // Parse "YYYY-MM-DD" into the month's day-of-month (1-based), when it falls in it.
        int? DayOfMonth(string iso)
        {
            // Only the first ten characters are parsed, so a timestamp still yields its date part;
            // dates in other months return null.
            if (DateOnly.TryParse(iso.Length >= 10 ? iso[..10] : iso, System.Globalization.CultureInfo.InvariantCulture, out DateOnly d)
                && d.Year == first.Year && d.Month == first.Month)
                return d.Day;
            return null;
        }

        void MarkCell(string email, int day, string m)
        {
            // Keys are lowercased to match the grid, override and offMap keys.
            string key = email.ToLowerInvariant();
            if (!cells.TryGetValue(key, out Dictionary<int, string>? row))
            {
                row = new Dictionary<int, string>();
                cells[key] = row;
            }
            // The first mark for a day is kept and later ones are ignored.
            if (!row.ContainsKey(day)) row[day] = m;
        }

        // Expand a leave/remote request's [start,end] into the month's cells.
        void MarkRange(JsonElement r, Func<JsonElement, string> mark)
        {
            // A request whose start or end date cannot be parsed is skipped whole.
            if (!DateOnly.TryParse(r.Str("start_date", ""), System.Globalization.CultureInfo.InvariantCulture, out DateOnly s)) return;
            if (!DateOnly.TryParse(r.Str("end_date", ""), System.Globalization.CultureInfo.InvariantCulture, out DateOnly e)) return;
            // The range is clamped to the month, e.g. a request from the 28th of the previous
            // month to the 3rd marks days 1 to 3 only.
            DateOnly last = new DateOnly(first.Year, first.Month, dim);
            if (s < first) s = first;
            for (DateOnly d = s; d <= e && d <= last; d = d.AddDays(1))
                if (d.Year == first.Year && d.Month == first.Month)
                    MarkCell(r.Str("email", ""), d.Day, mark(r));
        }
    }

    // ---- Payslip ----

    public async Task<Payslip> PayslipAsync()
    {
        using JsonDocument doc = await SendAsync(HttpMethod.Get, "api/payslip");
        JsonElement r = doc.RootElement;
        // Without a slip object the amounts are 0 and the slip strings are empty, while period and
        // worked_minutes are still read from the root.
        bool hasSlip = r.TryGetProperty("slip", out JsonElement s) && s.ValueKind == JsonValueKind.Object;

        return new Payslip(
            r.Str("period", ""),
            hasSlip,
            hasSlip ? s.Str("slip_no", "") : "",
            hasSlip ? s.Dbl("gross_pay", 0) : 0,
            hasSlip ? s.Dbl("deductions", 0) : 0,
            hasSlip ? s.Dbl("net_pay", 0) : 0,
            hasSlip ? s.Str("status", "") : "",
            r.Int("worked_minutes", 0));
    }

    // ---- Notifications ----

    public async Task<IReadOnlyList<AlertItem>> AlertsAsync()
    {
        using JsonDocument doc = await SendAsync(HttpMethod.Get, "api/notifications");
        var list = new List<AlertItem>();
        // A missing or non-array items property gives an empty list.
        if (doc.RootElement.TryGetProperty("items", out JsonElement arr) &&
            arr.ValueKind == JsonValueKind.Array)
        {
            foreach (JsonElement e in arr.EnumerateArray())
            {
                list.Add(new AlertItem(
                    e.Str("kind", ""),
                    e.Str("title", ""),
                    e.Dbl("at", 0),
                    e.Str("status", ""),
                    e.Bool("unread", false)));
            }
        }
        return list;
    }

    public async Task<ReportsData> ReportsAsync()
    {
        using JsonDocument doc = await SendAsync(HttpMethod.Get, "api/reports/analytics");
        JsonElement r = doc.RootElement;

        var rows = new List<ReportRow>();
        if (r.TryGetProperty("rows", out JsonElement arr) && arr.ValueKind == JsonValueKind.Array)
        {
            foreach (JsonElement e in arr.EnumerateArray())
            {
                string name = e.Str("name", "");
                // Rows without a name fall back to the email.
                if (string.IsNullOrEmpty(name)) name = e.Str("email", "");
                rows.Add(new ReportRow(
                    name,
                    e.Int("present", 0),
                    e.Int("absent", 0),
                    e.Int("late", 0),
                    e.Dbl("avg_hours", 0),
                    e.Dbl("punctuality", 0)));
            }
        }

        return new ReportsData(
            r.Str("period", ""),
            r.Dbl("attendance_pct", 0),
            r.Dbl("absenteeism_pct", 0),
            r.Dbl("punctuality_pct", 0),
            r.Int("total_leave_days", 0),
            r.Dbl("total_worked_hours", 0),
            r.Dbl("total_ot_hours", 0),
            r.Int("employees", 0),
            rows);
    }

    // ---- Approvals & Team ----

    // Display name for a person on an approval item.
    internal static string DisplayName(JsonElement r)
    {
        // Falls back to the email when employee_name is empty or missing.
        string n = r.Str("employee_name", "");
        return n.Length > 0 ? n : r.Str("email", "");
    }

    // 8 → "8", 7.5 → "7.5" (invariant).
    internal static string FormatNumber(double v) =>
        v == Math.Floor(v)
            ? ((long)v).ToString()
            : v.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture);

    // Server route base for each approval kind (decide = base + "/approve"|"/reject",
    // body {id, reason?}).
    public async Task<IReadOnlyList<ApprovalItem>> ApprovalsAsync()
    {
        using JsonDocument doc = await SendAsync(HttpMethod.Get, "api/approvals");
        JsonElement root = doc.RootElement;
        var list = new List<ApprovalItem>();

        // Kinds whose key is missing or not an array add nothing; the list follows the order of
        // the add calls below, not the order of keys in the response.
        void add(string key, Func<JsonElement, ApprovalItem> f)
        {
            if (root.TryGetProperty(key, out JsonElement arr) && arr.ValueKind == JsonValueKind.Array)
                foreach (JsonElement r in arr.EnumerateArray()) list.Add(f(r));
        }

        // Each item carries a kind code, a display label, the id, the person, a one-line summary
        // and the route base that DecideApprovalAsync extends.
        add("timesheets", r => new ApprovalItem(
            "timesheet", "Timesheet", r.LongId("id"), DisplayName(r),
            $"Week of {r.Str("week_start", "")} · {FormatNumber(r.Dbl("total_hours", 0))} h", "api/timesheet"));
        add("leave", r => new ApprovalItem(
            "leave", "Leave", r.LongId("id"), DisplayName(r),
            $"{r.Str("leave_type", "")} · {r.Str("start_date", "")} → {r.Str("end_date", "")} · {FormatNumber(r.Dbl("days", 0))}d",
            "api/leave"));
        add("regularizations", r => new ApprovalItem(
            "regularize", "Correction", r.LongId("id"), DisplayName(r),
            "Attendance correction · " + r.Str("work_date", ""), "api/regularize"));
        add("remote", r => new ApprovalItem(
            "remote", "Remote", r.LongId("id"), DisplayName(r),
            $"{r.Str("kind", "")} · {r.Str("start_date", "")} → {r.Str("end_date", "")}", "api/remote"));
        add("weekend_work", r => new ApprovalItem(
            "weekend", "Weekend work", r.LongId("id"), DisplayName(r),
            "Work on " + r.Str("work_date", ""), "api/attendance"));
        // Two-party swaps name the counterparty; every other swap kind shows from → to names.
        add("shift_swaps", r => new ApprovalItem(
            "swap", "Shift swap", r.LongId("id"), DisplayName(r),
            r.Str("swap_kind", "") == "twoparty"
                ? "Swap with " + r.Str("counterparty_name", "") + " · " + r.Str("work_date", "")
                : $"{r.Str("from_name", "")} → {r.Str("to_name", "")} · {r.Str("work_date", "")}",
            "api/shift-swaps"));
        add("encashments", r => new ApprovalItem(
            "encash", "Encashment", r.LongId("id"), DisplayName(r),
            "Encash " + FormatNumber(r.Dbl("days", 0)) + "d " + r.Str("leave_type", ""), "api/encashments"));

        return list;
    }

    /// <summary>
    /// reason is always sent, as an empty string when omitted, e.g. ("api/leave", 5, false) posts
    /// {"id":5,"reason":""} to api/leave/reject.
    /// </summary>
    public Task DecideApprovalAsync(string endpointBase, long id, bool approve, string reason = "") =>
        SendVoidAsync(HttpMethod.Post, endpointBase + (approve ? "/approve" : "/reject"), new { id, reason });

    // ---- Push notifications ----

    // Register/refresh this device's push target id with the server.
    public Task RegisterPushTargetAsync(string targetId) =>
        SendVoidAsync(HttpMethod.Post, "api/push/register-device", new { targetId, platform = "windows" });
    /// <summary>
    /// Any failure, including network errors and HTTP errors, reads as false; a 401 still clears
    /// the session inside SendAsync before the catch.
    /// </summary>
    public async Task<bool> NativePushConfiguredAsync()
    {
        try { using JsonDocument doc = await SendAsync(HttpMethod.Get, "api/push/key"); return doc.RootElement.Bool("native", false); }
        catch { return false; }
    }

    public async Task<IReadOnlyList<Announcement>> AnnouncementsAsync()
    {
        using JsonDocument doc = await SendAsync(HttpMethod.Get, "api/announcements");
        var list = new List<Announcement>();
        // A missing or non-array announcements property gives an empty list.
        if (doc.RootElement.TryGetProperty("announcements", out JsonElement arr) &&
            arr.ValueKind == JsonValueKind.Array)
        {
            foreach (JsonElement e in arr.EnumerateArray())
                list.Add(new Announcement(e.LongId("id"), e.Str("title", ""), e.Str("body", ""), e.Str("created_by", "")));
        }
        return list;
    }

    // ---- Optional Holidays ----

    public async Task<(IReadOnlyList<OptionalHoliday> Items, int Quota, int Remaining)> OptionalHolidaysAsync()
    {
        using JsonDocument doc = await SendAsync(HttpMethod.Get, "api/holidays/optional");
        JsonElement r = doc.RootElement;
        var list = new List<OptionalHoliday>();
        if (r.TryGetProperty("optional", out JsonElement arr) && arr.ValueKind == JsonValueKind.Array)
            foreach (JsonElement e in arr.EnumerateArray())
                list.Add(new OptionalHoliday(e.LongId("id"), e.Str("date", ""), e.Str("name", ""), e.Bool("picked", false)));
        // quota and remaining default to 0 when absent.
        return (list, r.Int("quota", 0), r.Int("remaining", 0));
    }
    /// <summary>
    /// Pick and unpick post the optional holiday id read by OptionalHolidaysAsync.
    /// </summary>
    public Task PickHolidayAsync(long id) => SendVoidAsync(HttpMethod.Post, "api/holidays/pick", new { id });
    public Task UnpickHolidayAsync(long id) => SendVoidAsync(HttpMethod.Post, "api/holidays/unpick", new { id });

    // ---- Remote work (WFH / on-site) ----

    public async Task<IReadOnlyList<RemoteRequest>> RemoteRequestsAsync()
    {
        using JsonDocument doc = await SendAsync(HttpMethod.Get, "api/remote");
        var list = new List<RemoteRequest>();
        JsonElement root = doc.RootElement;
        // The remote array is preferred, requests is the fallback, and otherwise the element stays
        // default, so the ValueKind check below leaves the list empty.
        JsonElement arr = root.TryGetProperty("remote", out JsonElement rm) && rm.ValueKind == JsonValueKind.Array
            ? rm
            : root.TryGetProperty("requests", out JsonElement rq) && rq.ValueKind == JsonValueKind.Array ? rq : default;
        if (arr.ValueKind == JsonValueKind.Array)
        {
            foreach (JsonElement e in arr.EnumerateArray())
                list.Add(new RemoteRequest(e.LongId("id"), e.Str("kind", ""), e.Str("start_date", ""),
                    e.Str("end_date", ""), e.Str("status", "pending"), e.Str("reason", "")));
        }
        return list;
    }

    /// <summary>
    /// Body keys are start and end, while rows read back use start_date and end_date.
    /// </summary>
    public Task CreateRemoteAsync(string kind, string start, string end, string reason) =>
        SendVoidAsync(HttpMethod.Post, "api/remote", new { kind, start, end, reason });

    // ---- Attendance regularization ----

    public async Task<IReadOnlyList<RegularizeRequest>> RegularizationsAsync()
    {
        using JsonDocument doc = await SendAsync(HttpMethod.Get, "api/regularize");
        var list = new List<RegularizeRequest>();
        // requested_in and requested_out are read as numbers and default to 0.
        if (doc.RootElement.TryGetProperty("requests", out JsonElement arr) && arr.ValueKind == JsonValueKind.Array)
            foreach (JsonElement e in arr.EnumerateArray())
                list.Add(new RegularizeRequest(e.LongId("id"), e.Str("work_date", ""),
                    e.Dbl("requested_in", 0), e.Dbl("requested_out", 0),
                    e.Str("status", "pending"), e.Str("reason", "")));
        return list;
    }

    /// <summary>
    /// Parameters are renamed to the snake_case keys work_date, in_time and out_time.
    /// </summary>
    public Task CreateRegularizationAsync(string date, string inTime, string outTime, string reason) =>
        SendVoidAsync(HttpMethod.Post, "api/regularize",
            new { work_date = date, in_time = inTime, out_time = outTime, reason });

    // ---- Leave encashment ----

    public async Task<IReadOnlyList<EncashmentRequest>> EncashmentsAsync()
    {
        using JsonDocument doc = await SendAsync(HttpMethod.Get, "api/encashments");
        var list = new List<EncashmentRequest>();
        JsonElement root = doc.RootElement;
        // Same fallback as RemoteRequestsAsync: encashments first, then requests, else an empty
        // list.
        JsonElement arr = root.TryGetProperty("encashments", out JsonElement enc) && enc.ValueKind == JsonValueKind.Array
            ? enc
            : root.TryGetProperty("requests", out JsonElement rq) && rq.ValueKind == JsonValueKind.Array ? rq : default;
        if (arr.ValueKind == JsonValueKind.Array)
            foreach (JsonElement e in arr.EnumerateArray())
                list.Add(new EncashmentRequest(e.LongId("id"), e.Str("leave_type", ""), e.Dbl("days", 0), e.Str("status", "pending")));
        return list;
    }

    /// <summary>
    /// Sends the leave type and the day count as given.
    /// </summary>
    public Task CreateEncashmentAsync(string leaveType, double days) =>
        SendVoidAsync(HttpMethod.Post, "api/encashments", new { leave_type = leaveType, days });

    /// <summary>
    /// Sends a GET with the same status and 401 handling as SendAsync but returns the body
    /// unparsed; path is relative to the base address.
    /// </summary>
    public async Task<string> GetRawAsync(string path)
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, path);
        using HttpResponseMessage resp = await _http.SendAsync(req);
        string body = await resp.Content.ReadAsStringAsync();
        if (!resp.IsSuccessStatusCode)
        {
            if (resp.StatusCode == HttpStatusCode.Unauthorized) ClearSession();
            throw new HttpRequestException(ParseError((int)resp.StatusCode, body));
        }
        return body;
    }

    public async Task LogoutAsync()
    {
        // Any server-side failure is swallowed.
        try { await SendVoidAsync(HttpMethod.Post, "api/logout", new { }); } catch { /* best effort */ }
        // Cookies are expired locally in every case, so HasSession turns false even when the
        // logout request failed.
        ClearSession();
    }

    // ---------- core ----------

    private async Task<JsonDocument> SendAsync(HttpMethod method, string path, object? body = null)
    {
        // A null body sends no content at all; any other body, even an empty object, is sent as
        // JSON.
        using var req = new HttpRequestMessage(method, path);
        if (body != null)
        {
            // Default serializer options keep property names exactly as written in the anonymous
            // types and dictionary keys.
            string json = JsonSerializer.Serialize(body);
            req.Content = new StringContent(json, Encoding.UTF8, "application/json");
        }

        using HttpResponseMessage resp = await _http.SendAsync(req);
        // The body is read before the status check so ParseError can take its message from it.
        string content = await resp.Content.ReadAsStringAsync();

        if (!resp.IsSuccessStatusCode)
        {
            // A 401 expires the cookies so HasSession turns false before the exception reaches the
            // caller.
            if (resp.StatusCode == HttpStatusCode.Unauthorized)
                ClearSession();                       // session expired — force re-login
            throw new HttpRequestException(ParseError((int)resp.StatusCode, content));
        }

        // An empty or whitespace body becomes "{}", so callers' TryGetProperty checks simply
        // return false; a non-JSON body makes JsonDocument.Parse throw. Callers own the returned
        // document and dispose it.
        return string.IsNullOrWhiteSpace(content) ? JsonDocument.Parse("{}") : JsonDocument.Parse(content);
    }

    /// <summary>
    /// The response is still parsed and then disposed, so a success with a non-JSON body also
    /// throws here.
    /// </summary>
    private async Task SendVoidAsync(HttpMethod method, string path, object? body = null)
    {
        using JsonDocument _ = await SendAsync(method, path, body);
    }

    // Structured-API error: {"error":"code","detail":"human message"}.
    private static string ParseError(int code, string body)
    {
        // An empty body gives a generic message carrying the status code, e.g. 502.
        if (string.IsNullOrWhiteSpace(body)) return $"FiniteTime request failed with HTTP {code}";
        try
        {
            using JsonDocument doc = JsonDocument.Parse(body);
            // error is preferred over detail when both are present, e.g.
            // {"error":"bad","detail":"x"} gives "bad".
            string? msg = doc.RootElement.Str("error", "");
            if (string.IsNullOrEmpty(msg))
                msg = doc.RootElement.Str("detail", "");
            // With neither field set, the whole body becomes the message.
            return string.IsNullOrEmpty(msg) ? body : msg;
        }
        catch
        {
            // A body that is not JSON, or any failure while reading it, falls back to the raw
            // text.
            return body;
        }
    }
}
