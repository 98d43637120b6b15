/*
 * Tests sign-in, sign-out and session handling against the in-process server, both through
 * MainViewModel and directly through TimeApiClient. Each test builds its own view model or client,
 * so the only state the tests share is the server's.
 */
using Xunit;
using static PridaLia.Desktop.Tests.Drive;

namespace PridaLia.Desktop.Tests;

/// <summary>
/// Joining the Server collection makes xUnit share one ServerFixture across the classes in it and
/// run them one after another, so FINITETIME_URL is set before any client is built.
/// </summary>
[Collection("Server")]
public class SignInTests
{
    [Fact]
    public async Task Missing_email_or_blank_password_is_refused_before_any_call()
    {
        var vm = new MainViewModel();
        await vm.SignInAsync("", "asha123");
        Assert.Equal("Enter your email and password.", vm.Error);
        // Error is reset between the two calls so the second assertion cannot pass on the first
        // call's leftover text.
        vm.Error = null;
        await vm.SignInAsync("asha@demo.test", "   ");
        Assert.Equal("Enter your email and password.", vm.Error);
        Assert.False(vm.SignedIn);
    }

    [Fact]
    public async Task Sign_in_loads_the_user_today_projects_and_announcements()
    {
        var vm = await SignedIn("owner");
        Assert.Equal(new TimeUser("owner@demo.test", "Olivia Owner", "owner", true, "Demo Org"), vm.User);
        Assert.True(vm.IsManager);
        Assert.False(vm.ShowLogin);
        Assert.Equal("General", vm.Today!.ShiftName);
        Assert.Equal(["Payroll (PR1)", "Website (WEB)"], vm.Projects.Select(p => p.Display));
        Assert.True(vm.HasAnnouncements);
    }

    [Fact]
    public async Task A_wrong_password_shows_the_servers_message()
    {
        var vm = new MainViewModel();
        await vm.SignInAsync("asha@demo.test", "nope");
        Assert.Equal("Wrong email or password.", vm.Error);
        Assert.False(vm.SignedIn);
        Assert.True(vm.ShowLogin);
    }

    [Fact]
    public async Task Sign_out_returns_to_the_login_and_clears_the_projects()
    {
        var vm = await SignedIn("asha");
        await Run(vm.SignOutCommand);
        Assert.False(vm.SignedIn);
        Assert.True(vm.ShowLogin);
        Assert.Empty(vm.Projects);
        Assert.Null(vm.User);
    }

    [Fact]
    public async Task A_registered_push_target_turns_native_push_on_for_that_user_only()
    {
        var ben = await Client("ben");
        await ben.RegisterPushTargetAsync("device-ben-1");
        Assert.True(await ben.NativePushConfiguredAsync());
        Assert.False(await (await Client("asha")).NativePushConfiguredAsync());
        // The same client that just registered is reused to send a whitespace-only target, and the
        // server's refusal text comes back as the HttpRequestException message.
        var empty = await Assert.ThrowsAsync<HttpRequestException>(() => ben.RegisterPushTargetAsync(" "));
        Assert.Equal("A push target is required.", empty.Message);
    }

    [Fact]
    public async Task A_request_without_a_session_is_refused_with_the_servers_message()
    {
        var api = new TimeApiClient();
        // With no login made, MeAsync fails with the server's message, while
        // NativePushConfiguredAsync returns false instead of throwing.
        var e = await Assert.ThrowsAsync<HttpRequestException>(api.MeAsync);
        Assert.Equal("Please sign in to continue.", e.Message);
        Assert.False(await api.NativePushConfiguredAsync());
    }
}
