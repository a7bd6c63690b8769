/*
 * Dialog that confirms a recording. It shows the channel and title, fills the padding boxes from
 * the settings defaults and lists machines flagged as running. After it closes with DialogResult
 * true, the caller reads StartPaddingSecs, EndPaddingSecs, SelectedExtension, HideWindow and
 * _machineName, which Confirm_Click sets. UI scale is applied twice: as a scale transform in the
 * constructor and as a size multiplier once content renders.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace CalvoRio
{
    public partial class ScheduleDialog : Window
    {
        private AppSettings _settings;
        public string _machineName;

        public ScheduleDialog(AppSettings currentSettings, string programChannelName, string programTitle)
        {
            InitializeComponent();
            _settings = currentSettings;
            ProgramTitleText.Text = programChannelName + " - " + programTitle;
            TxtStartPadding.Text = _settings.DefaultStartPadding.ToString();
            TxtEndPadding.Text = _settings.DefaultEndPadding.ToString();

            // --- APPLY SETTINGS SCALE ---
            if (_settings.UiScale > 0.0)
            {
                WindowScale.ScaleX = _settings.UiScale;
                WindowScale.ScaleY = _settings.UiScale;
            }

            // 1. Populate ComboBoxes
            ComboMachines.ItemsSource = GlobalState._currentSettings.AppRunning
                .Where(kvp => kvp.Value)
                .Select(kvp => kvp.Key)
                .ToList();
            // Preselects the local machine, looked up in KnownMachines. If it is not among the
            // listed running machines, nothing ends up selected.
            ComboMachines.SelectedItem = GlobalState._currentSettings.KnownMachines.FirstOrDefault(m => m == GlobalState.LocalMachineName);

             // With no match, falls back to the first listed machine.
             if (ComboMachines.SelectedIndex == -1 && GlobalState._currentSettings.KnownMachines.Count > 0)
                ComboMachines.SelectedIndex = 0;
        }

        // Padding in seconds, read from the text boxes
        public int StartPaddingSecs => int.TryParse(TxtStartPadding.Text, out int s) ? s : 0;
        /// <summary>
        /// Blank or non-numeric text yields 0, so "abc" gives 0 and "15" gives 15.
        /// </summary>
        public int EndPaddingSecs => int.TryParse(TxtEndPadding.Text, out int s) ? s : 0;
        public string SelectedExtension => ComboFormat.Text is { Length: > 0 } ext ? ext : ".ts";
        /// <summary>
        /// An indeterminate check box counts as hidden.
        /// </summary>
        public bool HideWindow => ChkHideWindow.IsChecked ?? true;

        // Padding: Increments of 5, Minimum 0
        private void StartUp_Click(object sender, RoutedEventArgs e) => Adjust(TxtStartPadding, 5);
        private void StartDown_Click(object sender, RoutedEventArgs e) => Adjust(TxtStartPadding, -5);
        private void EndUp_Click(object sender, RoutedEventArgs e) => Adjust(TxtEndPadding, 5);
        private void EndDown_Click(object sender, RoutedEventArgs e) => Adjust(TxtEndPadding, -5);

        /// <summary>
        /// Leaves the box alone unless its text parses and the result is at least 0. For example,
        /// from 3 a -5 step would give -2, so the text stays 3.
        /// </summary>
        private void Adjust(TextBox tb, int delta)
        {
            if (int.TryParse(tb.Text, out int current))
            {
                int newVal = current + delta;
                if (newVal >= 0) tb.Text = newVal.ToString();
            }
        }

        /// <summary>
        /// A scale of exactly 1, or of 0 and below, leaves the size as laid out.
        /// </summary>
        private void Window_ContentRendered(object sender, EventArgs e)
        {
            // Apply the scale factor from settings
            if (_settings.UiScale > 0.0 && _settings.UiScale != 1.0)
            {
                this.Width *= _settings.UiScale;
                this.Height *= _settings.UiScale;
            }
        }
        /// <summary>
        /// The machine name is stored before DialogResult is set, so it is ready when the caller's
        /// ShowDialog returns true.
        /// </summary>
        private void Confirm_Click(object sender, RoutedEventArgs e)
        {
            // Taken from the combo text; with no running machine listed, this machine, which is
            // running, records.
            _machineName = ComboMachines.Text is { Length: > 0 } name ? name : GlobalState.LocalMachineName;
            this.DialogResult = true;
            this.Close();
        }
    }
}
