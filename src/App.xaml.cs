using System.Windows;

namespace Causeway;

/// <summary>The application: starts MainWindow (App.xaml's StartupUri).</summary>
public partial class App : Application
{
}
