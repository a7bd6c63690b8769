/*
 * Lists recording files from the configured recording folder in a dialog, keeping the full list
 * sorted newest first and showing only names that match the search box. LoadFiles fetches and
 * sorts the files into _allFiles, and ApplyFilter rebuilds the list's ItemsSource from it, so
 * refresh, delete and typing all end there. Double-clicking an entry stores its path in
 * SelectedFilePath and closes with DialogResult true, which is how the caller learns what to play.
 * The view toggle writes straight into the shared settings object.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;

namespace CalvoRio
{
    public partial class RecordingsWindow : Window
    {
        private AppSettings _settings;
        
        // This is the property MainWindow will read to know which file to play
        public string? SelectedFilePath { get; private set; }
        
        private readonly PlaylistService _service;

        /// <summary>
        /// One row of the list; FullPath also locates the matching thumbnail that is deleted
        /// alongside it.
        /// </summary>
        public class RecordItem
        {
            public string Name { get; set; }
            public string FullPath { get; set; }
            public string FileSize { get; set; }
public BitmapImage Thumbnail { get; set; }
        }

        public RecordingsWindow(PlaylistService service, AppSettings settings)
        {
            InitializeComponent();
            _service = service;
            _settings = settings;

            // Scaling is applied only for a positive UiScale; at 1.5 the window becomes 1050 by
            // 600.
            if (_settings.UiScale > 0)
            {
                WindowScale.ScaleX = _settings.UiScale;
                WindowScale.ScaleY = _settings.UiScale;
                this.Width = 700 * _settings.UiScale;
                this.Height = 400 * _settings.UiScale;
            }

            LoadFiles();
            // Setting IsChecked in code does not raise Click, so this does not write the value
            // back into the settings.
            BtnViewToggle.IsChecked = settings.LibraryListView;
        }
          /// <summary>
          /// Unfiltered, sorted master list; null until LoadFiles runs.
          /// </summary>
          private List<RecordItem> _allFiles; // Store the full list here

/// <summary>
/// Replaces _allFiles with a fresh list ordered newest first by file creation time, then reapplies
/// the current search text, so a refresh or delete keeps the filter in place.
/// </summary>
private void LoadFiles()
{
    // 1. Get the raw list from your Service
    var rawFiles = _service.GetRecordings(_settings.RecordingFolder);

    // 2. Store them in our "Master List", sorted Newest First
    _allFiles = rawFiles.OrderByDescending(f => File.GetCreationTime(f.FullPath)).ToList();

    // 3. Apply filter (which will be empty initially)
    ApplyFilter();
}
        private void Refresh_Click(object sender, RoutedEventArgs e)
        {
            LoadFiles();
        }

        private void Delete_Click(object sender, RoutedEventArgs e)
        {
            // The button's DataContext is the RecordItem of the row it sits in, which identifies
            // the file to delete.
            if (sender is Button btn && btn.DataContext is RecordItem item)
            {
                var result = MessageBox.Show(
                    $"Are you sure you want to delete:\n\n{item.Name}\n\nThis cannot be undone.",
                    "Confirm Delete",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning);

                if (result == MessageBoxResult.Yes)
                {
                    try
                    {
                        if (File.Exists(item.FullPath))
                            File.Delete(item.FullPath);

                        // The thumbnail shares the recording's name with a .jpg extension, e.g.
                        // C:\rec\show.ts gives C:\rec\show.jpg.
                        string thumbPath = Path.ChangeExtension(item.FullPath, ".jpg");
                        if (File.Exists(thumbPath))
                            File.Delete(thumbPath);

                        // Reloads only after both deletions succeed; any exception skips the
                        // reload.
                        LoadFiles();
                    }
                    catch (IOException ioEx)
                    {
                        MessageBox.Show($"File is in use: {ioEx.Message}\n\nPlease close any players and try again.", "File Locked", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                    catch (UnauthorizedAccessException uaEx)
                    {
                        MessageBox.Show($"Access Denied: {uaEx.Message}", "Permissions Error");
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show($"An unexpected error occurred: {ex.Message}");
                    }
                }
            }
        }

        private void RecordingsList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (RecordingsList.SelectedItem is RecordItem item)
            {
                // Set the property to the selected path
                this.SelectedFilePath = item.FullPath;

                // Close the window as accepted
                this.DialogResult = true;
                this.Close();
            }
        }
        private void TxtSearch_TextChanged(object sender, TextChangedEventArgs e)
        {
            ApplyFilter();
        }

#pragma warning disable CS8602, CS8604
        private void ApplyFilter()
        {
            // Returns early until LoadFiles has filled the master list.
            if (_allFiles == null) return;

            // Get text, handle nulls gracefully
            string filter = TxtSearch.Text?.ToLower().Trim() ?? "";

            // Matching is a case-insensitive substring search: "news" matches "Evening NEWS.ts",
            // and an empty box shows every file.
            RecordingsList.ItemsSource = _allFiles
                .Where(f => string.IsNullOrEmpty(filter) || f.Name.ToLower().Contains(filter))
                .ToList();
        }
private void Window_ContentRendered(object sender, EventArgs e)
        {
            // Multiplies whatever size the window has at first render by UiScale.
            this.Width *= _settings.UiScale;
            this.Height *= _settings.UiScale;
        }
        private void BtnViewToggle_Click(object sender, RoutedEventArgs e)
        {
            _settings.LibraryListView = BtnViewToggle.IsChecked.Value;
        }
        
    }
}
