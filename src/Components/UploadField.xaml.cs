/*
 * A labelled path box with a button; each click raises Upload with the box's text as typed,
 * unchecked and possibly empty.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace Alrator.CloudbowTool.Components {
    public partial class UploadField : UserControl {
        public event Action<string> Upload;

        public string Label {
            get => LabelTextBlock.Text;
            set => LabelTextBlock.Text = value;
        }

        public UploadField() {
            InitializeComponent();
        }

        private void UploadButton_Click(object sender, RoutedEventArgs e) {
            Upload?.Invoke(PathTextBox.Text);
        }
    }
}
