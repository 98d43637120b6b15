// Stand-in for the time, attendance and leave server that the desktop app talks to: the in-memory
// store behind the routes in Program.cs, seeded with one small organisation. Not the real server.
using System.Globalization;
using System.Text.Json;

namespace TimeServer;

/// <summary>A failure that goes back to the client as {"error": Message} with Status.</summary>
public sealed class ApiError(int status, string message) : Exception(message)
{
    public int Status => status;
}

public sealed record User(string Email, string Password, string Name, string Role, bool IsManager,
                          string EmployeeType, double? Salary, long DefaultShift);
public sealed record ProjectRow(long Id, string Name, string Code);
public sealed record ShiftRow(long Id, string Name, TimeOnly Start, TimeOnly End, bool Sample)
{
    public int Minutes => (int)(End - Start).TotalMinutes;
}
public sealed record HolidayRow(long Id, DateOnly Date, string Name, bool Sample);
public sealed record LeaveTypeRow(string Name, double Allocation, bool FullTimeOnly);
public sealed record Announcement(long Id, string Title, string Body, string CreatedBy);
public sealed record Notification(string Email, string Kind, string Title, long At, string Status);

/// <summary>One punch; Out is null while it is open. Times are Unix seconds.</summary>
public sealed class PunchRow
{
    public long Id, In;
    public long? Out;
    public int Minutes;
    public string Email = "", ProjectName = "", Task = "";
}

/// <summary>
/// Any request that is decided by a manager. Kind is timesheet, leave, regularize, remote, weekend,
/// swap or encash; Type holds the leave type, the remote kind or the swap kind.
/// </summary>
public sealed class RequestRow
{
    public long Id;
    public string Kind = "", Email = "", Status = "pending", Reason = "", Type = "", Other = "";
    public DateOnly Start, End;
    public double Days;
    public bool HalfDay;
    public long InAt, OutAt;
}

public sealed class LineRow
{
    public long Id, ProjectId;
    public string Email = "", Task = "";
    public DateOnly Week, Date;
    public double Hours;
}

/// <summary>All state of the stand-in; callers hold its lock.</summary>
public sealed class Store
{
    public const string Org = "Demo Org";
    public const int OptionalQuota = 2;
    private long _nextId = 100;

    public List<User> Users { get; } = [];
    public List<ProjectRow> Projects { get; } = [];
    public List<ShiftRow> Shifts { get; } = [];
    public List<HolidayRow> Holidays { get; } = [];
    public List<HolidayRow> OptionalHolidays { get; } = [];
    public HashSet<(string Email, long Id)> Picks { get; } = [];
    public List<LeaveTypeRow> LeaveTypes { get; } = [];
    public List<Announcement> Announcements { get; } = [];
    public Dictionary<string, string> Sessions { get; } = [];
    public Dictionary<string, string> PushTargets { get; } = [];
    public List<PunchRow> Punches { get; } = [];
    public List<RequestRow> Requests { get; } = [];
    public List<LineRow> Lines { get; } = [];
    public List<Notification> Notifications { get; } = [];
    /// <summary>Roster cells: "off" or a shift id.</summary>
    public Dictionary<(string Email, DateOnly Date), string> Roster { get; } = [];

    public Store()
    {
        // The seed: plain data in one place.
        int year = Today.Year;
        Users.Add(new User("owner@demo.test", "owner123", "Olivia Owner", "owner", true, "full-time", null, 1));
        Users.Add(new User("asha@demo.test", "asha123", "Asha Rao", "member", false, "full-time", 60000, 1));
        Users.Add(new User("ben@demo.test", "ben123", "Ben Cole", "member", false, "contract", 40000, 1));
        Projects.Add(new ProjectRow(1, "Payroll", "PR1"));
        Projects.Add(new ProjectRow(2, "Website", "WEB"));
        Shifts.Add(new ShiftRow(1, "General", new TimeOnly(9, 0), new TimeOnly(18, 0), false));
        LeaveTypes.Add(new LeaveTypeRow("Casual Leave", 12, false));
        LeaveTypes.Add(new LeaveTypeRow("Sick Leave", 8, false));
        LeaveTypes.Add(new LeaveTypeRow("Earned Leave", 15, true));
        Announcements.Add(new Announcement(NextId(), "Welcome to Demo Org", "Clock in from the Today tab.", "Olivia Owner"));
        Holidays.Add(new HolidayRow(NextId(), new DateOnly(year, 1, 1), "New Year's Day", false));
        OptionalHolidays.Add(new HolidayRow(NextId(), new DateOnly(year, 3, 8), "Holi", false));
        OptionalHolidays.Add(new HolidayRow(NextId(), new DateOnly(year, 4, 14), "Vaisakhi", false));
        OptionalHolidays.Add(new HolidayRow(NextId(), new DateOnly(year, 11, 2), "Diwali", false));
        DateOnly saturday = Today.AddDays(-(((int)Today.DayOfWeek + 1) % 7) + 7);
        Requests.Add(new RequestRow { Id = NextId(), Kind = "weekend", Email = "asha@demo.test", Start = saturday, End = saturday, Reason = "Release" });
        Requests.Add(new RequestRow { Id = NextId(), Kind = "swap", Email = "asha@demo.test", Type = "twoparty", Other = "ben@demo.test", Start = Today.AddDays(1), End = Today.AddDays(1) });
    }

