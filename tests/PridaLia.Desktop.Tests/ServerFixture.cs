using System.Windows.Input;
using Microsoft.AspNetCore.Builder;
using TimeServer;
using Xunit;

namespace PridaLia.Desktop.Tests;

/// <summary>Hosts the stand-in server in-process once per run and points FINITETIME_URL at it.</summary>
public sealed class ServerFixture : IAsyncLifetime
{
    private WebApplication? _app;

    public async Task InitializeAsync()
    {
        _app = TimeServerApp.Create(["--urls", "http://127.0.0.1:0"]);
        await _app.StartAsync();
        Environment.SetEnvironmentVariable("FINITETIME_URL", _app.Urls.First());
    }

    public async Task DisposeAsync() => await _app!.DisposeAsync();
}

[CollectionDefinition("Server")]
public sealed class ServerCollection : ICollectionFixture<ServerFixture>;

/// <summary>Drives MainViewModel as MainWindow does.</summary>
public static class Drive
{
    public static async Task<MainViewModel> SignedIn(string who)
    {
        var vm = new MainViewModel();
        await vm.SignInAsync($"{who}@demo.test", who + "123");
        Assert.True(vm.SignedIn, vm.Error);
        return vm;
    }

    public static Task Run(ICommand command, object? parameter = null) => ((AsyncRelayCommand)command).ExecuteAsync(parameter);

    public static Task Open(MainViewModel vm, Tab tab)
    {
        vm.CurrentTab = tab;
        return Run(vm.RefreshCommand);
    }

    /// <summary>The Monday of the week that is the given number of weeks from this one.</summary>
    public static DateTime Monday(int weeks) => DateTime.Today.AddDays(7 * weeks - ((int)DateTime.Today.DayOfWeek + 6) % 7);

    public static async Task<TimeApiClient> Client(string who)
    {
        var api = new TimeApiClient();
        await api.LoginAsync($"{who}@demo.test", who + "123");
        return api;
    }
}
