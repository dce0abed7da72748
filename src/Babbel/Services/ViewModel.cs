using Babbel.Models;
using Babbel.SerialComunication;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Xml.Linq;

namespace Babbel.Services
{
    /// <summary> The program's model: the device, its serial link and the tasks on them. </summary>
    public class ViewModel : INotifyPropertyChanged
    {
        #region Event Handlers

        public event PropertyChangedEventHandler PropertyChanged;

        #endregion

        #region Properties

        private Device _device;
        private string _portName;
        private string[] _serialPorts;
        private DeviceState _state;
        private int _progress;
        private bool _isBusy;
        private string _errorMessage;

        /// <summary> The device connected, or read from a file. </summary>
        public Device Device { get { return _device; } set { _device = value; NotifyPropertyChanged("Device"); } }

        /// <summary> The serial link to the device. </summary>
        public SerialCom Com { get; } = new SerialCom();

        /// <summary> The port tried first on Connect, and the one connected. </summary>
        public string PortName { get { return _portName; } set { _portName = value; NotifyPropertyChanged("PortName"); } }

        /// <summary> The serial ports of the PC. </summary>
        public string[] SerialPorts { get { return _serialPorts; } set { _serialPorts = value; NotifyPropertyChanged("SerialPorts"); } }

        public DeviceState State { get { return _state; } set { _state = value; NotifyPropertyChanged("State"); } }

        /// <summary> The progress of the task, in percent. </summary>
        public int Progress { get { return _progress; } set { _progress = value; NotifyPropertyChanged("Progress"); } }

        public bool IsBusy { get { return _isBusy; } set { _isBusy = value; NotifyPropertyChanged("IsBusy"); } }

        /// <summary> Stops the search of Connect. </summary>
        public bool Cancel { get; set; }

        /// <summary> Null after a task that went well, else what went wrong. </summary>
        public string ErrorMessage { get { return _errorMessage; } set { _errorMessage = value; NotifyPropertyChanged("ErrorMessage"); } }

        /// <summary> The file of Import, Export and Write File. </summary>
        public string FileName { get; set; }

        #endregion

        public ViewModel()
        {
            PortName = Properties.Settings.Default.PortName;
            RefreshPorts();
        }

        /// <summary> Reads the serial ports of the PC again. </summary>
        public void RefreshPorts()
        {
            SerialPorts = SerialPort.GetPortNames();
        }

        /// <summary> Tells the bindings that the device changed. </summary>
        public void Refresh()
        {
            NotifyPropertyChanged("Device");
        }

        /// <summary> Runs a task; its error goes into ErrorMessage. </summary>
        /// <param name="task"> The task. </param>
        public void Start(AppTask task)
        {
            // Only BabbelException is caught. Other exceptions leave Start after the finally has
            // cleared IsBusy.
            IsBusy = true;
            ErrorMessage = null;
            Log.Write("Task: " + task);
            try
            {
                switch (task)
                {
                    case AppTask.Connect:
                        Connect();
                        break;
                    case AppTask.Disconnect:
                        Com.Close();
                        State = DeviceState.NotConnected;
                        break;
                    case AppTask.Read:
                        Read();
                        break;
                    case AppTask.Write:
                        // On failure the catch below sets State back to Connected, or to Corrupted
                        // for CorruptedData.
                        State = DeviceState.Writing;
                        Device.WriteCom();
                        State = DeviceState.Connected;
                        break;
                    case AppTask.ReadFile:
                        ReadFile();
                        break;
                    case AppTask.WriteFile:
                        try
                        {
                            Device.WriteFile(FileName, false);
                        }
                        catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
                        {
                            // File errors become InvalidFile so the catch below reports them.
                            throw new BabbelException(BrateviaError.InvalidFile);
                        }
                        break;
                    case AppTask.WriteZalteren:
                        WriteZalteren();
                        break;
                }
            }
            catch (BabbelException e)
            {
                Log.Write("Error: " + e.Error);
                ErrorMessage = GetMessage(e.Error);
                // Only a read or write in progress is rolled back; Searching and NotConnected stay
                // as Connect left them.
                if (State == DeviceState.Reading || State == DeviceState.Writing)
                {
                    State = e.Error == BrateviaError.CorruptedData ? DeviceState.Corrupted : DeviceState.Connected;
                }
            }
            finally
            {
                IsBusy = false;
                Refresh();
            }
        }

