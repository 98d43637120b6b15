/*
 * Immutable records carry leave, setup, ERP-link and timesheet data, and SetupStatus turns its
 * counts into a five-step checklist with done and remaining tallies.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace PridaLia.Desktop;

public record LeaveItem(string Id, string LeaveType, string StartDate, string EndDate, double Days, string Status, string Reason)
{
    /// <summary>
    /// The match is exact and case-sensitive, so only the strings "pending" and "approved" allow
    /// cancelling.
    /// </summary>
    public bool Cancellable => Status is "pending" or "approved";
}
public record LeaveData(IReadOnlyList<LeaveItem> Items, IReadOnlyList<LeaveBalance> Balances, IReadOnlyList<string> Types, IReadOnlyList<string> Ineligible);

public record SetupStatus(int Employees, int Projects, int Shifts, int Holidays, int LeaveTypes, int Geofences)
{
    /// <summary>
    /// A new array is built on every access; Geofences is not one of the steps.
    /// </summary>
    public IReadOnlyList<(string Label, bool Done)> Steps => new (string, bool)[]
    {
        ("Team linked", Employees > 0), ("Leave types & allocations", LeaveTypes > 0), ("Shifts & roster", Shifts > 0),
        ("Holiday calendar", Holidays > 0), ("Projects for timesheets", Projects > 0),
    };
    /// <summary>
    /// With Employees 3 and all other counts 0, Done is 1 and Remaining is 4.
    /// </summary>
    public int Remaining => Steps.Count(s => !s.Done);
    public int Done => Steps.Count(s => s.Done);
}
public record ErpStatus(string Hub, bool Connected, int Employees, int Projects, int LatencyMs, string Reason);
public record TimesheetLine(string ProjectName, double Hours);
