/*
 * Exercises the member's request forms as Ben, a contract employee: leave with its balance,
 * eligibility and withdrawal, remote work, attendance corrections, leave encashment and
 * optional-holiday picks. Each test submits through the view model's commands, then reads the
 * lists, notices and errors it exposes. A change in validation order or message text therefore
 * breaks these assertions.
 */
using Xunit;
using static PridaLia.Desktop.Tests.Drive;

namespace PridaLia.Desktop.Tests;

[Collection("Server")]
public class RequestsTests
{
    /// <summary>A Monday a few weeks ahead, so no request here lands on a week-off or a past day.</summary>
    private static readonly DateTime Monday = Drive.Monday(3);

    [Fact]
    public async Task Leave_is_requested_counted_against_the_balance_and_withdrawn()
    {
        var vm = await SignedIn("ben");
        await Open(vm, Tab.Leave);
        // Earned Leave is for full-time staff only, so Ben, on contract, is not offered it and it
        // is named in the note instead.
        Assert.DoesNotContain("Earned Leave", vm.LeaveTypes);
        Assert.Equal("Not available to you: Earned Leave", vm.IneligibleNote);
        var before = vm.LeaveBalances.Single(b => b.Type == "Sick Leave");

        vm.SelectedLeaveType = "Sick Leave";
        (vm.LeaveStart, vm.LeaveEnd, vm.LeaveReason) = (Monday, Monday.AddDays(6), "Flu");
        // Monday to the following Sunday spans seven days, but only the five weekdays count. So 5
        // days are requested and taken from the balance while pending.
        await Run(vm.SubmitLeaveCommand);
        Assert.Equal("Leave requested", vm.Notice);
        var item = vm.LeaveItems[0];
        Assert.Equal(("Sick Leave", 5.0, "pending", "Flu"), (item.LeaveType, item.Days, item.Status, item.Reason));
        var after = vm.LeaveBalances.Single(b => b.Type == "Sick Leave");
        Assert.Equal((before.Used + 5, before.Available - 5), (after.Used, after.Available));

        (vm.LeaveEnd, vm.LeaveHalfDay) = (Monday, true);
        // A half day on a single date counts 0.5. The flag is cleared after the submit, so the
        // next request is full-day again.
        await Run(vm.SubmitLeaveCommand);
        Assert.Equal(0.5, vm.LeaveItems[0].Days);
        Assert.False(vm.LeaveHalfDay);

        // An end about 60 days out gives far more working days than Sick Leave's allocation of 8
        // less what is used, so the balance check refuses it.
        vm.LeaveEnd = Monday.AddDays(60);
        await Run(vm.SubmitLeaveCommand);
        Assert.StartsWith("Not enough Sick Leave left", vm.Error);

        await Run(vm.CancelLeaveCommand, vm.LeaveItems.Single(i => i.Id == item.Id));
        Assert.Equal("cancelled", vm.LeaveItems.Single(i => i.Id == item.Id).Status);
        Assert.False(vm.LeaveItems.Single(i => i.Id == item.Id).Cancellable);
        // Cancelled leave no longer counts as used, so only the pending half day remains on top of
        // the starting figure.
        Assert.Equal(before.Used + 0.5, vm.LeaveBalances.Single(b => b.Type == "Sick Leave").Used);
        await Run(vm.CancelLeaveCommand, vm.LeaveItems.Single(i => i.Id == item.Id));
        Assert.Equal("A cancelled request can't be withdrawn.", vm.Error);
    }

    [Fact]
    public async Task Leave_needs_a_type_and_an_eligible_one_and_a_working_day()
    {
        var vm = await SignedIn("ben");
        await Open(vm, Tab.Leave);
        int count = vm.LeaveItems.Count;
        vm.SelectedLeaveType = null;
        await Run(vm.SubmitLeaveCommand);
        Assert.Equal("Pick a leave type and dates.", vm.Error);

        vm.SelectedLeaveType = "Earned Leave";
        await Run(vm.SubmitLeaveCommand);
        Assert.Equal("Earned Leave is not available to you.", vm.Error);

        (vm.SelectedLeaveType, vm.LeaveStart, vm.LeaveEnd) = ("Casual Leave", Monday.AddDays(5), Monday.AddDays(6));
        // Monday plus 5 and plus 6 are Saturday and Sunday, both week-offs, so the range holds no
        // working day.
        await Run(vm.SubmitLeaveCommand);
        Assert.Equal("There are no working days in that range.", vm.Error);
        (vm.LeaveStart, vm.LeaveEnd) = (Monday, Monday.AddDays(-1));
        await Run(vm.SubmitLeaveCommand);
        Assert.Equal("The end date is before the start date.", vm.Error);
        // None of the refused submits added a leave item.
        Assert.Equal(count, vm.LeaveItems.Count);
    }

