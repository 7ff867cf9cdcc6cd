/*
 * Drives the tool's main window. The user name, password, PLC number and port typed by the user
 * are written into a shared settings object, and each button starts one device operation on a
 * background task. Every operation runs in the same order: a Start method on the UI thread
 * relabels a button and disables the controls, then the task builds connection settings and calls
 * the device layer. Errors are logged and shown, settings are saved, and a Stop method returns to
 * the UI thread through the dispatcher to restore the label and re-enable controls. Which controls
 * come back enabled depends on the stored credentials, the PLC number and the device selected from
 * the search results.
 */
using ESG.Drivers.SscpParser;
using Alrator.CloudbowTool.Common;
using Alrator.CloudbowTool.Dialogs;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;


namespace Alrator.CloudbowTool {
    public partial class MainWindow : Window {
        /// <summary>
        /// Device layer whose progress callback, set in the constructor, moves the progress bar on
        /// the UI thread.
        /// </summary>
        private readonly SharkInteraction _sharkInteraction;
        /// <summary>
        /// Loaded once in the constructor, edited by the Set methods and saved after every
        /// operation, whether it succeeded or failed.
        /// </summary>
        private readonly Settings _settings;
        /// <summary>
        /// Device chosen from the search table; its endpoint becomes the connection host, and null
        /// keeps MAC and upload controls disabled.
        /// </summary>
        private PlcBasicInfo _selectedDevice;

        /// <summary>
        /// Adds another MAC input box above the panel's last child, so that last element always
        /// stays at the bottom.
        /// </summary>
        private void AddMacButton_Click(object sender, RoutedEventArgs e) {
            var children = MacAddressStackPanel.Children;
            var position = MacAddressStackPanel.Children.Count - 1;
            children.Insert(position, new TextBox {
                Height = 20,
                Margin = new Thickness(0, 5, 0, 0)
            });
        }

        /// <summary>
        /// Sends the chosen file to "/sys/sexm" with acceptImage set, so the device is told to
        /// accept the new image rather than reboot.
        /// </summary>
        private void UploadProject(string path) {
            StartUploadingProject();
            // The Start call runs on the UI thread before the task; all code inside the task runs
            // on a pool thread.
            Task.Run(() => {
                try {
                    _sharkInteraction.UploadFile(GetConnectionSettings(), path, "/sys/sexm", false, true);
                } catch (Exception ex) {
                    HandleError(ex);
                }
                // Reached after both success and a handled error, so the Stop call always
                // re-enables the controls.
                _settings.Save();
                StopUploadingProject();
            });
        }

        /// <summary>
        /// Sends the file to "/sys/rt" with reboot set, so the PLC is rebooted after the transfer.
        /// </summary>
        private void UploadRuntime(string path) {
            StartUploadingRuntime();
            Task.Run(() => {
                try {
                    _sharkInteraction.UploadFile(GetConnectionSettings(), path, "/sys/rt", true, false);
                } catch (Exception ex) {
                    HandleError(ex);
                }
                _settings.Save();
                StopUploadingRuntime();
            });
        }

        private void UploadWeb(string path) {
            StartUploadingWeb();
            // Read on the UI thread before the task starts, because WPF controls cannot be read
            // from the pool thread.
            var needCompression = CompressWebCheckBox.IsChecked ?? false;
            Task.Run(() => {
                try {
                    _sharkInteraction.UploadWeb(GetConnectionSettings(), path, needCompression);
                } catch (Exception ex) {
                    HandleError(ex);
                }
                _settings.Save();
                StopUploadingWeb();
            });
        }

        /// <summary>
        /// Each MAC box's position becomes the index written to the device: the first box is index
        /// 0, the second is index 1, and so on.
        /// </summary>
        private void SetMacButton_Click(object sender, RoutedEventArgs e) {
            var macAddresses = new List<string>();
            // Texts are copied on the UI thread because the worker task cannot touch the text
            // boxes.
            foreach (var child in MacAddressStackPanel.Children) {
                if (child is TextBox textBox) {
                    macAddresses.Add(textBox.Text);
                }
            }
            StartSettingMacAddress();
            Task.Run(() => {
                for (byte index = 0; index < macAddresses.Count; index++) {
                    // Boxes with text that is not a valid MAC are skipped but still use up their
                    // index; for example, with entries "", "valid", only index 1 is written.
                    if (Utils.IsMacAddress(macAddresses[index])) {
                        try {
                            // Each address opens its own connection, and a failure is reported
                            // without stopping the remaining addresses.
                            _sharkInteraction.SetMacAddress(GetConnectionSettings(), index, Utils.ParseMacAddress(macAddresses[index]));
                        } catch (Exception ex) {
                            HandleError(ex);
                        }
                    }
                }
                _settings.Save();
                StopSettingMacAddress();
            });
        }

