/*
 * Drives a full approval round against the server. Asha files one request of each kind she can
 * make and Ben files an attendance correction. The owner's approvals view must list each request
 * with its summary text, decide them one at a time and then in bulk. The member side is then
 * checked for the outcomes and the alerts they raise. A second test shows that a member is kept
 * out of the approvals view.
 */
using Xunit;
using static PridaLia.Desktop.Tests.Drive;

namespace PridaLia.Desktop.Tests;

[Collection("Server")]
public class ApprovalsTests
{
    [Fact]
    public async Task Owner_decides_a_members_requests_and_the_member_sees_the_outcome()
    {
        var asha = await Client("asha");
        string today = DateTime.Today.ToString("yyyy-MM-dd"), day = Monday(5).ToString("yyyy-MM-dd");
        var week = await asha.TimesheetAsync();
        await asha.AddTimesheetLineAsync(week.WeekStart, 1, "Close", today, 8);
        await asha.SubmitTimesheetAsync(week.WeekStart);
        await asha.CreateLeaveAsync("Earned Leave", day, day, "Trip", halfDay: true);
        await asha.CreateRemoteAsync("wfh", day, day, "Plumber");
        await asha.CreateEncashmentAsync("Casual Leave", 1);
        // The correction is Ben's: a punch at 09:00 today would stand before Asha's own clock-in.
        var ben = await Client("ben");
        await ben.CreateRegularizationAsync(today, "09:00", "18:00", "Badge broke");
        // Ben's logged minutes are read before the owner approves his 09:00 to 18:00 correction,
        // so the later check can expect exactly 540 more minutes (9 h × 60).
        int workedBefore = (await ben.PayslipAsync()).WorkedMinutes;

        var vm = await SignedIn("owner");
        Assert.True(vm.HasApprovals);
        var mine = vm.Approvals.Select(a => a.Item).Where(i => i.Who == "Asha Rao").ToList();
        string Detail(string label) => mine.Single(i => i.KindLabel == label).Detail;
        Assert.Equal($"Week of {week.WeekStart} · 8 h", Detail("Timesheet"));
        Assert.Equal($"Earned Leave · {day} → {day} · 0.5d", Detail("Leave"));
        Assert.Equal($"wfh · {day} → {day}", Detail("Remote"));
        Assert.Equal("Encash 1d Casual Leave", Detail("Encashment"));
        // The weekend-work and shift-swap rows come from requests the server seeds for Asha, with
        // Ben as the swap partner, so only their fixed prefixes are checked.
        Assert.StartsWith("Work on ", Detail("Weekend work"));
        Assert.StartsWith("Swap with Ben Cole · ", Detail("Shift swap"));

        // Last picks one item even when several of the same kind and person are already listed.
        ApprovalItem Item(string label, string who = "Asha Rao") => vm.Approvals.Select(a => a.Item).Last(i => i.Who == who && i.KindLabel == label);
        var correction = Item("Correction", "Ben Cole");
        Assert.Equal("Attendance correction · " + today, correction.Detail);
        var leave = Item("Leave");
        await Run(vm.ApproveCommand, leave);
        Assert.Equal("Approved", vm.Notice);
        Assert.DoesNotContain(vm.Approvals, a => a.Item == leave);
        await Run(vm.ApproveCommand, correction);
        await Run(vm.RejectCommand, Item("Remote"));
        Assert.Equal("Rejected", vm.Notice);
        // Deciding an already approved request a second time must fail with an error rather than
        // approve it again.
        await Run(vm.ApproveCommand, leave);
        Assert.Equal("This request is already approved.", vm.Error);

        Assert.Equal("approved", (await asha.LeaveAsync()).Items.Single(i => i.StartDate == day).Status);
        Assert.Equal("rejected", (await asha.RemoteRequestsAsync()).Single(r => r.StartDate == day).Status);
        Assert.Equal(workedBefore + 540, (await ben.PayslipAsync()).WorkedMinutes);

        var member = await SignedIn("asha");
        await Open(member, Tab.Alerts);
        // The remote rejection was the last decision on Asha's requests, since the correction in
        // between was Ben's. It therefore heads her newest-first alerts and is still unread.
        Assert.Equal(("Remote work request rejected", "rejected", true), (member.Alerts[0].Title, member.Alerts[0].Status, member.Alerts[0].Unread));
        Assert.Contains(member.Alerts, a => a.Title == "Leave request approved");
        Assert.True(member.Alerts.Zip(member.Alerts.Skip(1)).All(p => p.First.At >= p.Second.At));

        // The count is taken before the bulk approval, which covers every item still listed,
        // including Asha's submitted timesheet. Afterwards nothing is selected, so a bulk reject
        // has nothing to act on.
        int left = vm.Approvals.Count;
        vm.SelectAllApprovalsCommand.Execute(null);
        Assert.All(vm.Approvals, a => Assert.True(a.IsSelected));
        await Run(vm.BulkApproveCommand);
        Assert.Equal($"Approved {left} requests", vm.Notice);
        Assert.False(vm.HasApprovals);
        await Run(vm.BulkRejectCommand);
        Assert.Equal("Select at least one request first.", vm.Error);
        Assert.Equal("approved", (await asha.TimesheetAsync()).Status);
    }

    [Fact]
    public async Task A_member_is_refused_the_approvals()
    {
        var vm = await SignedIn("asha");
        await Open(vm, Tab.Approvals);
        Assert.Equal("Only managers can do that.", vm.Error);
        Assert.Empty(vm.Approvals);
    }
}