    public long NextId() => ++_nextId;

    public static DateOnly Today => DateOnly.FromDateTime(DateTime.Now);
    public static long Now => DateTimeOffset.Now.ToUnixTimeSeconds();
    public static DateTime Local(long unix) => DateTimeOffset.FromUnixTimeSeconds(unix).LocalDateTime;
    public static DateOnly DayOf(long unix) => DateOnly.FromDateTime(Local(unix));
    public static long Unix(DateOnly d, TimeOnly t) => new DateTimeOffset(d.ToDateTime(t)).ToUnixTimeSeconds();
    public static string Iso(DateOnly d) => d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    public static DateOnly Monday(DateOnly d) => d.AddDays(-(((int)d.DayOfWeek + 6) % 7));

    public static DateOnly ParseDate(string? s, string what) =>
        DateOnly.TryParseExact(s, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
            ? d : throw new ApiError(400, $"Enter a valid {what} (yyyy-MM-dd).");

    /// <summary>Not a week-off (Saturday, Sunday) and not a holiday.</summary>
    public bool Working(DateOnly d) =>
        d.DayOfWeek is not (DayOfWeek.Saturday or DayOfWeek.Sunday) && !Holidays.Any(h => h.Date == d);

    public int WorkingDays(DateOnly from, DateOnly to)
    {
        int n = 0;
        for (var d = from; d <= to; d = d.AddDays(1)) if (Working(d)) n++;
        return n;
    }

    public User UserByEmail(string? email) =>
        Users.FirstOrDefault(u => string.Equals(u.Email, email, StringComparison.OrdinalIgnoreCase))
            ?? throw new ApiError(400, "Unknown employee.");

    /// <summary>The shift for a day: the roster cell when it names a shift, else the user's default.</summary>
    public ShiftRow ShiftFor(User u, DateOnly d)
    {
        long id = Roster.TryGetValue((u.Email, d), out var cell) && long.TryParse(cell, out var sid) ? sid : u.DefaultShift;
        return Shifts.FirstOrDefault(s => s.Id == id) ?? Shifts[0];
    }

    public bool Eligible(User u, LeaveTypeRow t) => !t.FullTimeOnly || u.EmployeeType == "full-time";

    /// <summary>Approved and pending leave days plus approved encashments of one type.</summary>
    public double Used(User u, string type) => Requests
        .Where(r => r.Email == u.Email && r.Type == type &&
                    (r.Kind == "leave" && r.Status is "approved" or "pending" || r.Kind == "encash" && r.Status == "approved"))
        .Sum(r => r.Days);

    /// <summary>Refuses more days than the type has left.</summary>
    public void EnsureAvailable(User u, LeaveTypeRow t, double days)
    {
        double available = t.Allocation - Used(u, t.Name);
        if (days > available) throw new ApiError(400, $"Not enough {t.Name} left: {available} days available.");
    }

    public LeaveTypeRow EligibleType(User u, string? name) =>
        LeaveTypes.FirstOrDefault(t => t.Name == name && Eligible(u, t))
            ?? throw new ApiError(400, $"{name} is not available to you.");

    /// <summary>The user's requests of one kind, newest first.</summary>
    public IEnumerable<RequestRow> Mine(User u, string kind) =>
        Requests.Where(r => r.Kind == kind && r.Email == u.Email).OrderByDescending(r => r.Id);

    /// <summary>Waiting for a decision: a submitted timesheet, or any other request still pending.</summary>
    public static bool Pending(RequestRow r) => r.Status == (r.Kind == "timesheet" ? "submitted" : "pending");

    public bool OnLeave(User u, DateOnly d) =>
        Requests.Any(r => r.Kind == "leave" && r.Status == "approved" && r.Email == u.Email && r.Start <= d && d <= r.End);

    public void Notify(RequestRow r, string label) =>
        Notifications.Add(new Notification(r.Email, r.Kind, $"{label} {r.Status}", Now, r.Status));

    /// <summary>The user's timesheet for a week, made as a draft on first use.</summary>
    public RequestRow Sheet(User u, DateOnly week)
    {
        var s = Requests.FirstOrDefault(r => r.Kind == "timesheet" && r.Email == u.Email && r.Start == week);
        if (s is null)
        {
            s = new RequestRow { Id = NextId(), Kind = "timesheet", Email = u.Email, Status = "draft", Start = week, End = week.AddDays(6) };
            Requests.Add(s);
        }
        return s;
    }

    public double SheetHours(RequestRow s) => Lines.Where(l => l.Email == s.Email && l.Week == s.Start).Sum(l => l.Hours);

    public string ProjectName(long id) => Projects.FirstOrDefault(p => p.Id == id)?.Name ?? "";
}

/// <summary>Readers for the JSON bodies the app sends.</summary>
public static class Body
{
    public static string? Str(this JsonElement b, string name) =>
        b.ValueKind == JsonValueKind.Object && b.TryGetProperty(name, out var v)
            ? v.ValueKind == JsonValueKind.String ? v.GetString() : v.ValueKind is JsonValueKind.Number or JsonValueKind.True ? v.GetRawText() : null
            : null;

    public static double Num(this JsonElement b, string name) =>
        double.TryParse(b.Str(name), NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : 0;

    public static bool Flag(this JsonElement b, string name) => b.Str(name) is "true" or "1";
}
