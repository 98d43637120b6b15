/*
 * Checks the pay and reporting views and the data exports. A salaried member sees a payslip while
 * the salary-less owner does not, and an approved ten-hour correction moves the owner's monthly
 * report figures by exact amounts. The exports return a member's own data, and the org-wide
 * attendance CSV only to managers.
 */
using System.Text.Json;
using Xunit;
using static PridaLia.Desktop.Tests.Drive;

namespace PridaLia.Desktop.Tests;

[Collection("Server")]
public class ReportsTests
{
    [Fact]
    public async Task Payslip_is_shown_for_a_salaried_member_and_not_for_the_owner()
    {
        var vm = await SignedIn("asha");
        await Open(vm, Tab.Payslip);
        Assert.True(vm.HasPayslip);
        var p = vm.Payslip!;
        // Asha's salary is 60000 with no deductions, so gross and net both equal it; the period is
        // the current month as yyyy-MM.
        Assert.Equal((DateTime.Today.ToString("yyyy-MM"), 60000.0, 0.0, 60000.0, "draft"), (p.Period, p.GrossPay, p.Deductions, p.NetPay, p.Status));
        // Worked minutes are shown as whole hours plus the remaining minutes, e.g. 125 minutes
        // gives 2h 5m.
        Assert.Equal($"Logged this month: {p.WorkedMinutes / 60}h {p.WorkedMinutes % 60}m", vm.PayslipWorked);

        var owner = await SignedIn("owner");
        await Open(owner, Tab.Payslip);
        Assert.False(owner.HasPayslip);
        Assert.StartsWith("Logged this month: ", owner.PayslipWorked);
    }

    [Fact]
    public async Task Reports_count_the_punches_of_the_month()
    {
        var vm = await SignedIn("owner");
        await Open(vm, Tab.Reports);
        var before = vm.Reports!;
        var row = vm.ReportRows.Single(r => r.Name == "Olivia Owner");
        Assert.Equal(["Olivia Owner", "Asha Rao", "Ben Cole"], vm.ReportRows.Select(r => r.Name));

        var api = await Client("owner");
        // 08:00 to 18:00 is 10 h worked and, against the 09:00 to 18:00 shift, 1 h overtime.
        // Because it starts before the shift, it must add a present day but no late one.
        await api.CreateRegularizationAsync(DateTime.Today.ToString("yyyy-MM-dd"), "08:00", "18:00", "Audit day");
        var item = (await api.ApprovalsAsync()).Last(i => i.KindLabel == "Correction");
        await api.DecideApprovalAsync(item.EndpointBase, item.Id, true);

        await Run(vm.RefreshCommand);
        var after = vm.ReportRows.Single(r => r.Name == "Olivia Owner");
        Assert.Equal((row.Present + 1, row.Late), (after.Present, after.Late));
        Assert.Equal((before.TotalWorkedHours + 10, before.TotalOtHours + 1, 3), (vm.Reports!.TotalWorkedHours, vm.Reports.TotalOtHours, vm.Reports.Employees));
        // The average is rebuilt from the old total, e.g. 2 present days averaging 9 h give (9 × 2
        // + 10) / 3 = 9.33 after rounding.
        Assert.Equal(Math.Round((row.AvgHours * row.Present + 10) / after.Present, 2), after.AvgHours);
    }

    [Fact]
    public async Task Exports_hold_the_users_own_data_and_the_orgs_punches_for_managers()
    {
        var ben = await SignedIn("ben");
        (ben.SelectedProject, ben.TaskText) = (ben.Projects[0], "Export check");
        await Run(ben.ClockInCommand);
        await Run(ben.ClockOutCommand);
        var api = await Client("ben");
        string day = Monday(7).ToString("yyyy-MM-dd");
        await api.CreateLeaveAsync("Sick Leave", day, day, "Export");

        using var mine = JsonDocument.Parse(await api.GetRawAsync("api/export/my-data.json"));
        var root = mine.RootElement;
        Assert.Equal("ben@demo.test", root.GetProperty("profile").GetProperty("email").GetString());
        Assert.Contains(root.GetProperty("punches").EnumerateArray(), p => p.GetProperty("task").GetString() == "Export check");
        Assert.Contains(root.GetProperty("leave").EnumerateArray(), l => l.GetProperty("start_date").GetString() == day);
        Assert.DoesNotContain("asha@demo.test", root.GetRawText());

        var e = await Assert.ThrowsAsync<HttpRequestException>(() => api.GetRawAsync("api/export/attendance.csv"));
        Assert.Equal("Only managers can do that.", e.Message);
        string[] csv = (await (await Client("owner")).GetRawAsync("api/export/attendance.csv")).TrimEnd('\n').Split('\n');
        Assert.Equal("email,name,date,clock_in,clock_out,minutes,project,task", csv[0]);
        // Ben's clock-in and clock-out on the first project, Payroll, must give exactly one CSV
        // row ending in that project and task. Every row must also keep the header's eight fields.
        Assert.Single(csv, l => l.StartsWith("ben@demo.test,Ben Cole,") && l.EndsWith(",Payroll,Export check"));
        Assert.All(csv.Skip(1), l => Assert.Equal(8, l.Split(',').Length));
    }
}
