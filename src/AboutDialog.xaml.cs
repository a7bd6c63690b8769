/*
 * Shows the About window. The version text is the running assembly's major.minor.build, followed
 * by the last write date of that assembly's file. Clicked hyperlinks open through the shell's
 * default handler.
 */
using System.Windows;
using System.Diagnostics;
using System.IO;

namespace CalvoRio
{
    public partial class AboutDialog : Window
    {
        public AboutDialog()
        {
            InitializeComponent();

            //Get version from the assembly
            System.Version version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            RunVersion.Text = $"{version.Major}.{version.Minor}.{version.Build}";

            // Build date taken from the last write time of the assembly
            DateTime buildDate = File.GetLastWriteTime(System.Reflection.Assembly.GetExecutingAssembly().Location);
            RunVersion.Text += $" (Built: {buildDate:MMM dd, yyyy})";
        }

        private void Hyperlink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = e.Uri.AbsoluteUri,
                UseShellExecute = true
            });
            // Marking the event handled stops it from being passed on after the link has been
            // opened.
            e.Handled = true;
        }
    }
}