    [Fact]
    public async Task Remote_work_request_is_listed_as_pending()
    {
        var vm = await SignedIn("ben");
        await Open(vm, Tab.Requests);
        (vm.RemoteKind, vm.RemoteStart, vm.RemoteEnd, vm.RemoteReason) = ("on-duty", Monday, Monday.AddDays(1), "Client visit");
        await Run(vm.SubmitRemoteCommand);
        Assert.Equal("Remote request submitted", vm.Notice);
        var r = vm.RemoteRequests[0];
        Assert.Equal(("on-duty", Monday.ToString("yyyy-MM-dd"), Monday.AddDays(1).ToString("yyyy-MM-dd"), "pending"),
            (r.Kind, r.StartDate, r.EndDate, r.Status));
    }

    [Fact]
    public async Task Attendance_correction_needs_a_reason_and_out_after_in()
    {
        var vm = await SignedIn("ben");
        await Open(vm, Tab.Requests);
        int count = vm.Regularizations.Count;
        (vm.RegDate, vm.RegIn, vm.RegOut, vm.RegReason) = (DateTime.Today.AddDays(-1), "09:30", "17:00", " ");
        // A reason made only of a space counts as missing.
        await Run(vm.SubmitRegularizeCommand);
        Assert.Equal("Add a reason for the correction.", vm.Error);
        Assert.Equal(count, vm.Regularizations.Count);

        (vm.RegOut, vm.RegReason) = ("08:00", "Forgot to clock in");
        await Run(vm.SubmitRegularizeCommand);
        Assert.Equal("The clock-out time must be after the clock-in time.", vm.Error);

        vm.RegOut = "17:00";
        await Run(vm.SubmitRegularizeCommand);
        Assert.Equal("Correction request submitted", vm.Notice);
        var r = vm.Regularizations[0];
        // 09:30 to 17:00 is 7.5 h, which is 27000 seconds between the requested Unix times.
        Assert.Equal((DateTime.Today.AddDays(-1).ToString("yyyy-MM-dd"), "pending", 7.5 * 3600), (r.WorkDate, r.Status, r.RequestedOut - r.RequestedIn));
    }

    [Fact]
    public async Task Encashment_needs_positive_days_within_the_balance()
    {
        var vm = await SignedIn("ben");
        await Open(vm, Tab.Requests);
        vm.EncashType = "Casual Leave";
        // A non-number and zero are both refused with the same message.
        foreach (var bad in new[] { "two", "0" })
        {
            vm.EncashDays = bad;
            await Run(vm.SubmitEncashCommand);
            Assert.Equal("Enter the number of days to encash.", vm.Error);
        }
        // 99 days exceed Casual Leave's whole allocation of 12, whatever has already been used.
        vm.EncashDays = "99";
        await Run(vm.SubmitEncashCommand);
        Assert.StartsWith("Not enough Casual Leave left", vm.Error);

        // Fractional days are accepted.
        vm.EncashDays = "1.5";
        await Run(vm.SubmitEncashCommand);
        Assert.Equal("Encashment request submitted", vm.Notice);
        Assert.Equal(new EncashmentRequest(vm.Encashments[0].Id, "Casual Leave", 1.5, "pending"), vm.Encashments[0]);
    }

    [Fact]
    public async Task Optional_holidays_are_picked_up_to_the_quota_and_released()
    {
        var vm = await SignedIn("ben");
        await Open(vm, Tab.Requests);
        // The quota is 2 while three optional holidays are offered, so the third pick is refused.
        Assert.Equal("Choose up to 2 · 2 remaining", vm.OptionalHint);

        await Run(vm.ToggleHolidayCommand, vm.OptionalHolidays[0]);
        Assert.Equal("Holiday selected", vm.Notice);
        Assert.True(vm.OptionalHolidays[0].Picked);
        Assert.Equal("Choose up to 2 · 1 remaining", vm.OptionalHint);
        await Run(vm.ToggleHolidayCommand, vm.OptionalHolidays[1]);
        await Run(vm.ToggleHolidayCommand, vm.OptionalHolidays[2]);
        Assert.Equal("You have already chosen 2 optional holidays.", vm.Error);
        Assert.False(vm.OptionalHolidays[2].Picked);

        // Both picks are released, returning Ben to no picks, which the opening hint of 2
        // remaining depends on.
        await Run(vm.ToggleHolidayCommand, vm.OptionalHolidays[0]);
        Assert.Equal("Holiday released", vm.Notice);
        await Run(vm.ToggleHolidayCommand, vm.OptionalHolidays[1]);
        Assert.Equal("Choose up to 2 · 2 remaining", vm.OptionalHint);
    }
}