        /// <summary> Looks for the device on PortName, then on the other ports, and reads it. </summary>
        private void Connect()
        {
            State = DeviceState.Searching;
            Cancel = false;
            // PortName first, then each other port once. Cancel is seen only between ports, not
            // during one.
            foreach (string port in new[] { PortName }.Concat(SerialPorts.Where(x => x != PortName)))
            {
                if (Cancel)
                {
                    break;
                }
                if (Com.Open(port) != SerialComState.Ok)
                {
                    continue;
                }
                string checkCode;
                try
                {
                    // A port that opens but does not answer is closed and skipped.
                    checkCode = Com.ReadCheckCode();
                }
                catch (BabbelException)
                {
                    Com.Close();
                    continue;
                }
                Log.Write("Device: " + checkCode + " on " + port);
                Device = CreateDevice(checkCode);
                PortName = port;
                // Saved so the next start tries this port first.
                Properties.Settings.Default.PortName = port;
                Properties.Settings.Default.Save();
                // Errors of this read leave State at Reading, which the catch in Start rolls back.
                Read();
                return;
            }
            // Cancel ends quietly; running out of ports is NoResponse.
            State = DeviceState.NotConnected;
            if (!Cancel)
            {
                throw new BabbelException(BrateviaError.NoResponse);
            }
        }

        private void Read()
        {
            State = DeviceState.Reading;
            Device.ReadCom();
            State = DeviceState.Connected;
        }

        /// <summary> Imports FileName, whose root element names its check code. </summary>
        private void ReadFile()
        {
            string checkCode;
            try
            {
                // A load failure and a missing checkcode attribute both give InvalidFile.
                checkCode = XElement.Load(FileName).Attribute("checkcode")?.Value;
            }
            catch (Exception)
            {
                throw new BabbelException(BrateviaError.InvalidFile);
            }
            if (checkCode == null)
            {
                throw new BabbelException(BrateviaError.InvalidFile);
            }
            // Without a connection the file picks the device. With one, the file must be of the
            // connected device.
            if (State == DeviceState.NotConnected)
            {
                Device = CreateDevice(checkCode);
            }
            else if (checkCode != Device.CheckCode)
            {
                throw new BabbelException(BrateviaError.DifferentDevice);
            }
            try
            {
                Device.ReadFile(FileName);
            }
            catch (Exception e) when (!(e is BabbelException))
            {
                // BabbelExceptions from Device.ReadFile keep their error; others become
                // InvalidFile.
                throw new BabbelException(BrateviaError.InvalidFile);
            }
        }

        /// <summary> Writes the bytes of FileName into the device from address 0, page by page, and reads it again. </summary>
        private void WriteZalteren()
        {
            State = DeviceState.Writing;
            List<byte> bytes;
            try
            {
                bytes = File.ReadAllBytes(FileName).ToList();
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                throw new BabbelException(BrateviaError.InvalidFile);
            }
            // One WriteAll per page, without CRC. With a page length of 1024, 2500 bytes go as
            // 1024, 1024 and 452 bytes to pages 0, 1 and 2. An empty file writes nothing before
            // the read.
            int length = Device.PAGE_LENGTH;
            for (int page = 0; page * length < bytes.Count; page++)
            {
                int address = page * length;
                Com.WriteAll(bytes.GetRange(address, Math.Min(length, bytes.Count - address)), page, address, false, false);
            }
            Read();
        }

        private Device CreateDevice(string checkCode)
        {
            // Only this check code gets ActiveOne; every other code gets the base Device.
            return checkCode == "ACT-ARM_1" ? new ActiveOne(this, checkCode) : new Device(this, checkCode);
        }

        private static string GetMessage(BrateviaError error)
        {
            switch (error)
            {
                case BrateviaError.SerialPortError: return "The serial port cannot be opened.";
                case BrateviaError.NoPorts: return "No serial ports available.";
                case BrateviaError.NoResponse: return "No device answers.";
                case BrateviaError.CommunicationError: return "The communication with the device failed.";
                case BrateviaError.CorruptedData: return "The data in the device are corrupted.";
                case BrateviaError.DifferentDevice: return "The file is of another device.";
                case BrateviaError.InvalidFile: return "The file is not a Bratevia Babbel file.";
                // Errors without a text of their own show their enum name.
                default: return error.ToString();
            }
        }

        /// <summary> Used in data binding. </summary>
        /// <param name="propName"> The property that changed. </param>
        public void NotifyPropertyChanged(string propName)
        {
            // The event is null while nothing is subscribed.
            if (this.PropertyChanged != null)
                this.PropertyChanged(this, new PropertyChangedEventArgs(propName));
        }
    }
}
