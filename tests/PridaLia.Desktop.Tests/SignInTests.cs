using Xunit;

namespace PridaLia.Desktop.Tests;

[Collection("Server")]
public class SignInTests
{
    [Fact]
    public async Task Missing_email_or_blank_password_is_refused_before_any_call()
    {
        var vm = new MainViewModel();
        await vm.SignInAsync("", "asha123");
        Assert.Equal("Enter your email and password.", vm.Error);
        vm.Error = null;
        await vm.SignInAsync("asha@demo.test", "   ");
        Assert.Equal("Enter your email and password.", vm.Error);
        Assert.False(vm.SignedIn);
    }
}
