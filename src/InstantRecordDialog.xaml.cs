/*
 * Lets the user adjust recording defaults and pick a machine before an instant recording. The
 * dialog binds directly to the AppSettings it is given, so the buttons change that object in place
 * in 5-minute steps and then refresh their text boxes. The machine list shows only machines marked
 * running in AppRunning. Yes stores the chosen name and closes with DialogResult true.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace CalvoRio
{
    public partial class InstantRecordDialog : Window
    {
        /// <summary>
        /// Set only in Yes_Click.
        /// </summary>
        public string _machineName;

        private AppSettings _settings;

        public InstantRecordDialog(AppSettings currentSettings)
        {
            InitializeComponent();
            _settings = currentSettings;
            if (_settings.UiScale > 0)
            {
                WindowScale.ScaleX = _settings.UiScale;
                WindowScale.ScaleY = _settings.UiScale;
            }

            // 1. Initialize format list
            var formats = new List<string> { ".mp4", ".ts", ".mkv" };
            ComboFormat.ItemsSource = formats;

            // 2. Set default selection from settings
            if (!formats.Contains(_settings.DefaultRecordingFormat))
            {
                // An unlisted stored format is replaced with .mp4 in the shared settings object
                // itself.
                _settings.DefaultRecordingFormat = formats[0];
            }

            //Remove any machines that aren't running TalbeVex
            ComboMachines.ItemsSource = GlobalState._currentSettings.AppRunning
                        .Where(kvp => kvp.Value)
                        .Select(kvp => kvp.Key).ToList();
                        
            // This machine is preselected only if it is in KnownMachines and also in the running
            // list; otherwise nothing is selected.
            ComboMachines.SelectedItem = GlobalState._currentSettings.KnownMachines
                    .FirstOrDefault(m => m == GlobalState.LocalMachineName);

            // 3. Fallback to the first machine if none was selected
            if (ComboMachines.SelectedIndex == -1 && GlobalState._currentSettings.KnownMachines.Count > 0)
            {
                ComboMachines.SelectedIndex = 0;
            }

            DataContext = null; // Reset to force a refresh
            DataContext = _settings;
        }

        private void DefaultRecLengthDown_Click(object sender, RoutedEventArgs e)
        {
            // A length of 10 steps down to 5, and lengths of 5 or less stay unchanged.
            if (_settings.DefaultRecLength > 5) // Minimum of 5 minutes
                _settings.DefaultRecLength -= 5; // Decrement by 5 minutes

            // Pushes the changed value into the text box explicitly.
            TxtRecLength.GetBindingExpression(TextBox.TextProperty)?.UpdateTarget();
        }

        private void DefaultRecLengthUp_Click(object sender, RoutedEventArgs e)
        {
            // 3600 minutes is 60 hours. A length of 3595 can still step up to 3600.
            if (_settings.DefaultRecLength < 3600) // Maximum of 60 hours
                _settings.DefaultRecLength += 5; // Increment by 5 minutes

            TxtRecLength.GetBindingExpression(TextBox.TextProperty)?.UpdateTarget();
        }

        private void DefaultEndPaddingDown_Click(object sender, RoutedEventArgs e)
        {
            // A padding of 5 steps down to 0, and clicks stop there.
            if (_settings.DefaultEndPadding > 0) // Minimum of 0 minutes
                _settings.DefaultEndPadding -= 5; // Decrement by 5 minutes

            TxtDefaultEndPadding.GetBindingExpression(TextBox.TextProperty)?.UpdateTarget();
        }

        private void DefaultEndPaddingUp_Click(object sender, RoutedEventArgs e)
        {
            _settings.DefaultEndPadding += 5; // Increment by 5 minutes

            TxtDefaultEndPadding.GetBindingExpression(TextBox.TextProperty)?.UpdateTarget();
        }

        private void Yes_Click(object sender, RoutedEventArgs e)
        {
            // With no running machine listed, this machine, which is running, records.
            _machineName = ComboMachines.SelectedItem?.ToString() ?? GlobalState.LocalMachineName;
            DialogResult = true;
        }

        private void Window_ContentRendered(object sender, EventArgs e)
        {
            // Grows the window by UiScale after the first render, to match the scale transform set
            // in the constructor. For example, at 1.5 a 400-wide window becomes 600.
            this.Width *= _settings.UiScale;
            this.Height *= _settings.UiScale;
        }

        private void No_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
        }
    }
}