        private void SearchDevices_Click(object sender, RoutedEventArgs e) {
            StartSearchingDevices();
            Task.Run(() => {
                // Stays null when detection throws, so StopSearchingDevices leaves the table as
                // the empty list set at the start.
                IList<PlcBasicInfo> devices = null;
                try {
                    devices = _sharkInteraction.DetectDevices(GetConnectionSettings());
                } catch (Exception ex) {
                    HandleError(ex);
                }
                _settings.Save();
                StopSearchingDevices(devices);
            });
        }

        /// <summary>
        /// Resets the panel to one empty box plus its last element; the first box is cleared
        /// instead of removed.
        /// </summary>
        private void ClearMacAddressStackPanel() {
            if (MacAddressStackPanel.Children[0] is TextBox textBox) {
                textBox.Text = string.Empty;
            }
            // Removes from the end toward index 1 so that earlier indexes do not shift; for
            // example, [box0, box1, box2, last] loses 2 and then 1, leaving [box0, last].
            for (var index = MacAddressStackPanel.Children.Count - 2; index > 0; index--) {
                MacAddressStackPanel.Children.RemoveAt(index);
            }
        }

        /// <summary>
        /// Collapses the MAC section and stretches the content group across columns 0 to 2 to fill
        /// the freed space.
        /// </summary>
        private void HideMacAddressGroupBox() {
            MacAddressGroupBox.Visibility = Visibility.Collapsed;
            Grid.SetColumn(ContentGroupBox, 0);
            Grid.SetColumnSpan(ContentGroupBox, 3);
        }

        /// <summary>
        /// Searching needs only a non-empty user name and password; no device or PLC number is
        /// required.
        /// </summary>
        private void EnableSearchButton() {
            SearchDevicesButton.IsEnabled = !(
                string.IsNullOrEmpty(_settings.User) ||
                string.IsNullOrEmpty(_settings.Password)
            );
        }

        /// <summary>
        /// MAC writing also needs a selected device and a parsed PLC number.
        /// </summary>
        private void EnableSetMacButton() {
            SetMacButton.IsEnabled = !(
                string.IsNullOrEmpty(_settings.User) ||
                string.IsNullOrEmpty(_settings.Password) ||
                _selectedDevice == null ||
                _settings.PlcId == null ||
                _settings.Password == null
            );
        }

        /// <summary>
        /// Returns the flag instead of setting it, because the three upload fields share the same
        /// condition.
        /// </summary>
        private bool EnableUploadButton() {
            return !(
                string.IsNullOrEmpty(_settings.User) ||
                string.IsNullOrEmpty(_settings.Password) ||
                _selectedDevice == null ||
                _settings.PlcId == null ||
                _settings.Password == null
            );
        }

        private void DisableAllControls() {
            SearchDevicesButton.IsEnabled = false;
            SetMacButton.IsEnabled = false;
            ProjectUploadField.IsEnabled = false;
            RuntimeUploadField.IsEnabled = false;
            WebUploadField.IsEnabled = false;
        }

        /// <summary>
        /// Recomputes every flag from the current settings and selection, so it is called after any
        /// edit and at the end of each operation.
        /// </summary>
        private void EnableAllControls() {
            EnableSearchButton();
            EnableSetMacButton();
            ProjectUploadField.IsEnabled = EnableUploadButton();
            RuntimeUploadField.IsEnabled = EnableUploadButton();
            WebUploadField.IsEnabled = EnableUploadButton();
        }

        /// <summary>
        /// Clears the previous selection and results before the search, so stale devices cannot be
        /// targeted while searching.
        /// </summary>
        private void StartSearchingDevices() {
            _selectedDevice = null;

            DeviceTable.Items = new List<PlcBasicInfo>();
            SearchDevicesButton.Content = "Searching devices";
            DisableAllControls();
        }

        private void StopSearchingDevices(IList<PlcBasicInfo> devices) {
            // Called from the worker task, so all UI updates are marshalled to the dispatcher
            // thread.
            Dispatcher.Invoke(() => {
                SearchDevicesButton.Content = "Search devices";
                // Returns the bar to 0 because detection reports progress only up to the start of
                // the last interface.
                ProgressBar.Value = 0;
                EnableAllControls();
                if (devices != null) {
                    DeviceTable.Items = devices;
                }
            });
        }

