using System.Windows;

namespace PridaLia.Desktop;

/// <summary>The application; it opens MainWindow at start.</summary>
public partial class App : Application
{
}
