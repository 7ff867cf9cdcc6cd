/*
 * Shows found PLCs in a WPF list view whose item source Items reads and replaces directly; each
 * selection change raises DeviceSelected with the chosen PLC, or null when nothing is selected.
 */
using ESG.Drivers.SscpParser;
using System;
using System.Collections.Generic;
using System.Windows.Controls;

namespace Alrator.CloudbowTool.Components {
    public partial class DeviceTable : UserControl {
        public event Action<PlcBasicInfo> DeviceSelected;

        public IList<PlcBasicInfo> Items {
            get => (IList<PlcBasicInfo>)DeviceListView.ItemsSource;
            set => DeviceListView.ItemsSource = value;
        }

        public DeviceTable() {
            InitializeComponent();
        }

        private void DeviceListView_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            DeviceSelected?.Invoke(DeviceListView.SelectedItem as PlcBasicInfo);
        }
    }
}
