/*
 * A labelled text box whose Label and Value map straight onto the XAML controls; every text
 * change, including setting Value from code, raises ValueChanged with the new text.
 */
using System;
using System.Windows.Controls;

namespace Alrator.CloudbowTool.Components {
    public partial class FormField : UserControl {
        public event Action<string> ValueChanged;

        public string Label {
            get => LabelTextBlock.Text;
            set => LabelTextBlock.Text = value;
        }

        public string Value {
            get => ValueTextBox.Text;
            set => ValueTextBox.Text = value;
        }

        public FormField() {
            InitializeComponent();
        }

        private void ValueTextBox_TextChanged(object sender, TextChangedEventArgs e) {
            ValueChanged?.Invoke(ValueTextBox.Text);
        }
    }
}
