using System.Collections.Generic;
using System.Net.Http.Json;
using System.Text.Json;
using System.Windows;

namespace PridaLia.Desktop;

/// <summary>
/// Totals for one reporting period. Percentages and hour totals are doubles, so they can hold
/// fractions, while leave days and the employee count are whole numbers. Rows is exposed read-only.
/// </summary>
public record ReportsData(
    string Period,
    double AttendancePct,
    double AbsenteeismPct,
    double PunctualityPct,
    int TotalLeaveDays,
    double TotalWorkedHours,
    double TotalOtHours,
    int Employees,
    IReadOnlyList<ReportRow> Rows);

/// <summary>A pending-approval item of any kind in the admin's inbox.</summary>
public record ApprovalItem(string Kind, string KindLabel, long Id, string Who, string Detail, string EndpointBase);

/// <summary>An HR announcement (title + body).</summary>
public record Announcement(long Id, string Title, string Body, string CreatedBy);

/// <summary>An optional holiday, with whether the employee picked it.</summary>
public record OptionalHoliday(long Id, string Date, string Name, bool Picked);

/// <summary>An employee's remote-work request.</summary>
public record RemoteRequest(long Id, string Kind, string StartDate, string EndDate, string Status, string Reason);

/// <summary>One employee's line in the reports dashboard.</summary>
public record ReportRow(string Name, int Present, int Absent, int Late, double AvgHours, double Punctuality);

/// <summary>A notification for the user (At is Unix seconds).</summary>
public record AlertItem(string Kind, string Title, double At, string Status, bool Unread);

/// <summary>An attendance-correction request (requested times are Unix seconds).</summary>
public record RegularizeRequest(long Id, string WorkDate, double RequestedIn, double RequestedOut, string Status, string Reason);

/// <summary>A leave-encashment request.</summary>
public record EncashmentRequest(long Id, string LeaveType, double Days, string Status);
