/*
 * Modal error window that MainWindow opens after a failed device operation; OK simply closes it.
 */
using System.Windows;
using System.Windows.Controls;

namespace Alrator.CloudbowTool.Dialogs {
    public partial class ErrorDialog : Window {
        public ErrorDialog() {
            InitializeComponent();
        }

        private void OkButton_Click(object sender, RoutedEventArgs e) {
            Close();
        }
    }
}
