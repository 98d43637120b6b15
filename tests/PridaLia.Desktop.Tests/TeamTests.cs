/*
 * Covers the manager's roster grid and the team month view. The roster test changes cells through
 * MainViewModel, then reads the saved grid back through a separate owner client, so the view model
 * and what the server stored are checked against each other. The team month test files Ben's leave
 * and remote requests three months ahead, approves them as the owner, and checks the letter codes
 * and day-off lists that TeamMonthAsync returns.
 */
using Xunit;
using static PridaLia.Desktop.Tests.Drive;

namespace PridaLia.Desktop.Tests;

[Collection("Server")]
public class TeamTests
{
    /// <summary>
    /// Formats a date as yyyy-MM-dd, the form the roster grid uses as its day keys.
    /// </summary>
    private static string Iso(DateTime d) => d.ToString("yyyy-MM-dd");

    /// <summary>
    /// Polls done every 10 ms for at most 200 tries, about two seconds, because a cell change saves
    /// without being awaited and its notice arrives later. The final assert fails the test if it
    /// never arrives.
    /// </summary>
    private static async Task Until(Func<bool> done)
    {
        for (int i = 0; i < 200 && !done(); i++) await Task.Delay(10);
        Assert.True(done());
    }

    [Fact]
    public async Task Roster_cells_save_on_change_and_the_week_moves_and_auto_fills()
    {
        var vm = await SignedIn("owner");
        await Open(vm, Tab.Roster);
        Assert.Equal(Iso(Monday(0)), vm.RosterHeader);
        // [5..] drops the year prefix, so RosterDates holds MM-dd labels and index 6 is the
        // Sunday.
        Assert.Equal(Iso(Monday(0).AddDays(6))[5..], vm.RosterDates[6]);
        Assert.Equal(["Olivia Owner", "Asha Rao", "Ben Cole"], vm.RosterRows.Select(r => r.Name));

        await Run(vm.RosterNextCommand);
        await Run(vm.RosterNextCommand);
        Assert.Equal(Iso(Monday(2)), vm.RosterHeader);
        var row = vm.RosterRows.Single(r => r.Name == "Ben Cole");
        // Two weeks ahead nothing is set for Ben yet, so every day shows option 2, General. The
        // tuple checks the index and its label together.
        Assert.All(row.Cells, c => Assert.Equal((2, "General"), (c.SelectedIndex, c.Options[c.SelectedIndex])));
        row.Cells[1].SelectedIndex = 1;
        await Until(() => vm.Notice == $"Saved ben · {Iso(Monday(2).AddDays(1))}");
        vm.Notice = null;
        // Choosing index 0 saves nothing and raises no notice. Cell 2 therefore stays unsaved and
        // reloads as 2, and cell 3 only saves when it is set back to 2.
        row.Cells[2].SelectedIndex = 0;
        row.Cells[3].SelectedIndex = 0;
        Assert.Null(vm.Notice);
        row.Cells[3].SelectedIndex = 2;
        await Until(() => vm.Notice == $"Saved ben · {Iso(Monday(2).AddDays(3))}");

        await Run(vm.RefreshCommand);
        row = vm.RosterRows.Single(r => r.Name == "Ben Cole");
        Assert.Equal([2, 1, 2, 2], row.Cells.Take(4).Select(c => c.SelectedIndex));
        var api = await Client("owner");
        var grid = (await api.RosterAsync(Iso(Monday(2)))).Grid["ben@demo.test"];
        // Only the two saved days are stored: option 1 is stored as "off" and option 2 as "1".
        Assert.Equal(new Dictionary<string, string> { [Iso(Monday(2).AddDays(1))] = "off", [Iso(Monday(2).AddDays(3))] = "1" }, grid);

        await Run(vm.AutoFillCommand);
        Assert.Equal("Auto-filled", vm.Notice);
        grid = (await api.RosterAsync(Iso(Monday(2)))).Grid["ben@demo.test"];
        // Auto-fill puts "1" on Monday through Friday, keeps Tuesday's existing "off", and leaves
        // the weekend without entries.
        Assert.Equal(["1", "off", "1", "1", "1"], Enumerable.Range(0, 5).Select(i => grid[Iso(Monday(2).AddDays(i))]));
        Assert.False(grid.ContainsKey(Iso(Monday(2).AddDays(5))));

        await Run(vm.RosterPrevCommand);
        Assert.Equal(Iso(Monday(1)), vm.RosterHeader);
        var e = await Assert.ThrowsAsync<HttpRequestException>(() => api.SetRosterCellAsync("nobody@demo.test", Iso(Monday(1)), 1));
        Assert.Equal("Unknown employee.", e.Message);
    }

