using System.Windows;

namespace CalvoRio;
/// <summary>
/// Interaction logic for App.xaml
/// </summary>
public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e) 
    {
        base.OnStartup(e);

        // Every exception reaching the dispatcher is shown and marked handled, so the app keeps
        // running.
        this.DispatcherUnhandledException += (s, ex) =>
        {
            MessageBox.Show(ex.Exception.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            ex.Handled = true;
        };
    }
}
