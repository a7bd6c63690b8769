/*
 * Settings editor for the AppSettings object it is given. Text fields and check boxes bind to that
 * object through the DataContext. The step buttons change its numbers in code within fixed limits,
 * then refresh the matching box's binding target so the new value shows. The constructor applies
 * the UI scale, loads the format list, shows the machine id and any stored product key, and builds
 * the filename preview before clearing _isInitializing. Save_Click stores the trimmed key and
 * closes with DialogResult true, after which the caller can read PlaylistFolderChanged,
 * PlaylistFolder and ProductKeyChanged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace CalvoRio
{
    public partial class SettingsWindow : Window
    {
        private AppSettings _settings;
        /// <summary>
        /// True only while the constructor runs, so ProductKey_TextChanged can ignore the key text
        /// set during setup.
        /// </summary>
        private bool _isInitializing = true;
        public SettingsWindow(AppSettings currentSettings)
        {
            InitializeComponent();
            _settings = currentSettings;

            // --- APPLY SETTINGS SCALE ---
            if (_settings.UiScale > 0.0)
            {
                WindowScale.ScaleX = _settings.UiScale;
                WindowScale.ScaleY = _settings.UiScale;
            }

            // 2. ComboFormat needs a manual assignment (this is a list of strings, not a property)
            List<string> formats = new List<string> { ".mp4", ".ts", ".mkv" };
            ComboFormat.ItemsSource = formats;
            // A stored format outside the list is replaced by the first entry, .mp4, before
            // binding, so the combo box finds a matching item.
            if (!formats.Contains(_settings.DefaultRecordingFormat)) _settings.DefaultRecordingFormat = formats[0];

            // 3. Populate MachineId
            MachineId.Text = GlobalState.GetMachineId();
            // Shows the key stored under GlobalState.myName, or an empty box when that name has no
            // entry.
            ProductKey.Text = _settings.ActivatedMachines.ContainsKey(GlobalState.myName)
                        ? _settings.ActivatedMachines[GlobalState.myName]
                        : "";

            // 4. Set the DataContext using XAML property binding for Checkbox and TextFields
            this.DataContext = _settings;

            // Initial refresh of Path and Preview
            UpdatePreview();

            _isInitializing = false;
        }

        /// <summary>
        /// An indeterminate check box counts as checked.
        /// </summary>
        public bool HideWindow => ChkHideWindow.IsChecked ?? true;
        /// <summary>
        /// Set only when a folder is picked and otherwise left unset, so read PlaylistFolderChanged
        /// first.
        /// </summary>
        public string PlaylistFolder { get; set; }
        public bool PlaylistFolderChanged { get; set; } = false;

        /// <summary>
        /// Set by the first user edit of the key box and never cleared here.
        /// </summary>
        public bool ProductKeyChanged { get; set; } = false;

        // --- FOLDER BROWSE ---
        private async void BrowsePlaylistFolder_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new Microsoft.Win32.OpenFolderDialog
            {
                Title = "Select Folder for M3U and XML Storage",
                InitialDirectory = _settings.PlaylistStorageFolder
            };

            // Cancelling leaves the setting and PlaylistFolderChanged untouched.
            if (dialog.ShowDialog() == true)
            {
                PlaylistFolderChanged = true;
                PlaylistFolder = dialog.FolderName;
                // The setting is changed in code, so the bound folder box is refreshed by hand a
                // few lines below. The folder is also created at once if it does not exist.
                _settings.PlaylistStorageFolder = dialog.FolderName;

                // Ensure the new folder exists for future saves
                if (!Directory.Exists(_settings.PlaylistStorageFolder))
                    Directory.CreateDirectory(_settings.PlaylistStorageFolder);

                // Refresh the binding in the XAML box
                TxtPlaylistFolder.GetBindingExpression(TextBox.TextProperty)?.UpdateTarget();
            }
        }

        private void UpdatePreview()
        {
            // Returns early when called before the settings or the label exist, as can happen if a
            // TextChanged handler fires while InitializeComponent is still building the window.
            if (_settings == null || LblFilenamePreview == null) return;

            // Sample names go through the format string that the textbox edits
            string fullPath = _settings.GenerateFullFilePath("Discovery Channel", "Gold Rush", DateTime.Now, DateTime.Now.AddHours(1));
            // Path.GetFileName drops the folder part, so the label shows only the name the format
            // produces.
            LblFilenamePreview.Text = Path.GetFileName(fullPath);
        }

        private void BrowseFolder_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new Microsoft.Win32.OpenFolderDialog { Title = "Select Recordings Folder", InitialDirectory = _settings.RecordingFolder };
            if (dialog.ShowDialog() == true)
            {
                // Both the box and the setting are written, so no binding refresh is needed.
                TxtRecordingFolder.Text = dialog.FolderName;
                _settings.RecordingFolder = dialog.FolderName;
            }
        }

        private void InsertVar_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn)
            {
                // The button caption is the tag text inserted.
                string tag = btn.Content.ToString() ?? "";
                // Inserts at the caret and moves the caret past the tag. For example, caret 4 plus
                // "[ProgramDate]" (13 characters) leaves it at 17.
                int pos = TxtFileNameFormat.CaretIndex;
                TxtFileNameFormat.Text = TxtFileNameFormat.Text.Insert(pos, tag);
                TxtFileNameFormat.CaretIndex = pos + tag.Length;
                // Focus goes back to the box so typing continues after the tag, then the preview
                // is rebuilt.
                TxtFileNameFormat.Focus();
                UpdatePreview();
            }
        }

        private void TxtFileNameFormat_TextChanged(object sender, TextChangedEventArgs e)
        {
            UpdatePreview();
        }
        /// <summary>
        /// Runs before typed text enters the box. Setting Handled drops the whole typed chunk, not
        /// just the bad characters.
        /// </summary>
        private void Format_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            char[] invalidChars = Path.GetInvalidFileNameChars();
            // Square brackets are allowed so typed tags like [ProgramName] survive. Any other character
            // invalid in file names is rejected.
            if (e.Text.Any(c => invalidChars.Contains(c) && c != '[' && c != ']')) e.Handled = true;
        }

        // --- RECENT CHANNELS ADJUST ---
        private void RecentDown_Click(object sender, RoutedEventArgs e)
        {
            // Steps by 1 between 5 and 250, so Down does nothing at 5 and Up does nothing at 250.
            // Each step handler refreshes its box's binding target afterwards because the value is
            // changed in code.
            if (_settings.RecentChannelsLimit > 5) _settings.RecentChannelsLimit -= 1;
            TxtSRecentLimit.GetBindingExpression(TextBox.TextProperty)?.UpdateTarget();
        }

        private void RecentUp_Click(object sender, RoutedEventArgs e)
        {
            if (_settings.RecentChannelsLimit < 250) _settings.RecentChannelsLimit += 1;
            TxtSRecentLimit.GetBindingExpression(TextBox.TextProperty)?.UpdateTarget();
        }

        // --- SEEK BACK ADJUST ---
        private void SeekBackDown_Click(object sender, RoutedEventArgs e)
        {
            // Steps by 5 between 5 and 60. For example, from 10 Down gives 5, and a further Down
            // is ignored.
            if (_settings.SeekBackSeconds > 5) _settings.SeekBackSeconds -= 5;
            TxtSeekBack.GetBindingExpression(TextBox.TextProperty)?.UpdateTarget();
        }

        private void SeekBackUp_Click(object sender, RoutedEventArgs e)
        {
            if (_settings.SeekBackSeconds < 60) _settings.SeekBackSeconds += 5;
            TxtSeekBack.GetBindingExpression(TextBox.TextProperty)?.UpdateTarget();
        }

        // --- NETWORK BUFFER ADJUST ---
        private void NetworkBufferDown_Click(object sender, RoutedEventArgs e)
        {
            // Steps by 1 between 0 and 60.
            if (_settings.NetworkBuffer > 0) _settings.NetworkBuffer -= 1;
            TxtNetworkBuffer.GetBindingExpression(TextBox.TextProperty)?.UpdateTarget();
        }

        private void NetworkBufferUp_Click(object sender, RoutedEventArgs e)
        {
            if (_settings.NetworkBuffer < 60) _settings.NetworkBuffer += 1;
            TxtNetworkBuffer.GetBindingExpression(TextBox.TextProperty)?.UpdateTarget();
        }

        // --- DEAD STREAM TIMEOUT ADJUST ---
        private void DeadStreamTimeoutDown_Click(object sender, RoutedEventArgs e)
        {
            // Steps by 1 between 0 and 30.
            if (_settings.DeadStreamTimeout > 0) _settings.DeadStreamTimeout -= 1;
            TxtDeadStreamTimeout.GetBindingExpression(TextBox.TextProperty)?.UpdateTarget();
        }

        private void DeadStreamTimeoutUp_Click(object sender, RoutedEventArgs e)
        {
            if (_settings.DeadStreamTimeout < 30) _settings.DeadStreamTimeout += 1;
            TxtDeadStreamTimeout.GetBindingExpression(TextBox.TextProperty)?.UpdateTarget();
        }

        // --- START PADDING ADJUST ---
        private void DefaultStartPaddingDown_Click(object sender, RoutedEventArgs e)
        {
            // Steps by 5 down to 0. From 5, Down gives 0, and a further Down is ignored.
            if (_settings.DefaultStartPadding > 0) _settings.DefaultStartPadding -= 5;
            TxtDefaultStartPadding.GetBindingExpression(TextBox.TextProperty)?.UpdateTarget();
        }

        private void DefaultStartPaddingUp_Click(object sender, RoutedEventArgs e)
        {
            // Up stops at 300: from 295 it gives 300, and from 300 nothing changes.
            if (_settings.DefaultStartPadding < 300) _settings.DefaultStartPadding += 5;
            TxtDefaultStartPadding.GetBindingExpression(TextBox.TextProperty)?.UpdateTarget();
        }

        // --- END PADDING ADJUST ---
        private void DefaultEndPaddingDown_Click(object sender, RoutedEventArgs e)
        {
            // Same 5-step floor of 0 as the start padding.
            if (_settings.DefaultEndPadding > 0) _settings.DefaultEndPadding -= 5;
            TxtDefaultEndPadding.GetBindingExpression(TextBox.TextProperty)?.UpdateTarget();
        }

        private void DefaultEndPaddingUp_Click(object sender, RoutedEventArgs e)
        {
            _settings.DefaultEndPadding += 5;
            TxtDefaultEndPadding.GetBindingExpression(TextBox.TextProperty)?.UpdateTarget();
        }

        // --- RECLENGTH ADJUST ---
        private void DefaultRecLengthDown_Click(object sender, RoutedEventArgs e)
        {
            // Steps by 5 between 5 and 3600. From 3595, Up gives 3600 and then stops.
            if (_settings.DefaultRecLength > 5) _settings.DefaultRecLength -= 5;
            TxtRecLength.GetBindingExpression(TextBox.TextProperty)?.UpdateTarget();
        }

        private void DefaultRecLengthUp_Click(object sender, RoutedEventArgs e)
        {
            if (_settings.DefaultRecLength < 3600) _settings.DefaultRecLength += 5;
            TxtRecLength.GetBindingExpression(TextBox.TextProperty)?.UpdateTarget();
        }

        // --- SEEK FORWARD ADJUST ---
        private void SeekForwardDown_Click(object sender, RoutedEventArgs e)
        {
            // Same 5-step range, 5 to 60, as seeking back.
            if (_settings.SeekForwardSeconds > 5) _settings.SeekForwardSeconds -= 5;
            TxtSeekForward.GetBindingExpression(TextBox.TextProperty)?.UpdateTarget();
        }

        private void SeekForwardUp_Click(object sender, RoutedEventArgs e)
        {
            if (_settings.SeekForwardSeconds < 60) _settings.SeekForwardSeconds += 5;
            TxtSeekForward.GetBindingExpression(TextBox.TextProperty)?.UpdateTarget();
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            // The entry for this machine is added or replaced. A blank box stores an empty key
            // rather than removing the entry.
            _settings.ActivatedMachines[GlobalState.myName] = ProductKey.Text.Trim();
            this.DialogResult = true;
            this.Close();
        }

        private void BtnResetDefaults_Click(object sender, RoutedEventArgs e)
        {
            // Nothing changes unless Yes is chosen, and only the listed properties are copied from
            // a fresh AppSettings.
            if (MessageBox.Show("Reset all recording and UI settings to factory defaults?", "Reset Settings",
                MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                // 1. Create a new instance of AppSettings holding the default values
                var defaults = new AppSettings();

                // 2. Overwrite current instance properties with defaults
                // Note: We use the specific properties so we don't overwrite MachineId or Directory paths
                _settings.RecentChannelsLimit = defaults.RecentChannelsLimit;
                _settings.SeekBackSeconds = defaults.SeekBackSeconds;
                _settings.SeekForwardSeconds = defaults.SeekForwardSeconds;
                _settings.NetworkBuffer = defaults.NetworkBuffer;
                _settings.DeadStreamTimeout = defaults.DeadStreamTimeout;
                _settings.DefaultStartPadding = defaults.DefaultStartPadding;
                _settings.DefaultEndPadding = defaults.DefaultEndPadding;
                _settings.DefaultRecLength = defaults.DefaultRecLength;
                _settings.DefaultRecordingFormat = defaults.DefaultRecordingFormat;
                _settings.HideRecordingWindow = defaults.HideRecordingWindow;
                // Both folder paths are reset as well. ActivatedMachines and the product key box
                // are left as they are.
                _settings.PlaylistStorageFolder = defaults.PlaylistStorageFolder;
                _settings.RecordingFolder = defaults.RecordingFolder;
                _settings.FileNameFormat = defaults.FileNameFormat;
                // UiScale is reset in the settings only; the scale already applied to this open
                // window is not redone here.
                _settings.UiScale = defaults.UiScale;

                // The properties raise no change events, so setting the DataContext to null and
                // back to the same object refreshes the bound fields
                this.DataContext = null;
                this.DataContext = _settings;
            }
        }

        private void CopyId_Click(object sender, RoutedEventArgs e)
        {
            // An empty id skips both the copy and the message.
            if (!string.IsNullOrEmpty(MachineId.Text))
            {
                Clipboard.SetText(MachineId.Text);
                MessageBox.Show("Machine ID copied to clipboard.");
            }
        }

        /// <summary>
        /// Multiplies the rendered size by UiScale to match the scale transform set in the
        /// constructor. For example, 400 by 300 at 1.25 becomes 500 by 375.
        /// </summary>
        private void Window_ContentRendered(object sender, EventArgs e)
        {
            // Apply the scale factor from settings
            this.Width *= _settings.UiScale;
            this.Height *= _settings.UiScale;
        }
        private void btnClearFormat_Click(object sender, RoutedEventArgs e)
        {
            // Clear the textbox text
            TxtFileNameFormat.Clear();
        }

        private void ProductKey_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Setup-time text is ignored. Any later edit, even one that restores the original key,
            // marks the key as changed.
            if (_isInitializing) return;
            ProductKeyChanged = true;
        }
    }
}
