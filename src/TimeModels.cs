/*
 * Immutable records describing a signed-in user, today's clock punch and shift flags, projects,
 * leave balances and the month's payslip, with derived properties for open state and display text.
 */
using System;

namespace PridaLia.Desktop;

public record TimeUser(string Email, string Name, string Role, bool IsManager, string Org);
public record Punch(string Status, double? ClockIn, double? ClockOut, int TotalMinutes, string ProjectName, string Task)
{
    public bool IsOpen => Status == "open";
}
public record TodayStatus(Punch? Punch, string ShiftName, int DayMinutes, bool Late = false, bool EarlyOut = false, bool Undertime = false)
{
    /// <summary>
    /// A null punch gives false, because null never equals "open".
    /// </summary>
    public bool IsClockedIn => Punch?.Status == "open";
    public bool HasFlags => Late || EarlyOut || Undertime;
}
public record Project(string Id, string Name, string Code)
{
    /// <summary>
    /// Name "Alpha" with Code "A1" shows "Alpha (A1)"; an empty or null code shows just "Alpha".
    /// </summary>
    public string Display => string.IsNullOrEmpty(Code) ? Name : $"{Name} ({Code})";
}
public record LeaveBalance(string Type, double Allocation, double Used, double Available);

/// <summary>This month's payslip summary; the slip fields are blank when HasSlip is false.</summary>
public record Payslip(string Period, bool HasSlip, string SlipNo, double GrossPay, double Deductions, double NetPay, string Status, int WorkedMinutes);
