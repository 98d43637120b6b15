/*
 * Tests the Today card: clocking in and out through MainViewModel, the checks that refuse a bad
 * clock-in or clock-out, and the owner's setup card with sample data. Each clock action updates
 * Today, and the headline and subtitle follow from whether its punch is open or closed.
 */
using Xunit;
using static PridaLia.Desktop.Tests.Drive;

namespace PridaLia.Desktop.Tests;

[Collection("Server")]
public class TodayTests
{
    [Fact]
    public async Task Clock_in_then_out_updates_today()
    {
        var vm = await SignedIn("asha");
        // Projects[1] is Website for Asha, which the punch check below expects.
        vm.SelectedProject = vm.Projects[1];
        vm.TaskText = "Landing page";
        await Run(vm.ClockInCommand);
        Assert.Null(vm.Error);
        Assert.True(vm.IsClockedIn);
        Assert.Equal("You're clocked in", vm.TodayHeadline);
        Assert.StartsWith("In: ", vm.TodaySub);
        Assert.Equal(("Website", "Landing page"), (vm.Today!.Punch!.ProjectName, vm.Today.Punch.Task));
        // A successful clock-in clears the task box.
        Assert.Equal("", vm.TaskText);

        vm.TaskText = "Again";
        // A second clock-in while the punch is still open is refused.
        await Run(vm.ClockInCommand);
        Assert.Equal("You're already clocked in.", vm.Error);

        await Run(vm.ClockOutCommand);
        Assert.Equal("Clocked out", vm.Notice);
        Assert.False(vm.IsClockedIn);
        Assert.Equal("You're clocked out", vm.TodayHeadline);
        Assert.Equal("closed", vm.Today!.Punch!.Status);
        Assert.Contains("   Out: ", vm.TodaySub);
        // DayMinutes covers the whole day, so it is at least this punch's total.
        Assert.True(vm.Today.DayMinutes >= vm.Today.Punch.TotalMinutes);
    }

    [Fact]
    public async Task Clock_in_needs_a_project_and_a_task_and_clock_out_needs_an_open_punch()
    {
        var vm = await SignedIn("ben");
        vm.SelectedProject = vm.Projects[0];
        // A whitespace-only task is refused even though a project is picked.
        vm.TaskText = "  ";
        await Run(vm.ClockInCommand);
        Assert.Equal("Add a task to clock in.", vm.Error);
        Assert.False(vm.IsClockedIn);
        vm.SelectedProject = null;
        vm.TaskText = "Audit";
        await Run(vm.ClockInCommand);
        Assert.Equal("Pick a project to clock in.", vm.Error);

        // Ben never clocked in, so clock-out has no open punch to close.
        await Run(vm.ClockOutCommand);
        Assert.Equal("You're not clocked in.", vm.Error);
    }

    [Fact]
    public async Task Owner_sees_the_setup_card_and_loads_then_removes_sample_data()
    {
        var vm = await SignedIn("owner");
        Assert.True(vm.ShowSetupCard);
        Assert.False(vm.ShowWelcome);
        Assert.Equal("4 of 5 done — a few steps to get your team fully running.", vm.SetupSummary);
        Assert.Equal("○  Team linked", vm.SetupSteps[0]);
        // Team linked is shown as open with ○, while Shifts & roster is shown as done with ✓.
        Assert.Equal("✓  Shifts & roster", vm.SetupSteps[2]);
        Assert.Equal("○ ERP FiniteERP offline", vm.ErpStatusText);
        // The counts are kept from before the load so the load and the removal can be checked as
        // changes against them.
        var before = vm.Setup!;

        await Run(vm.SampleLoadCommand);
        Assert.Equal("Sample shifts & holidays added — explore away", vm.Notice);
        Assert.Equal((before.Shifts + 2, before.Holidays + 2), (vm.Setup!.Shifts, vm.Setup.Holidays));
        // Loading the sample a second time does not add the shifts again.
        await Run(vm.SampleLoadCommand);
        Assert.Equal(before.Shifts + 2, vm.Setup!.Shifts);

        await Run(vm.SampleRemoveCommand);
        Assert.Equal("Sample data removed", vm.Notice);
        Assert.Equal((before.Shifts, before.Holidays), (vm.Setup!.Shifts, vm.Setup.Holidays));

        // DismissSetupCommand is run with plain Execute, and the card is expected to be hidden
        // straight after, with no await.
        vm.DismissSetupCommand.Execute(null);
        Assert.False(vm.ShowSetupCard);
    }

    [Fact]
    public async Task A_member_gets_the_welcome_card_and_no_setup()
    {
        var vm = await SignedIn("asha");
        Assert.True(vm.ShowWelcome);
        Assert.False(vm.ShowSetupCard);
        Assert.Null(vm.ErpStatusText);
        await Run(vm.SampleLoadCommand);
        // A member's sample load is refused with the manager-only message.
        Assert.Equal("Only managers can do that.", vm.Error);
        vm.DismissWelcomeCommand.Execute(null);
        Assert.False(vm.ShowWelcome);
    }
}
