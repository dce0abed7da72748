using Babbel.Services;
using Microsoft.Win32;
using System.ComponentModel;
using System.IO.Ports;
using System.Windows;
using System.Windows.Controls;

namespace Babbel.Windows
{
    /// <summary>
    /// Logica di interazione per MainPage.xaml
    /// </summary>
    public partial class MainPage : UserControl
    {
        private ViewModel _model;
        private BackgroundWorker _worker;
        private MainWindow _window;

        /// <summary> Default Constructor for MainPage. </summary>
        public MainPage()
        {
            InitializeComponent();
        }

        /// <summary> Main Page of this program. </summary>
        /// <param name="window"> The MainWindow of this program. </param>
        public MainPage(MainWindow window)
        {
            InitializeComponent();
            this._window = window;
            this._model = window.Model; // ViewModdel already exists in MainWindow object.
            // One worker serves every device and file task. RunWorkerAsync throws
            // InvalidOperationException while a previous task is still running.
            this._worker = new BackgroundWorker();
            this._worker.DoWork += BackgroundWorker_DoWork;
            this._worker.RunWorkerCompleted += _worker_RunWorkerCompleted;
            this.DataContext = this._model;
        }

        /// <summary> runs a backgroundworker task to the device. </summary>
        /// <param name="sender"> unused.</param>
        /// <param name="e"> unused.</param>
        private void BackgroundWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            // Runs on a worker thread, not the UI thread. The task is copied into Result so the
            // completion handler knows which one finished.
            this._model.Start((AppTask)e.Argument);
            e.Result = e.Argument;
        }

        /// <summary> Checks upon completion of backgroundworker's task.</summary>
        /// <param name="sender"> Unused. </param>
        /// <param name="e"> Unused. </param>
        private void _worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // An error message takes precedence over the success notice, and only WriteFile
            // reports success.
            if (this._model.ErrorMessage != null)
            {
                MessageBox.Show(this._model.ErrorMessage, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            else if ((AppTask)e.Result == AppTask.WriteFile)
            {
                MessageBox.Show($"File saved in '{this._model.FileName}'", "Export File", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        /// <summary> Opens or closes the connection between PC and Device. </summary>
        /// <param name="sender"> unused. </param>
        /// <param name="e"> unused. </param>
        private void Connect_Click(object sender, RoutedEventArgs e)
        {
            // No connection task is started when the machine has no serial ports.
            if (SerialPort.GetPortNames().Length == 0)
            {
                MessageBox.Show("No Serial Ports available.", "Serial Port Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            // Connected and Corrupted both disconnect. While Searching, no new task starts; the
            // running one is asked to stop through Cancel.
            switch (this._model.State)
            {
                case DeviceState.Connected:
                case DeviceState.Corrupted:
                    this._worker.RunWorkerAsync(AppTask.Disconnect);
                    break;
                case DeviceState.NotConnected:
                    this._worker.RunWorkerAsync(AppTask.Connect);
                    break;
                case DeviceState.Searching:
                    this._model.Cancel = true;
                    break;
            }
        }

        /// <summary> Reads information from the device. </summary>
        /// <param name="sender"> unused. </param>
        /// <param name="e"> unused. </param>
        private void Read_Click(object sender, RoutedEventArgs e)
        {
            // Reading replaces unsaved edits, hence the confirmation.
            if (MessageBox.Show("Read device configuration? Any changes will be discarded.", "Read Device", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                this._worker.RunWorkerAsync(AppTask.Read);
            }
        }

        /// <summary> Writes the configuration to the device. </summary> 
        /// <param name="sender"> unused. </param>
        /// <param name="e"> unused. </param>
        private void Write_Click(object sender, RoutedEventArgs e)
        {
            if (MessageBox.Show("Write device configuration? Current configuration will be overwritten.", "Write Device", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                this._worker.RunWorkerAsync(AppTask.Write);
            }
        }


        /// <summary> Open File Dialog for exporting a babbel file to XML. </summary>
        /// <param name="sender"> unused. </param>
        /// <param name="e"> unused. </param>
        private void Export_Click(object sender, RoutedEventArgs e)
        {
            // for saving a Babbel file: .xml
            SaveFileDialog exportFileDialogue = new SaveFileDialog();
            exportFileDialogue.Filter = "Bratevia Babbel config (*.xml)|*.xml";
            if (exportFileDialogue.ShowDialog() == true)
            {
                // Start receives only the AppTask, so the path reaches the background task through
                // the model and must be set before the worker starts.
                _model.FileName = exportFileDialogue.FileName;
                this._worker.RunWorkerAsync(AppTask.WriteFile);
            }
        }

        /// <summary> Open File Dialog for importing a babbel file. </summary>
        /// <param name="sender"> unused. </param>
        /// <param name="e"> unused. </param>
        private void Import_Click(object sender, RoutedEventArgs e)
        {
            if (MessageBox.Show("Import a new configuration? Any changes will be discarded.", "Read Device", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                // for opening a Babbel file: .xml
                OpenFileDialog importFileDialog = new OpenFileDialog();
                importFileDialog.Filter = "Bratevia Babbel config (*.xml)|*.xml";
                if (importFileDialog.ShowDialog() == true)
                {
                    // Same shared FileName field as export and WriteZalteren; each dialog
                    // overwrites it.
                    _model.FileName = importFileDialog.FileName;
                    this._worker.RunWorkerAsync(AppTask.ReadFile);
                }
            }
        }

        /// <summary> Opens the language page. </summary>
        /// <param name="sender"> unused. </param>
        /// <param name="e"> unused. </param>
        private void Languages_Click(object sender, RoutedEventArgs e)
        {
            this._window.Push(new LanguageListControl(this._window));
        }

        /// <summary> Opens the currency page. </summary>
        /// <param name="sender"> unused. </param>
        /// <param name="e"> unused. </param>
        private void Currencies_Click(object sender, RoutedEventArgs e)
        {
            this._window.Push(new CurrenciesListControl(this._window));
        }

        /// <summary> Check user for serial ports on load. </summary>
        /// <param name="sender"> unused. </param>
        /// <param name="e"> unused. </param>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Only warns; the page stays usable with no ports.
            if (SerialPort.GetPortNames().Length == 0)
            {
                MessageBox.Show("No Serial Ports available.", "Serial Port Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
        }

        private void RefreshPorts_Click(object sender, RoutedEventArgs e)
        {
            // The port list is refreshed first so the check sees the current ports.
            this._model.RefreshPorts();
            if (this._model.SerialPorts.Length == 0)
            {
                MessageBox.Show("No Serial Ports available.", "Serial Port Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
        }

        /// <summary> Writes files to the Pic's Memory. </summary> 
        /// <param name="sender"> unused. </param>
        /// <param name="e"> unused. </param>
        private void WriteZalteren_Click(object sender, RoutedEventArgs e)
        {
            // for opening a user selected file .bin
            OpenFileDialog writeZalterenDialog = new OpenFileDialog();
            writeZalterenDialog.Filter = "File Scrittura (*.bin)|*.bin";
            if (writeZalterenDialog.ShowDialog() == true)
            {
                // The .bin path travels through FileName in the same way as the XML import and
                // export.
                _model.FileName = writeZalterenDialog.FileName;
                this._worker.RunWorkerAsync(AppTask.WriteZalteren);
            }
        }
    }
}
