// Stand-in for the time, attendance and leave server that the desktop app talks to (FINITETIME_URL).
// The real server can't be had here: this minimal API holds only the routes and JSON fields that
// src/TimeApiClient.cs reads or sends, and does their work from an in-memory store (Store.cs).
// Start: dotnet run --project stubs/TimeServer -- --urls http://127.0.0.1:5080
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using static TimeServer.Store;

TimeServer.TimeServerApp.Create(args).Run();

namespace TimeServer
{
    public static class TimeServerApp
    {
        /// <summary>Builds the app with a freshly seeded store; tests host it in-process.</summary>
        public static WebApplication Create(string[] args)
        {
            var builder = WebApplication.CreateBuilder(args);
            builder.Logging.SetMinimumLevel(LogLevel.Warning);
            var app = builder.Build();
            var store = new Store();
            Map(app, store);
            return app;
        }

        private static IResult Fail(int status, string message) => Results.Json(new { error = message }, statusCode: status);

        private static object UserJson(User u) =>
            new { email = u.Email, name = u.Name, role = u.Role, is_manager = u.IsManager, org = Org };

        private static void Map(WebApplication app, Store store)
        {
            // Every api route but login needs a known ft_session cookie.
            app.Use(async (c, next) =>
            {
                if (c.Request.Path.StartsWithSegments("/api") && c.Request.Path != "/api/login")
                {
                    User? u;
                    lock (store)
                        u = store.Sessions.TryGetValue(c.Request.Cookies["ft_session"] ?? "", out var email)
                            ? store.Users.First(x => x.Email == email) : null;
                    if (u is null)
                    {
                        await Fail(401, "Please sign in to continue.").ExecuteAsync(c);
                        return;
                    }
                    c.Items["user"] = u;
                }
                await next();
            });

            // Runs a handler under the store's lock; an ApiError becomes its {"error"} reply.
            IResult Do(HttpContext c, Func<User, object?> f, bool manager = false)
            {
                var u = (User)c.Items["user"]!;
                try
                {
                    lock (store)
                    {
                        if (manager && !u.IsManager) throw new ApiError(403, "Only managers can do that.");
                        object? r = f(u);
                        return r as IResult ?? Results.Json(r ?? new { ok = true });
                    }
                }
                catch (ApiError e) { return Fail(e.Status, e.Message); }
            }

            string NameOf(string email) => store.Users.FirstOrDefault(x => x.Email == email)?.Name ?? email;

            // ---- Session ----

            app.MapPost("/api/login", (HttpContext c, JsonElement b) =>
            {
                lock (store)
                {
                    var u = store.Users.FirstOrDefault(x =>
                        string.Equals(x.Email, b.Str("email")?.Trim(), StringComparison.OrdinalIgnoreCase) && x.Password == b.Str("password"));
                    if (u is null) return Fail(401, "Wrong email or password.");
                    string token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
                    store.Sessions[token] = u.Email;
                    c.Response.Cookies.Append("ft_session", token, new CookieOptions { Path = "/", HttpOnly = true });
                    return Results.Json(new { user = UserJson(u) });
                }
            });
            app.MapGet("/api/me", (HttpContext c) => Do(c, u => new { user = UserJson(u) }));
            app.MapPost("/api/logout", (HttpContext c) => Do(c, _ =>
            {
                store.Sessions.Remove(c.Request.Cookies["ft_session"]!);
                return null;
            }));

            // ---- Today ----

            app.MapGet("/api/attendance/today", (HttpContext c) => Do(c, u =>
            {
                var shift = store.ShiftFor(u, Today);
                var mine = store.Punches.Where(p => p.Email == u.Email && DayOf(p.In) == Today).OrderBy(p => p.In).ToList();
                int dayMinutes = mine.Sum(p => p.Out is null ? (int)((Now - p.In) / 60) : p.Minutes);
                var p = mine.LastOrDefault();
                object? punch = p is null ? null : new
                {
                    status = p.Out is null ? "open" : "closed",
                    clock_in = p.In,
                    clock_out = p.Out,
                    total_minutes = p.Minutes,
                    project_name = p.ProjectName,
                    task = p.Task,
                    late = TimeOnly.FromDateTime(Local(mine[0].In)) > shift.Start,
                    early_out = p.Out is long o && TimeOnly.FromDateTime(Local(o)) < shift.End,
                    undertime = p.Out is not null && dayMinutes < shift.Minutes,
                };
                return new { punch, shift = new { name = shift.Name }, day_minutes = dayMinutes };
            }));
            app.MapPost("/api/attendance/clock-in", (HttpContext c, JsonElement b) => Do(c, u =>
            {
                if (store.Punches.Any(p => p.Email == u.Email && p.Out is null)) throw new ApiError(400, "You're already clocked in.");
                var project = store.Projects.FirstOrDefault(p => p.Id.ToString(CultureInfo.InvariantCulture) == b.Str("project"))
                    ?? throw new ApiError(400, "Pick a known project.");
                string task = b.Str("task")?.Trim() ?? "";
                if (task.Length == 0) throw new ApiError(400, "Add a task to clock in.");
                store.Punches.Add(new PunchRow { Id = store.NextId(), Email = u.Email, In = Now, ProjectName = project.Name, Task = task });
                return null;
            }));
            app.MapPost("/api/attendance/clock-out", (HttpContext c) => Do(c, u =>
            {
                var p = store.Punches.FirstOrDefault(p => p.Email == u.Email && p.Out is null)
                    ?? throw new ApiError(400, "You're not clocked in.");
                p.Out = Now;
                p.Minutes = (int)((p.Out.Value - p.In) / 60);
                return null;
            }));
            app.MapGet("/api/projects", (HttpContext c) => Do(c, _ =>
                new { projects = store.Projects.Select(p => new { id = p.Id, name = p.Name, project_code = p.Code }) }));
            app.MapGet("/api/announcements", (HttpContext c) => Do(c, _ =>
                new { announcements = store.Announcements.Select(a => new { id = a.Id, title = a.Title, body = a.Body, created_by = a.CreatedBy }) }));

            // ---- Owner's setup card ----

            app.MapGet("/api/setup/status", (HttpContext c) => Do(c, _ => new
            {
                // "Team linked" counts employees linked from an ERP hub; none stands behind the stand-in.
                employees = 0,
                projects = store.Projects.Count,
                shifts = store.Shifts.Count,
                holidays = store.Holidays.Count,
                leave_types = store.LeaveTypes.Count,
                geofences = 0,
            }, manager: true));
            app.MapPost("/api/setup/sample-data", (HttpContext c, JsonElement b) => Do(c, _ =>
            {
                switch (b.Str("action"))
                {
                    case "load" when !store.Shifts.Any(s => s.Sample):
                        int year = Today.Year;
                        store.Shifts.Add(new ShiftRow(store.NextId(), "Morning (sample)", new TimeOnly(6, 0), new TimeOnly(14, 0), true));
                        store.Shifts.Add(new ShiftRow(store.NextId(), "Evening (sample)", new TimeOnly(14, 0), new TimeOnly(22, 0), true));
                        store.Holidays.Add(new HolidayRow(store.NextId(), new DateOnly(year, 5, 1), "Labour Day (sample)", true));
                        store.Holidays.Add(new HolidayRow(store.NextId(), new DateOnly(year, 8, 15), "Independence Day (sample)", true));
                        break;
                    case "load":
                        break;
                    case "remove":
                        store.Shifts.RemoveAll(s => s.Sample);
                        store.Holidays.RemoveAll(h => h.Sample);
                        break;
                    default:
                        throw new ApiError(400, "Unknown sample-data action.");
                }
                return null;
            }, manager: true));
            app.MapGet("/api/erp/status", (HttpContext c) => Do(c, _ => new
            {
                connected = false,
                reason = "No ERP hub is configured",
                employees = store.Users.Count,
                projects = store.Projects.Count,
            }, manager: true));
            app.MapPost("/api/push/register-device", (HttpContext c, JsonElement b) => Do(c, u =>
            {
                string target = b.Str("targetId")?.Trim() ?? "";
                if (target.Length == 0) throw new ApiError(400, "A push target is required.");
                store.PushTargets[u.Email] = target;
                return null;
            }));
            app.MapGet("/api/push/key", (HttpContext c) => Do(c, u => new { native = store.PushTargets.ContainsKey(u.Email) }));

            MapRequests(app, store, Do);
            MapWork(app, store, Do, NameOf);
            MapTeam(app, store, Do);
        }

