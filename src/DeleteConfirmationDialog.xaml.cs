/*
 * Asks whether to delete a named playlist. On Delete, the caller gets DialogResult true and
 * DeleteFiles holds the checkbox state. Cancel leaves DeleteFiles false.
 */
using System.Windows;
using System.Windows.Controls;

namespace CalvoRio
{
    public partial class DeleteConfirmationDialog : Window
    {
        public bool DeleteFiles { get; private set; }

        public DeleteConfirmationDialog(string playlistName)
        {
            InitializeComponent();
            TxtMessage.Text = $"Are you sure you want to delete '{playlistName}'?";
        }

        private void Delete_Click(object sender, RoutedEventArgs e)
        {
            // An indeterminate (null) checkbox counts as unchecked.
            DeleteFiles = ChkDeleteFiles.IsChecked == true;
            this.DialogResult = true;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
        }
    }
}
