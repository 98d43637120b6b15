/*
 * Binds the window to a single view model and forwards sign-in clicks to it.
 */
using System;
using System.Windows;

namespace PridaLia.Desktop;

public partial class MainWindow : Window
{
    private readonly MainViewModel _vm = new();

    public MainWindow()
    {
        InitializeComponent();
        DataContext = _vm;
    }

    private async void OnSignIn(object sender, RoutedEventArgs e)
    {
        // Only the email is trimmed; the password passes through unchanged.
        await _vm.SignInAsync(EmailBox.Text.Trim(), PwBox.Password);
    }
}