    [Fact]
    public async Task Team_month_marks_approved_leave_and_remote_work_and_collects_days_off()
    {
        var ben = await Client("ben");
        var owner = await Client("owner");
        var first = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1).AddMonths(3);
        // Moves a Saturday forward two days and a Sunday one day, so the half day and the day off
        // always fall on a weekday.
        static DateTime Weekday(DateTime d) => d.AddDays(d.DayOfWeek switch { DayOfWeek.Saturday => 2, DayOfWeek.Sunday => 1, _ => 0 });
        DateTime half = Weekday(first.AddDays(9)), off = Weekday(first.AddDays(24));
        // This leave starts three days before the month, so only days 1 to 3 of the month are
        // expected as L.
        await ben.CreateLeaveAsync("Casual Leave", Iso(first.AddDays(-3)), Iso(first.AddDays(2)), "Trip");
        await ben.CreateLeaveAsync("Casual Leave", Iso(half), Iso(half), "Dentist", halfDay: true);
        await ben.CreateRemoteAsync("wfh", Iso(first.AddDays(14)), Iso(first.AddDays(14)), "");
        await ben.CreateRemoteAsync("on-duty", Iso(first.AddDays(19)), Iso(first.AddDays(20)), "");
        // Only pending requests that start on or after the leave's start day are approved. Leave
        // ids arrive as strings and are parsed, while remote ids are already numeric.
        foreach (var l in (await ben.LeaveAsync()).Items.Where(l => l.Status == "pending" && l.StartDate.CompareTo(Iso(first.AddDays(-3))) >= 0))
            await owner.DecideApprovalAsync("api/leave", long.Parse(l.Id), true);
        foreach (var r in (await ben.RemoteRequestsAsync()).Where(r => r.Status == "pending" && r.StartDate.CompareTo(Iso(first)) >= 0))
            await owner.DecideApprovalAsync("api/remote", r.Id, true);
        await owner.SetRosterCellAsync("ben@demo.test", Iso(off), 0, off: true);

        var m = await owner.TeamMonthAsync(first.ToString("yyyy-MM"));
        Assert.Equal((first.ToString("yyyy-MM"), DateTime.DaysInMonth(first.Year, first.Month)), (m.Month, m.DaysInMonth));
        var cells = m.Cells["ben@demo.test"];
        Assert.Equal(["L", "L", "L"], new[] { 1, 2, 3 }.Select(d => cells[d]));
        // Day 15 is first.AddDays(14), the single wfh day, shown as W. The on-duty span covers
        // days 20 and 21 and shows as O, and the half-day leave shows as H.
        Assert.Equal(("H", "W", "O", "O"), (cells[half.Day], cells[15], cells[20], cells[21]));
        // Asha must have no entry on day 15, because the remote day was requested for Ben only.
        Assert.False(m.Cells.ContainsKey("asha@demo.test") && m.Cells["asha@demo.test"].ContainsKey(15));
        // This is the day of the month of the first Saturday. Every employee's Off list must
        // include it.
        int saturday = Enumerable.Range(1, 7).First(d => first.AddDays(d - 1).DayOfWeek == DayOfWeek.Saturday);
        Assert.All(m.Off.Values, days => Assert.Contains(saturday, days));
        Assert.Contains(off.Day, m.Off["ben@demo.test"]);
        Assert.DoesNotContain(off.Day, m.Off["asha@demo.test"]);

        Assert.Contains(1, (await owner.TeamMonthAsync(DateTime.Today.Year + "-01")).Off["asha@demo.test"]);
        // Month 13 fails the yyyy-MM check and returns the server's format message.
        var e = await Assert.ThrowsAsync<HttpRequestException>(() => owner.TeamMonthAsync("2026-13"));
        Assert.Equal("Enter the month as yyyy-MM.", e.Message);
    }
}
