using System.Windows;
using CalvoRio;

namespace CalvoRio;
/// <summary>
/// Interaction logic for App.xaml
/// </summary>
public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e) 
    {
        base.OnStartup(e);

        // Every exception reaching the dispatcher is marked handled, so the app keeps running.
        this.DispatcherUnhandledException += (s, ex) =>
        {
            ex.Handled = true;
        };
    }
}