        private void StartSettingMacAddress() {
            SetMacButton.Content = "Setting";
            DisableAllControls();
        }

        /// <summary>
        /// Called from the worker thread, so the label and control state are updated through the
        /// dispatcher.
        /// </summary>
        private void StopSettingMacAddress() {
            Dispatcher.Invoke(() => {
                SetMacButton.Content = "Set All Valid";
                EnableAllControls();
            });
        }

        private void StartUploadingProject() {
            ProjectUploadField.UploadButton.Content = "Uploading";
            DisableAllControls();
        }

        private void StopUploadingProject() {
            Dispatcher.Invoke(() => {
                ProjectUploadField.UploadButton.Content = "Upload";
                EnableAllControls();
            });
        }

        private void StartUploadingRuntime() {
            RuntimeUploadField.UploadButton.Content = "Uploading";
            DisableAllControls();
        }

        private void StopUploadingRuntime() {
            Dispatcher.Invoke(() => {
                RuntimeUploadField.UploadButton.Content = "Upload";
                EnableAllControls();
            });
        }

        private void StartUploadingWeb() {
            WebUploadField.UploadButton.Content = "Uploading";
            DisableAllControls();
        }

        private void StopUploadingWeb() {
            Dispatcher.Invoke(() => {
                WebUploadField.UploadButton.Content = "Upload";
                EnableAllControls();
            });
        }

        /// <summary>
        /// Each setter stores the value immediately and re-evaluates the enabled state of the
        /// controls.
        /// </summary>
        private void SetUser(string value) {
            _settings.User = value;
            EnableAllControls();
        }

        private void SetPassword(string value) {
            _settings.Password = value;
            EnableAllControls();
        }

        /// <summary>
        /// Text outside 0 to 255 or not numeric, for example "300", stores null, which disables MAC
        /// and upload until fixed.
        /// </summary>
        private void SetPlcId(string value) {
            if (byte.TryParse(value, out var number)) {
                _settings.PlcId = number;
            } else {
                _settings.PlcId = null;
            }
            EnableAllControls();
        }

        /// <summary>
        /// Text that does not parse stores null, which GetConnectionSettings turns into port 0.
        /// </summary>
        private void SetPort(string value) {
            if (int.TryParse(value, out int number)) {
                _settings.Port = number;
            } else {
                _settings.Port = null;
            }
            EnableAllControls();
        }

        /// <summary>
        /// A new device starts with a cleared MAC panel so that addresses typed for the previous
        /// device are not sent to it.
        /// </summary>
        private void SelectDevice(PlcBasicInfo device) {
            _selectedDevice = device;
            ClearMacAddressStackPanel();
            EnableAllControls();
        }

        public MainWindow() {
            InitializeComponent();

            _settings = Settings.Load();
            // Progress reports come from the worker thread, so each value is applied through the
            // dispatcher.
            _sharkInteraction = new SharkInteraction(progress => {
                Dispatcher.Invoke(() => ProgressBar.Value = progress);
            });

            UserTextBlock.Value = _settings.User;
            PasswordTextBlock.Value = _settings.Password;
            // Null PLC number and port are shown as empty fields rather than as 0.
            PlcIdTextBlock.Value = _settings.PlcId?.ToString() ?? string.Empty;
            PortTextBlock.Value = _settings.Port?.ToString() ?? string.Empty;
            // A stored Mac value of 0 hides the MAC section for this session.
            if (_settings.Mac == 0) {
                HideMacAddressGroupBox();
            }
        }

        /// <summary>
        /// Built fresh on each call, inside the worker task, so it uses the settings and selection
        /// as they stand when the operation runs.
        /// </summary>
        private ConnectionSettings GetConnectionSettings() {
            return new ConnectionSettings {
                PlcId = _settings.PlcId ?? 0,
                Host = Utils.ParseIpAddress(_selectedDevice?.EndPoint as PlcIPEndpoint),
                Port = _settings.Port ?? 0,
                User = _settings.User,
                Password = _settings.Password
            };
        }

        /// <summary>
        /// Appends a UTC-stamped entry to errors.log in the working directory, then opens the
        /// dialog modally; Invoke blocks the worker until the dialog is closed.
        /// </summary>
        private void HandleError(Exception e) {
            File.AppendAllText("errors.log", $"{DateTime.UtcNow}: {e}{Environment.NewLine}");
            Dispatcher.Invoke(() => new ErrorDialog { Owner = this }.ShowDialog());
        }
    }
}