        private delegate IResult Runner(HttpContext c, Func<User, object?> f, bool manager = false);

        // ---- Leave, remote work, corrections, encashment, optional holidays ----

        private static void MapRequests(WebApplication app, Store store, Runner Do)
        {
            app.MapGet("/api/leave", (HttpContext c) => Do(c, u => new
            {
                leave = store.Mine(u, "leave")
                    .Select(r => new { id = r.Id, leave_type = r.Type, start_date = Iso(r.Start), end_date = Iso(r.End), days = r.Days, status = r.Status, reason = r.Reason }),
                balances = store.LeaveTypes.Where(t => store.Eligible(u, t)).Select(t =>
                {
                    double used = store.Used(u, t.Name);
                    return new { type = t.Name, allocation = t.Allocation, used, available = t.Allocation - used };
                }),
                types = store.LeaveTypes.Select(t => t.Name),
                ineligible = store.LeaveTypes.Where(t => !store.Eligible(u, t)).Select(t => t.Name),
            }));
            app.MapPost("/api/leave", (HttpContext c, JsonElement b) => Do(c, u =>
            {
                var type = store.EligibleType(u, b.Str("leave_type"));
                DateOnly start = ParseDate(b.Str("start_date"), "start date"), end = ParseDate(b.Str("end_date"), "end date");
                if (end < start) throw new ApiError(400, "The end date is before the start date.");
                bool half = b.Flag("half_day");
                double hours = b.Num("hours");
                int working = store.WorkingDays(start, end);
                double days = working == 0 ? 0 : half ? 0.5 : hours > 0 ? hours / 8 : working;
                if (days <= 0) throw new ApiError(400, "There are no working days in that range.");
                store.EnsureAvailable(u, type, days);
                store.Requests.Add(new RequestRow
                {
                    Id = store.NextId(), Kind = "leave", Email = u.Email, Type = type.Name, Start = start, End = end,
                    Days = days, HalfDay = half, Reason = b.Str("reason") ?? "",
                });
                return null;
            }));
            app.MapPost("/api/leave/cancel", (HttpContext c, JsonElement b) => Do(c, u =>
            {
                var r = store.Requests.FirstOrDefault(r => r.Kind == "leave" && r.Email == u.Email && r.Id == (long)b.Num("id"))
                    ?? throw new ApiError(404, "No such leave request.");
                if (r.Status is not ("pending" or "approved")) throw new ApiError(400, $"A {r.Status} request can't be withdrawn.");
                r.Status = "cancelled";
                return null;
            }));

            app.MapGet("/api/remote", (HttpContext c) => Do(c, u => new
            {
                remote = store.Mine(u, "remote")
                    .Select(r => new { id = r.Id, kind = r.Type, start_date = Iso(r.Start), end_date = Iso(r.End), status = r.Status, reason = r.Reason }),
            }));
            app.MapPost("/api/remote", (HttpContext c, JsonElement b) => Do(c, u =>
            {
                string kind = b.Str("kind") ?? "";
                if (kind is not ("wfh" or "on-duty")) throw new ApiError(400, "Pick wfh or on-duty.");
                DateOnly start = ParseDate(b.Str("start"), "start date"), end = ParseDate(b.Str("end"), "end date");
                if (end < start) throw new ApiError(400, "The end date is before the start date.");
                store.Requests.Add(new RequestRow
                {
                    Id = store.NextId(), Kind = "remote", Email = u.Email, Type = kind, Start = start, End = end, Reason = b.Str("reason") ?? "",
                });
                return null;
            }));

            app.MapGet("/api/regularize", (HttpContext c) => Do(c, u => new
            {
                requests = store.Mine(u, "regularize")
                    .Select(r => new { id = r.Id, work_date = Iso(r.Start), requested_in = r.InAt, requested_out = r.OutAt, status = r.Status, reason = r.Reason }),
            }));
            app.MapPost("/api/regularize", (HttpContext c, JsonElement b) => Do(c, u =>
            {
                DateOnly day = ParseDate(b.Str("work_date"), "date");
                if (!TimeOnly.TryParseExact(b.Str("in_time"), "HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out var tin) ||
                    !TimeOnly.TryParseExact(b.Str("out_time"), "HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out var tout))
                    throw new ApiError(400, "Enter the times as HH:mm.");
                if (tout <= tin) throw new ApiError(400, "The clock-out time must be after the clock-in time.");
                string reason = b.Str("reason")?.Trim() ?? "";
                if (reason.Length == 0) throw new ApiError(400, "Add a reason for the correction.");
                store.Requests.Add(new RequestRow
                {
                    Id = store.NextId(), Kind = "regularize", Email = u.Email, Start = day, End = day,
                    InAt = Unix(day, tin), OutAt = Unix(day, tout), Reason = reason,
                });
                return null;
            }));

            app.MapGet("/api/encashments", (HttpContext c) => Do(c, u => new
            {
                encashments = store.Mine(u, "encash")
                    .Select(r => new { id = r.Id, leave_type = r.Type, days = r.Days, status = r.Status }),
            }));
            app.MapPost("/api/encashments", (HttpContext c, JsonElement b) => Do(c, u =>
            {
                var type = store.EligibleType(u, b.Str("leave_type"));
                double days = b.Num("days");
                if (days <= 0) throw new ApiError(400, "Enter the number of days to encash.");
                store.EnsureAvailable(u, type, days);
                store.Requests.Add(new RequestRow { Id = store.NextId(), Kind = "encash", Email = u.Email, Type = type.Name, Days = days });
                return null;
            }));

            app.MapGet("/api/holidays/optional", (HttpContext c) => Do(c, u =>
            {
                int picked = store.Picks.Count(p => p.Email == u.Email);
                return new
                {
                    optional = store.OptionalHolidays.Select(h => new { id = h.Id, date = Iso(h.Date), name = h.Name, picked = store.Picks.Contains((u.Email, h.Id)) }),
                    quota = OptionalQuota,
                    remaining = OptionalQuota - picked,
                };
            }));
            app.MapPost("/api/holidays/pick", (HttpContext c, JsonElement b) => Do(c, u =>
            {
                var h = store.OptionalHolidays.FirstOrDefault(h => h.Id == (long)b.Num("id")) ?? throw new ApiError(404, "No such holiday.");
                if (!store.Picks.Contains((u.Email, h.Id)) && store.Picks.Count(p => p.Email == u.Email) >= OptionalQuota)
                    throw new ApiError(400, $"You have already chosen {OptionalQuota} optional holidays.");
                store.Picks.Add((u.Email, h.Id));
                return null;
            }));
            app.MapPost("/api/holidays/unpick", (HttpContext c, JsonElement b) => Do(c, u =>
            {
                var h = store.OptionalHolidays.FirstOrDefault(h => h.Id == (long)b.Num("id")) ?? throw new ApiError(404, "No such holiday.");
                store.Picks.Remove((u.Email, h.Id));
                return null;
            }));
        }

        // ---- Timesheet, approvals, notifications, payslip, exports ----

        private static void MapWork(WebApplication app, Store store, Runner Do, Func<string, string> NameOf)
        {
            RequestRow Editable(User u, DateOnly week)
            {
                var sheet = store.Sheet(u, week);
                if (sheet.Status is not ("draft" or "rejected")) throw new ApiError(400, $"This week's timesheet is {sheet.Status}.");
                return sheet;
            }

            app.MapGet("/api/timesheet", (HttpContext c) => Do(c, u =>
            {
                var sheet = store.Sheet(u, Monday(Today));
                string week = Iso(sheet.Start);
                return new
                {
                    week_start = week,
                    timesheet = new { week_start = week, status = sheet.Status, total_hours = store.SheetHours(sheet) },
                    lines = store.Lines.Where(l => l.Email == u.Email && l.Week == sheet.Start).OrderBy(l => l.Date)
                        .Select(l => new { id = l.Id, project_name = store.ProjectName(l.ProjectId), task = l.Task, work_date = Iso(l.Date), hours = l.Hours }),
                    days = Enumerable.Range(0, 7).Select(i => Iso(sheet.Start.AddDays(i))),
                };
            }));
            app.MapPost("/api/timesheet/line", (HttpContext c, JsonElement b) => Do(c, u =>
            {
                var sheet = Editable(u, ParseDate(b.Str("weekStart"), "week"));
                long project = (long)b.Num("projectId");
                if (!store.Projects.Any(p => p.Id == project)) throw new ApiError(400, "Pick a known project.");
                double hours = b.Num("hours");
                if (hours <= 0) throw new ApiError(400, "Enter the hours for the line.");
                DateOnly date = ParseDate(b.Str("date"), "date");
                if (date < sheet.Start || date > sheet.End) throw new ApiError(400, "The date is outside this week.");
                store.Lines.Add(new LineRow
                {
                    Id = store.NextId(), Email = u.Email, Week = sheet.Start, ProjectId = project, Task = b.Str("task") ?? "", Date = date, Hours = hours,
                });
                return null;
            }));
            app.MapPost("/api/timesheet/line/delete", (HttpContext c, JsonElement b) => Do(c, u =>
            {
                var line = store.Lines.FirstOrDefault(l => l.Email == u.Email && l.Id == (long)b.Num("id")) ?? throw new ApiError(404, "No such line.");
                Editable(u, line.Week);
                store.Lines.Remove(line);
                return null;
            }));
            app.MapPost("/api/timesheet/submit", (HttpContext c, JsonElement b) => Do(c, u =>
            {
                var sheet = Editable(u, ParseDate(b.Str("weekStart"), "week"));
                if (store.SheetHours(sheet) <= 0) throw new ApiError(400, "Add a line before you submit.");
                sheet.Status = "submitted";
                return null;
            }));
            app.MapPost("/api/timesheet/copy", (HttpContext c, JsonElement b) => Do(c, u =>
            {
                var sheet = Editable(u, ParseDate(b.Str("weekStart"), "week"));
                var last = store.Lines.Where(l => l.Email == u.Email && l.Week == sheet.Start.AddDays(-7)).ToList();
                if (last.Count == 0) throw new ApiError(400, "Last week has no lines to copy.");
                foreach (var l in last)
                    store.Lines.Add(new LineRow
                    {
                        Id = store.NextId(), Email = u.Email, Week = sheet.Start, ProjectId = l.ProjectId, Task = l.Task, Date = l.Date.AddDays(7), Hours = l.Hours,
                    });
                return null;
            }));

            // Pending items by kind, each with its owner's name.
            app.MapGet("/api/approvals", (HttpContext c) => Do(c, _ =>
            {
                IEnumerable<Dictionary<string, object?>> Pending(string kind, Func<RequestRow, (string, object?)[]> fields) =>
                    store.Requests.Where(r => r.Kind == kind && Store.Pending(r)).Select(r =>
                    {
                        var d = new Dictionary<string, object?> { ["id"] = r.Id, ["employee_name"] = NameOf(r.Email), ["email"] = r.Email };
                        foreach (var (k, v) in fields(r)) d[k] = v;
                        return d;
                    });
                return new
                {
                    timesheets = Pending("timesheet", r => [("week_start", Iso(r.Start)), ("total_hours", store.SheetHours(r))]),
                    leave = Pending("leave", r => [("leave_type", r.Type), ("start_date", Iso(r.Start)), ("end_date", Iso(r.End)), ("days", r.Days)]),
                    regularizations = Pending("regularize", r => [("work_date", Iso(r.Start))]),
                    remote = Pending("remote", r => [("kind", r.Type), ("start_date", Iso(r.Start)), ("end_date", Iso(r.End))]),
                    weekend_work = Pending("weekend", r => [("work_date", Iso(r.Start))]),
                    shift_swaps = Pending("swap", r => [("swap_kind", r.Type), ("counterparty_name", NameOf(r.Other)),
                        ("from_name", NameOf(r.Email)), ("to_name", NameOf(r.Other)), ("work_date", Iso(r.Start))]),
                    encashments = Pending("encash", r => [("leave_type", r.Type), ("days", r.Days)]),
                };
            }, manager: true));
            foreach (var (route, kind, label) in new[]
            {
                ("timesheet", "timesheet", "Timesheet"), ("leave", "leave", "Leave request"),
                ("regularize", "regularize", "Attendance correction"), ("remote", "remote", "Remote work request"),
                ("attendance", "weekend", "Weekend work request"), ("shift-swaps", "swap", "Shift swap"),
                ("encashments", "encash", "Encashment request"),
            })
            foreach (bool approve in new[] { true, false })
                app.MapPost($"/api/{route}/{(approve ? "approve" : "reject")}", (HttpContext c, JsonElement b) => Do(c, _ =>
                {
                    var r = store.Requests.FirstOrDefault(r => r.Kind == kind && r.Id == (long)b.Num("id")) ?? throw new ApiError(404, "No such request.");
                    if (!Pending(r)) throw new ApiError(400, $"This request is already {r.Status}.");
                    r.Status = approve ? "approved" : "rejected";
                    if (approve && kind == "regularize")
                        store.Punches.Add(new PunchRow
                        {
                            Id = store.NextId(), Email = r.Email, In = r.InAt, Out = r.OutAt, Minutes = (int)((r.OutAt - r.InAt) / 60), Task = "Attendance correction",
                        });
                    store.Notify(r, label);
                    return null;
                }, manager: true));

            app.MapGet("/api/notifications", (HttpContext c) => Do(c, u => new
            {
                items = store.Notifications.Where(n => n.Email == u.Email).Reverse().OrderByDescending(n => n.At)
                    .Select(n => new { kind = n.Kind, title = n.Title, at = n.At, status = n.Status, unread = true }),
            }));

            app.MapGet("/api/payslip", (HttpContext c) => Do(c, u =>
            {
                var first = new DateOnly(Today.Year, Today.Month, 1);
                var last = first.AddMonths(1).AddDays(-1);
                int worked = store.Punches.Where(p => p.Email == u.Email && p.Out is not null && DayOf(p.In) >= first && DayOf(p.In) <= last)
                    .Sum(p => p.Minutes);
                object? slip = null;
                if (u.Salary is double salary)
                {
                    // Unpaid days: approved leave days past a type's allocation.
                    double unpaid = store.LeaveTypes.Sum(t => Math.Max(0, store.Requests
                        .Where(r => r.Kind == "leave" && r.Status == "approved" && r.Email == u.Email && r.Type == t.Name).Sum(r => r.Days) - t.Allocation));
                    double deductions = Math.Round(salary / store.WorkingDays(first, last) * unpaid, 2);
                    slip = new
                    {
                        slip_no = $"PS-{first:yyyyMM}-{store.Users.IndexOf(u) + 1}",
                        gross_pay = salary,
                        deductions,
                        net_pay = salary - deductions,
                        status = "draft",
                    };
                }
                return new { period = first.ToString("yyyy-MM", CultureInfo.InvariantCulture), slip, worked_minutes = worked };
            }));

            app.MapGet("/api/export/my-data.json", (HttpContext c) => Do(c, u => Results.Text(JsonSerializer.Serialize(new
            {
                profile = UserJson(u),
                punches = store.Punches.Where(p => p.Email == u.Email)
                    .Select(p => new { clock_in = p.In, clock_out = p.Out, minutes = p.Minutes, project_name = p.ProjectName, task = p.Task }),
                leave = store.Requests.Where(r => r.Kind == "leave" && r.Email == u.Email)
                    .Select(r => new { leave_type = r.Type, start_date = Iso(r.Start), end_date = Iso(r.End), days = r.Days, status = r.Status }),
                timesheet_lines = store.Lines.Where(l => l.Email == u.Email)
                    .Select(l => new { project_name = store.ProjectName(l.ProjectId), task = l.Task, work_date = Iso(l.Date), hours = l.Hours }),
                requests = store.Requests.Where(r => r.Kind is not ("leave" or "timesheet") && r.Email == u.Email)
                    .Select(r => new { kind = r.Kind, start_date = Iso(r.Start), end_date = Iso(r.End), status = r.Status }),
            }), "application/json")));
            app.MapGet("/api/export/attendance.csv", (HttpContext c) => Do(c, _ =>
            {
                static string Csv(string s) => s.IndexOfAny([',', '"', '\n']) >= 0 ? "\"" + s.Replace("\"", "\"\"") + "\"" : s;
                string Time(long? t) => t is long v ? Local(v).ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) : "";
                var sb = new StringBuilder("email,name,date,clock_in,clock_out,minutes,project,task\n");
                foreach (var p in store.Punches.OrderBy(p => p.In))
                    sb.Append(string.Join(',', Csv(p.Email), Csv(NameOf(p.Email)), Iso(DayOf(p.In)), Time(p.In), Time(p.Out),
                        p.Minutes.ToString(CultureInfo.InvariantCulture), Csv(p.ProjectName), Csv(p.Task))).Append('\n');
                return Results.Text(sb.ToString(), "text/csv");
            }, manager: true));
        }

        // ---- Reports, roster, team month ----

        private static void MapTeam(WebApplication app, Store store, Runner Do)
        {
            app.MapGet("/api/reports/analytics", (HttpContext c) => Do(c, _ =>
            {
                var first = new DateOnly(Today.Year, Today.Month, 1);
                var rows = store.Users.Select(u =>
                {
                    var days = store.Punches.Where(p => p.Email == u.Email && DayOf(p.In) >= first && DayOf(p.In) <= Today)
                        .GroupBy(p => DayOf(p.In)).ToList();
                    int present = days.Count;
                    int late = days.Count(g => TimeOnly.FromDateTime(Local(g.Min(p => p.In))) > store.ShiftFor(u, g.Key).Start);
                    int absent = 0;
                    for (var d = first; d < Today; d = d.AddDays(1))
                        if (store.Working(d) && !days.Any(g => g.Key == d) && !store.OnLeave(u, d)) absent++;
                    double minutes = days.Sum(g => g.Sum(p => p.Minutes));
                    double ot = days.Sum(g => Math.Max(0, g.Sum(p => p.Minutes) - store.ShiftFor(u, g.Key).Minutes));
                    return (u, present, absent, late, minutes, ot);
                }).ToList();
                int present = rows.Sum(r => r.present), absent = rows.Sum(r => r.absent), late = rows.Sum(r => r.late);
                double Pct(double part, double whole) => whole == 0 ? 0 : Math.Round(100 * part / whole, 1);
                double leaveDays = 0;
                foreach (var r in store.Requests.Where(r => r.Kind == "leave" && r.Status == "approved"))
                    for (var d = r.Start; d <= r.End; d = d.AddDays(1))
                        if (d.Year == first.Year && d.Month == first.Month && store.Working(d)) leaveDays += r.HalfDay ? 0.5 : 1;
                return new
                {
                    period = first.ToString("yyyy-MM", CultureInfo.InvariantCulture),
                    attendance_pct = Pct(present, present + absent),
                    absenteeism_pct = Pct(absent, present + absent),
                    punctuality_pct = Pct(present - late, present),
                    total_leave_days = (int)leaveDays,
                    total_worked_hours = Math.Round(rows.Sum(r => r.minutes) / 60, 2),
                    total_ot_hours = Math.Round(rows.Sum(r => r.ot) / 60, 2),
                    employees = store.Users.Count,
                    rows = rows.Select(r => new
                    {
                        name = r.u.Name,
                        email = r.u.Email,
                        present = r.present,
                        absent = r.absent,
                        late = r.late,
                        avg_hours = r.present == 0 ? 0 : Math.Round(r.minutes / 60 / r.present, 2),
                        punctuality = Pct(r.present - r.late, r.present),
                    }),
                };
            }, manager: true));

            app.MapGet("/api/roster", (HttpContext c, int? days, string? start) => Do(c, _ =>
            {
                var from = start is null ? Monday(Today) : ParseDate(start, "start date");
                var dates = Enumerable.Range(0, Math.Clamp(days ?? 7, 1, 62)).Select(i => from.AddDays(i)).ToList();
                return new
                {
                    start = Iso(from),
                    dates = dates.Select(Iso),
                    shifts = store.Shifts.Select(s => new { id = s.Id, name = s.Name }),
                    employees = store.Users.Select(u => new { name = u.Name, email = u.Email }),
                    grid = store.Users.ToDictionary(u => u.Email, u => dates.Where(d => store.Roster.ContainsKey((u.Email, d)))
                        .ToDictionary(Iso, d => store.Roster[(u.Email, d)] is "off" ? "off" : (object)long.Parse(store.Roster[(u.Email, d)], CultureInfo.InvariantCulture))),
                    defaults = store.Users.ToDictionary(u => u.Email, u => u.DefaultShift),
                };
            }, manager: true));
            app.MapPost("/api/roster", (HttpContext c, JsonElement b) => Do(c, _ =>
            {
                var u = store.UserByEmail(b.Str("email"));
                DateOnly date = ParseDate(b.Str("date"), "date");
                if (b.Flag("off")) store.Roster[(u.Email, date)] = "off";
                else
                {
                    var shift = store.Shifts.FirstOrDefault(s => s.Id == (long)b.Num("shift_id")) ?? throw new ApiError(400, "Unknown shift.");
                    store.Roster[(u.Email, date)] = shift.Id.ToString(CultureInfo.InvariantCulture);
                }
                return null;
            }, manager: true));
            app.MapPost("/api/roster/auto-fill", (HttpContext c, JsonElement b) => Do(c, _ =>
            {
                DateOnly from = ParseDate(b.Str("start"), "start date"), to = ParseDate(b.Str("end"), "end date");
                int filled = 0;
                foreach (var u in store.Users)
                    for (var d = from; d <= to; d = d.AddDays(1))
                        if (store.Working(d) && store.Roster.TryAdd((u.Email, d), u.DefaultShift.ToString(CultureInfo.InvariantCulture))) filled++;
                return new { filled };
            }, manager: true));

            app.MapGet("/api/team/month", (HttpContext c, string? month) => Do(c, _ =>
            {
                if (!DateOnly.TryParseExact(month + "-01", "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var first))
                    throw new ApiError(400, "Enter the month as yyyy-MM.");
                var last = first.AddMonths(1).AddDays(-1);
                var approved = store.Requests.Where(r => r.Status == "approved" && r.Start <= last && r.End >= first).ToList();
                return new
                {
                    month = first.ToString("yyyy-MM", CultureInfo.InvariantCulture),
                    first = Iso(first),
                    days_in_month = last.Day,
                    weekoff = new[] { 5, 6 },
                    holidays = store.Holidays.Where(h => h.Date >= first && h.Date <= last).ToDictionary(h => Iso(h.Date), h => h.Name),
                    employees = store.Users.Select(u => new { name = u.Name, email = u.Email }),
                    off_overrides = store.Users.ToDictionary(u => u.Email, u => store.Roster
                        .Where(kv => kv.Key.Email == u.Email && kv.Value == "off" && kv.Key.Date >= first && kv.Key.Date <= last)
                        .Select(kv => Iso(kv.Key.Date))),
                    leave = approved.Where(r => r.Kind == "leave")
                        .Select(r => new { email = r.Email, start_date = Iso(r.Start), end_date = Iso(r.End), half_day = r.HalfDay ? 1 : 0 }),
                    remote = approved.Where(r => r.Kind == "remote")
                        .Select(r => new { email = r.Email, kind = r.Type, start_date = Iso(r.Start), end_date = Iso(r.End) }),
                };
            }, manager: true));
        }
    }
}
