/*
 * Tests the weekly timesheet as Ben through MainViewModel and as the owner through TimeApiClient.
 * The first test takes one week from draft to submitted: a refused line, two lines with the same
 * project and task, a delete, a copy from last week and the submit, after which new lines are
 * refused. The second test checks how the server validates line dates and refuses to submit an
 * empty week.
 */
using Xunit;
using static PridaLia.Desktop.Tests.Drive;

namespace PridaLia.Desktop.Tests;

[Collection("Server")]
public class TimesheetTests
{
    [Fact]
    public async Task Lines_are_added_summed_deleted_copied_and_the_week_submitted()
    {
        var vm = await SignedIn("ben");
        await Open(vm, Tab.Timesheet);
        var monday = Monday(0);
        string week = monday.ToString("yyyy-MM-dd");
        Assert.Equal($"Week of {week}  ·  Draft  ·  0 h", vm.TimesheetHeader);
        Assert.True(vm.TimesheetIsDraft);

        (vm.TsProject, vm.TsDate, vm.TsTask, vm.TsHours) = (vm.Projects[0], DateTime.Today, "Ledger", " ");
        await Run(vm.AddTimesheetLineCommand);
        // Blank hours are refused before any line is saved.
        Assert.Equal("Enter the hours for the line.", vm.Error);
        Assert.Empty(vm.TimesheetRawLines);
        foreach (var hours in new[] { "3", "2.5" })
        {
            (vm.TsTask, vm.TsHours) = ("Ledger", hours);
            await Run(vm.AddTimesheetLineCommand);
        }
        Assert.Equal("Line added", vm.Notice);
        Assert.Equal(("", ""), (vm.TsTask, vm.TsHours));
        // TimesheetLines sums per project, so the 3 h and 2.5 h Ledger lines show as one Payroll
        // entry of 5.5, while TimesheetRawLines keeps the two lines separate.
        Assert.Equal([new TimesheetLine("Payroll", 5.5)], vm.TimesheetLines);
        Assert.Equal("Payroll · Ledger", vm.TimesheetRawLines[0].Display);
        Assert.EndsWith("5.5 h", vm.TimesheetHeader);

        // The delete command takes the raw line to remove as its parameter.
        await Run(vm.DeleteTimesheetLineCommand, vm.TimesheetRawLines[0]);
        Assert.Equal("Line removed", vm.Notice);
        Assert.Single(vm.TimesheetRawLines);

        await Run(vm.CopyLastWeekCommand);
        Assert.Equal("Last week has no lines to copy.", vm.Error);
        string lastMonday = monday.AddDays(-7).ToString("yyyy-MM-dd");
        // Adds a 4 h Docs line for project 2, which the copy shows as Website, dated last Monday,
        // through a second client.
        await (await Client("ben")).AddTimesheetLineAsync(lastMonday, 2, "Docs", lastMonday, 4);
        await Run(vm.CopyLastWeekCommand);
        Assert.Equal("Copied last week's lines", vm.Notice);
        // The copied line keeps its project, task and hours but is redated to this week's Monday.
        // Its new Id is read back from the list.
        Assert.Contains(new TimesheetLineFull(vm.TimesheetRawLines.Single(l => l.ProjectName == "Website").Id, "Website", "Docs", week, 4),
            vm.TimesheetRawLines);

        await Run(vm.SubmitTimesheetCommand);
        Assert.Equal("Timesheet submitted for approval", vm.Notice);
        Assert.Contains("·  Submitted  ·", vm.TimesheetHeader);
        Assert.False(vm.TimesheetIsDraft);
        vm.TsHours = "1";
        await Run(vm.AddTimesheetLineCommand);
        Assert.Equal("This week's timesheet is submitted.", vm.Error);
    }

    [Fact]
    public async Task A_line_outside_the_week_and_an_empty_week_are_refused()
    {
        var api = await Client("owner");
        var week = await api.TimesheetAsync();
        var e = await Assert.ThrowsAsync<HttpRequestException>(() =>
            api.AddTimesheetLineAsync(week.WeekStart, 1, "x", week.Days![0][..8] + "00", 1));
        Assert.Equal("Enter a valid date (yyyy-MM-dd).", e.Message);
        e = await Assert.ThrowsAsync<HttpRequestException>(() =>
            api.AddTimesheetLineAsync(week.WeekStart, 1, "x", DateOnly.Parse(week.WeekStart).AddDays(7).ToString("yyyy-MM-dd"), 1));
        Assert.Equal("The date is outside this week.", e.Message);
        e = await Assert.ThrowsAsync<HttpRequestException>(() => api.SubmitTimesheetAsync(week.WeekStart));
        Assert.Equal("Add a line before you submit.", e.Message);
    }
}
