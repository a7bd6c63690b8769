using Microsoft.Win32;
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using File = System.IO.File;
using MessageBox = System.Windows.MessageBox;
using Path = System.IO.Path;


#nullable disable
namespace CalvoRio
{
    // =================================================================================================================
    // PLAYLIST UPDATE DIALOG
    // =================================================================================================================
    public partial class PlaylistDialog : Window
    {
        /// <summary>
        /// Set only on a valid submit, so both stay null if the dialog is closed another way. The
        /// name is lowered before title-casing, so "MY list" becomes "My List".
        /// </summary>
        public string PlaylistName { get; private set; }
        public string PlaylistUrl { get; private set; }
        public PlaylistDialog()
        {
            InitializeComponent();
        }
        /// <summary>
        /// In update mode only the URL can be changed, but the locked name still goes through the
        /// same checks.
        /// </summary>
        public PlaylistDialog(string existingName)
        {
            InitializeComponent();

            // Pre-fill data and lock the Name field for updates
            txtName.Text = existingName;

            txtName.IsReadOnly = true;
            txtName.Background = Brushes.LightGray;

            // Change info text/button for clarity
            BtnAction.Content = "Update Playlist";
            this.Title = $"Update URL for {existingName}";
            txtUrl.Focus();
        }
        private void Add_Click(object sender, RoutedEventArgs e)
        {
            // Whitespace-only counts as empty. Returning without setting DialogResult keeps the
            // dialog open.
            if (string.IsNullOrWhiteSpace(txtName.Text) || string.IsNullOrWhiteSpace(txtUrl.Text))
            {
                MessageBox.Show("Please fill in both fields.", "Error");
                return;
            }

            //Check for Invalid Filesystem Characters
            // This ensures the name can be used as a filename like "MyPlaylist.m3u"
            string rawName = txtName.Text.Trim();
            char[] invalidChars = Path.GetInvalidFileNameChars();

            // The name is checked after trimming, so leading and trailing spaces are never
            // rejected.
            if (rawName.Any(c => invalidChars.Contains(c)))
            {
                // Each invalid character is listed once, even if the name repeats it.
                string foundChars = string.Join(" ", invalidChars.Where(c => rawName.Contains(c)));
                MessageBox.Show($"The name contains illegal characters: {foundChars}\nPlease remove them to save the file correctly.", "Invalid Name");
                return;
            }


            // Set the properties so the Main Window can use them
            PlaylistName = CultureInfo.CurrentCulture.TextInfo.ToTitleCase(rawName.ToLower());
            PlaylistUrl = txtUrl.Text.Trim();

            //Close the dialog and return 'True' to the main window
            this.DialogResult = true;
        }
    }//End Playlist Dialogue class
}//End namespace
