/*
 * Immutable records carrying timesheet weeks, roster grids and team months, with two computed
 * properties that derive a line label and an editable-week flag.
 */
using System.Collections.Generic;

namespace PridaLia.Desktop;

public record TimesheetLineFull(long Id, string ProjectName, string? Task, string WorkDate, double Hours)
{
    /// <summary>
    /// Joins project and task with a middle dot, so "Alpha" and "QA" give "Alpha · QA"; a null or
    /// empty Task yields only the project name.
    /// </summary>
    public string Display => string.IsNullOrEmpty(Task) ? ProjectName : $"{ProjectName} · {Task}";
}

/// <summary>
/// RawLines and Days stay null when callers omit them, so readers must check before use.
/// </summary>
public record TimesheetWeek(string WeekStart, string Status, double TotalHours,
                            IReadOnlyList<TimesheetLine> Lines,
                            IReadOnlyList<TimesheetLineFull>? RawLines = null,
                            IReadOnlyList<string>? Days = null)
{
    /// <summary>
    /// True for null, empty, "draft" or "rejected" Status; the comparison is case-sensitive, so
    /// "Draft" counts as not a draft.
    /// </summary>
    public bool IsDraft => string.IsNullOrEmpty(Status) || Status == "draft" || Status == "rejected";
}

public record EmpRef(string Name, string Email);

public record RosterShift(long Id, string Name);
public record RosterData(string Start,
                         IReadOnlyList<string> Dates,
                         IReadOnlyList<RosterShift> Shifts,
                         IReadOnlyList<EmpRef> Employees,
                         IReadOnlyDictionary<string, Dictionary<string, string>> Grid,
                         IReadOnlyDictionary<string, long> Defaults);

/// <summary>
/// A team month: Cells maps a lowercased email to day-of-month → mark, Off maps it to the days off.
/// </summary>
public record TeamMonth(string Month, int DaysInMonth, string First,
                        IReadOnlyList<EmpRef> Employees,
                        IReadOnlyDictionary<string, Dictionary<int, string>> Cells,
                        IReadOnlyDictionary<string, HashSet<int>> Off);
