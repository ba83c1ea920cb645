/*
 * Connects to one RALLENIA52 device at an IP address kept in application settings and exposes its
 * limits, modes and per-channel readings to a WPF window. RALLENIADevice is the bindable model:
 * ConnectCommand initialises the driver, builds four RALLENIAChannel objects and starts a
 * BackgroundWorker that polls channel readings every two seconds. Reset, factory reset and IP
 * change mark it disconnected and cancel that worker. The whole object can be saved to XML and
 * loaded back, and loading pushes the stored values to the device. RALLENIA52ViewModel caches the
 * sequence and control modes so they survive serialisation, and EnumToBooleanConverter binds enum
 * values to boolean controls.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Net;
using System.Windows;
using System.Windows.Input;
using RALLENIA;
using ControllerLib.Properties;
using Microsoft.Win32;
using System.Xml.Serialization;
using System.IO;
using System.Threading;

namespace ValreNia
{

    #region - RALLENIADevice -

    /// <summary>
    /// Holder of RALLENIA info
    /// </summary>
    public class RALLENIADevice : INotifyPropertyChanged, IDisposable
    {
        #region - construction and destruction

        /// <summary>
        /// XmlSerializer needs this parameterless constructor; deserialising creates a fresh
        /// instance, which also creates its own new driver object through the RALLENIA initialiser.
        /// </summary>
        public RALLENIADevice()
        {

        }

        /// <summary>
        /// Routes to Dispose(bool), which disposes the driver once, so calling Dispose again does
        /// nothing.
        /// </summary>
        public virtual void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion

        #region - properties -

        /// <summary>
        /// The driver is serialised as a nested element, so a settings file carries its gap time
        /// and modes; Dispose sets it to null, which makes IsConnected return false.
        /// </summary>
        public RALLENIA52ViewModel RALLENIA { get; set; } = new RALLENIA52ViewModel();

        /// <summary>
        /// Filled up to four channels on the first successful connect and kept on later connects;
        /// the event handlers and the polling loop index entries 0 to 3 directly.
        /// </summary>
        public Collection<RALLENIAChannel> RALLENIAChannelCollection { get; } = new Collection<RALLENIAChannel>();

        #region - lables of readings -

        /// <summary>
        /// The view-model's own connection flag, set only by the commands and the polling loop; it
        /// raises no change event, so each place that changes it follows with a full refresh.
        /// </summary>
        [XmlIgnore]
        public bool Connected { get; private set; }

        /// <summary>
        /// Asks the driver rather than reading Connected, so the limit labels below go blank once
        /// the driver is disposed or reset.
        /// </summary>
        public bool IsConnected => RALLENIA?.IsConnected ?? false;

        /// <summary>
        /// The two visibility properties are opposites: the connect controls show while
        /// disconnected and the operation controls show while connected.
        /// </summary>
        public Visibility IsConnectVisible => Connected ? Visibility.Collapsed : Visibility.Visible;

        public Visibility IsOperationVisible => Connected ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>
        /// The driver's runtime type name, a space, then the stored address.
        /// </summary>
        public string Header => (RALLENIA?.GetType().Name ?? string.Empty) + " " + DeviceIPAddress;

        /// <summary>
        /// Not written to settings files, so loading a file never changes which device the
        /// application connects to.
        /// </summary>
        [XmlIgnore]
        public string DeviceIPAddress
        {
            // The setter saves application settings on every assignment, so the address survives a
            // restart.
            get { return Settings.Default.IPAddress; }
            set
            {
                Settings.Default.IPAddress = value;
                Settings.Default.Save();
            }
        }

        [XmlIgnore]
        public string NewIPAddress
        {
            get { return newIPAddress; }
            set
            {
                newIPAddress = value;
                OnPropertyChanged(nameof(NewIPAddress));
            }
        }

        /// <summary>
        /// These limit labels are empty while the driver is not connected and otherwise append the
        /// unit to the driver's value.
        /// </summary>
        public string MinCurrent => IsConnected ? RALLENIA.GetMinCurrent_mA() + " mA" : string.Empty;

        public string MaxSteadyCurrent => IsConnected ? RALLENIA.GetMaxContinousCurrent_mA() + " mA" : string.Empty;

        public string MinFlashTime => IsConnected ? RALLENIA.GetMinFlashTime_us() + " µs" : string.Empty;

        /// <summary>
        /// Picks a unit by size and rounds to one decimal: 25,000,000 µs shows as "25.0 s", 50,000
        /// µs as "50.0 ms".
        /// </summary>
        public string MaxFlashTime
        {
            get
            {
                if (!IsConnected) return string.Empty;

                int maxFlashTime_us = RALLENIA.GetMaxFlashTime_us();
                // Both limits are strict, so exactly 10,000 µs falls through to the microsecond
                // branch and shows as "10,000 µs" with the culture's group separator.
                if (maxFlashTime_us > 10000000)
                    return $"{maxFlashTime_us / 1000000.0:N1} s";
                else if (maxFlashTime_us > 10000)
                    return $"{maxFlashTime_us / 1000.0:N1} ms";

                return $"{maxFlashTime_us:N0} µs";
            }
        }

        public string MaxFlashCurrent => IsConnected ? RALLENIA.GetMaxFlashCurrent_mA() + " mA" : string.Empty;

        [XmlIgnore]
        public int ErrorCode
        {
            get
            {
                return errorCode;
            }
            private set
            {
                errorCode = value;
                OnPropertyChanged(nameof(ErrorCode));
            }
        }

        /// <summary>
        /// Each Tune property reads voltage regulation for one operation mode from the driver;
        /// reads give false and writes are dropped while the driver is not connected.
        /// </summary>
        [XmlIgnore]
        public bool TuneSteadyModeOn
        {
            get { return IsConnected && RALLENIA.GetModeVoltageRegulation(RALLENIABase.RALLENIA_OperationMode.SteadyOn); }
            set
            {
                if (IsConnected)
                    RALLENIA.SetModeVoltageRegulation(RALLENIABase.RALLENIA_OperationMode.SteadyOn, value);
            }
        }

        [XmlIgnore]
        public bool TuneFlashModeOn
        {
            get { return IsConnected && RALLENIA.GetModeVoltageRegulation(RALLENIABase.RALLENIA_OperationMode.FlashMode); }
            set
            {
                if (IsConnected)
                    RALLENIA.SetModeVoltageRegulation(RALLENIABase.RALLENIA_OperationMode.FlashMode, value);
            }
        }

        [XmlIgnore]
        public bool TuneAutoModeOn
        {
            get { return IsConnected && RALLENIA.GetModeVoltageRegulation(RALLENIABase.RALLENIA_OperationMode.AutoMode); }
            set
            {
                if (IsConnected)
                    RALLENIA.SetModeVoltageRegulation(RALLENIABase.RALLENIA_OperationMode.AutoMode, value);
            }
        }

        /// <summary>
        /// Raised by AboutCommand; the window that subscribes decides what to show.
        /// </summary>
        public event EventHandler ShowAboutWindow;

        /// <summary>
        /// Filled only by GetTriggerStatusCommand, which raises its change event itself.
        /// </summary>
        [XmlIgnore]
        public int TriggerStatus { get; set; }

        [XmlIgnore]
        public bool ForIPF { get; set; }

        #endregion

        #endregion

        #region - commands -

        /// <summary>
        /// Can run only while disconnected and while the stored address parses as an IP address.
        /// </summary>
        public ICommand ConnectCommand
        {
            get
            {
                return new RelayCommand(
                    _ =>
                    {
                        // While the worker is busy, the previous polling loop has not finished, and
                        // RunWorkerAsync would throw InvalidOperationException.
                        if (worker.IsBusy) return;

                        // attempt to connect
                        RALLENIA.ErrorHandler += ErrorHandling;
                        // On failure nothing else happens: the channels are not built, the worker
                        // is not started and Connected stays false.
                        Connected = RALLENIA.Initialize(DeviceIPAddress, false);

                        if (Connected)
                        {
                            // fill controller RALLENIA channel collection; a connect after Change IP
                            // keeps the channels and handlers of the first
                            for (int i = RALLENIAChannelCollection.Count; i < 4; ++i)
                            {
                                // The channel object is given the driver and its index.
                                RALLENIAChannel channel = new RALLENIAChannel(RALLENIA, i);
                                RALLENIAChannelCollection.Add(channel);
                            }
                            // Removing before adding keeps a single subscription when the device
                            // is connected again after a reset.
                            RALLENIA.SequenceModeChanged -= RALLENIA_SequenceModeChanged;
                            RALLENIA.SequenceModeChanged += RALLENIA_SequenceModeChanged;
                            RALLENIA.ControlModeChanged -= RALLENIA_ControlModeChanged;
                            RALLENIA.ControlModeChanged += RALLENIA_ControlModeChanged;

                            // start a thread to listen to device's reading
                            worker.WorkerSupportsCancellation = true;
                            // The same remove-then-add keeps one DoWork handler, so one polling
                            // loop runs per connect.
                            worker.DoWork -= Worker_DoWork;
                            worker.DoWork += Worker_DoWork;
                            // The loop runs on a thread-pool thread until CancelAsync is called or
                            // a read throws.
                            worker.RunWorkerAsync();

                            // refresh the view
                            OnPropertyChanged(string.Empty);
                        }
                    },
                    _ => { return !Connected && IPAddress.TryParse(DeviceIPAddress, out IPAddress ipAddress); }
                    );
            }
        }

        /// <summary>
        /// Refreshes every binding of all four channels so they show values that depend on the new
        /// control mode; it expects the four channels that a connect creates.
        /// </summary>
        private void RALLENIA_ControlModeChanged(object sender, RALLENIA52.RALLENIA52_ControlMode controlMode)
        {
            for (int i = 0; i < 4; i++)
                RALLENIAChannelCollection[i].OnPropertyChanged(string.Empty);
        }

        /// <summary>
        /// Fires after the SequenceMode setter has already written the mode to the device.
        /// </summary>
        private void RALLENIA_SequenceModeChanged(object sender, RALLENIA52.RALLENIA52_SequenceMode sequenceMode)
        {
            for (int i = 0; i < 4; i++)
            {
                RALLENIAChannelCollection[i].OnPropertyChanged(string.Empty);
                // this function is use to change trigger mode
                // enable trigger ch0 to make sure RALLENIA is in good state
                if (sequenceMode != RALLENIA52.RALLENIA52_SequenceMode.UserDefined)
                {
                    // For every mode except UserDefined each channel is left with only trigger 0
                    // enabled and the AND combination off; UserDefined keeps the user's trigger
                    // choices.
                    RALLENIAChannelCollection[i].Trigger0 = true;
                    RALLENIAChannelCollection[i].Trigger1 = false;
                    RALLENIAChannelCollection[i].Trigger2 = false;
                    RALLENIAChannelCollection[i].Trigger3 = false;
                    RALLENIAChannelCollection[i].TriggerAnd = false;
                }
            }
        }

        /// <summary>
        /// Can run only while connected and while the new address parses as an IP address; the
        /// check is repeated inside because Execute can be called directly.
        /// </summary>
        public ICommand ChangeIPCommand
        {
            get
            {
                return new RelayCommand(
                    _ =>
                    {
                        // sanity check
                        if (Connected && IPAddress.TryParse(NewIPAddress, out IPAddress ipAddress))
                        {
                            // set on RALLENIA52
                            RALLENIA.SetDeviceIpAdress(NewIPAddress);
                            // Stores the new address in the device's own settings before the
                            // device is reset.
                            RALLENIA.SaveSettings();

                            // set device info
                            DeviceIPAddress = NewIPAddress;

                            // disconnect from device
                            RALLENIA.ErrorHandler -= ErrorHandling;
                            // After the reset the device is expected at the new address, which is
                            // why the stored address was updated first.
                            RALLENIA.Reset(); // reset the device
                            // Cleared before the refresh so the view switches back to the connect
                            // controls.
                            Connected = false;
                            // The next connect calls Initialize on this same driver object with
                            // the updated address.
                            RALLENIA.Dispose();

                            // refresh the view
                            OnPropertyChanged(string.Empty);
                            // The poll stops at its next cancellation check, after its current
                            // two-second sleep.
                            worker.CancelAsync();
                        }
                    },
                    _ => { return Connected && IPAddress.TryParse(NewIPAddress, out IPAddress ipAddress); }
                    );
            }
        }

        public ICommand AboutCommand
        {
            get { return new RelayCommand(_ => { ShowAboutWindow?.Invoke(this, EventArgs.Empty); }, _ => { return true; }); }
        }

        /// <summary>
        /// Writes the gap held in the driver's GapTime_us, which Initialize filled from the device
        /// and the window may have edited.
        /// </summary>
        public ICommand ApplyGapTimeCommand
        {
            get { return new RelayCommand(_ => { if (Connected) RALLENIA.SetTimeGapToNextTrigger_us(RALLENIA.GapTime_us); }, _ => { return Connected; }); }
        }

        /// <summary>
        /// Writes the device's current settings into its own non-volatile store.
        /// </summary>
        public ICommand SaveToRALLENIA52Command
        {
            get { return new RelayCommand(_ => { if (Connected) RALLENIA.SaveSettings(); }, _ => { return Connected; }); }
        }

        /// <summary>
        /// Asks for confirmation before changing anything; answering No leaves the device
        /// connected.
        /// </summary>
        public ICommand FactoryResetCommand
        {
            get
            {
                return new RelayCommand
                (
                    _ =>
                    {
                        if (Connected && MessageBox.Show("Do you really want to continue?", "Factory reset", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                        {
                            // Defaults are saved on the device so they are kept after the
                            // following disconnect.
                            RALLENIA.RestoreDefaults();
                            RALLENIA.SaveSettings();

                            // update readings
                            for (int i = 0; i < RALLENIAChannelCollection.Count; i++)
                            {
                                // Re-reads each channel from the device so the view shows the
                                // default values before the disconnect.
                                RALLENIAChannelCollection[i].ReadChannelDataFromRALLENIA();
                                RALLENIAChannelCollection[i].OnPropertyChanged(string.Empty);
                            }

                            // Listeners learn of the disconnect before Connected is cleared and
                            // the polling loop is cancelled.
                            ConnectionLost?.Invoke(this, EventArgs.Empty);
                            Connected = false;
                            OnPropertyChanged(string.Empty);
                            worker.CancelAsync();
                        }
                    },
                    _ => { return Connected; }
                );
            }
        }

        /// <summary>
        /// Same confirmation and disconnect sequence as the factory reset, without restoring or
        /// saving settings.
        /// </summary>
        public ICommand ResetCommand
        {
            get
            {
                return new RelayCommand
                (
                    _ =>
                    {
                        if (Connected && MessageBox.Show("Do you really want to continue?", "Reset", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                        {
                            RALLENIA.Reset();
                            ConnectionLost?.Invoke(this, EventArgs.Empty);
                            Connected = false;
                            OnPropertyChanged(string.Empty);
                            worker.CancelAsync();
                        }
                    },
                    _ => { return Connected; }
                );
            }
        }

        /// <summary>
        /// Command to serialise RALLENIAViewModel to a local xml file
        /// </summary>
        public ICommand SaveToFileCommand
        {
            // Enabled only while connected; properties marked XmlIgnore and read-only label
            // properties are left out of the file.
            get
            {
                return new RelayCommand(
                    _ =>
                    {
                        SaveFileDialog file = new SaveFileDialog
                        {
                            DefaultExt = ".xml",
                            Filter = "(*.xml)|*.xml",
                            AddExtension = true,
                            OverwritePrompt = true
                        };

                        // ShowDialog returns a nullable bool, and comparing with true treats both
                        // cancel and null as "do not save".
                        if (true.Equals(file.ShowDialog()))
                        {
                            // Serialises the whole object, including the RALLENIA view model and the
                            // channel collection.
                            XmlSerializer serialiser = new XmlSerializer(GetType());
                            // FileMode.Create replaces an existing file; the dialog has already
                            // asked before overwriting.
                            using (FileStream stream = new FileStream(file.FileName, System.IO.FileMode.Create, System.IO.FileAccess.Write))
                            {
                                using (StreamWriter writer = new StreamWriter(stream))
                                {
                                    serialiser.Serialize(writer, this);
                                }
                            }
                        }
                    }, _ => { return Connected; });
            }
        }

        /// <summary>
        /// Command to de-serialise previously stored RALLENIAViewModel from a local xml file
        /// </summary>
        public ICommand LoadFromFileCommand
        {
            // Enabled only while connected, because every loaded value is written straight to the
            // device.
            get
            {
                return new RelayCommand(
                    _ =>
                    {
                        OpenFileDialog file = new OpenFileDialog
                        {
                            DefaultExt = ".xml",
                            Filter = "(*.xml)|*.xml",
                            AddExtension = true
                        };

                        if (true.Equals(file.ShowDialog()))
                        {
                            // Deserialising builds a separate RALLENIADevice; its values are then
                            // copied over this live instance.
                            XmlSerializer serialiser = new XmlSerializer(GetType());
                            using (FileStream stream = new FileStream(file.FileName, System.IO.FileMode.Open, System.IO.FileAccess.Read))
                            {
                                using (StreamReader reader = new StreamReader(stream))
                                {
                                    // A file whose root does not deserialise to a RALLENIADevice
                                    // is ignored without any change.
                                    if (serialiser.Deserialize(reader) is RALLENIADevice deviceInfo)
                                    {
                                        // copy serialised values over current
                                        CloneObject.CloneValueTypes(deviceInfo, this);

                                        // Channel data is applied only when the device reports at
                                        // least one channel and the file holds at least that many;
                                        // a file with two channels for a four-channel device
                                        // leaves channel settings unchanged but still applies the
                                        // gap and modes.
                                        int numberOfChannel = RALLENIA.GetNumberOfChannels();
                                        if (numberOfChannel > 0 && deviceInfo.RALLENIAChannelCollection.Count >= numberOfChannel)
                                        {
                                            // channels
                                            for (int i = 0; i < numberOfChannel; i++)
                                            {
                                                // clone channel data
                                                CloneObject.CloneValueTypes(deviceInfo.RALLENIAChannelCollection[i], RALLENIAChannelCollection[i]);
                                                // Copying into the channel object alone does not
                                                // change the device, so target current, voltage and
                                                // flash length are written per channel.
                                                RALLENIA.SetChannelTargetCurrent_mA(RALLENIAChannelCollection[i].Current_mA, i);
                                                RALLENIA.SetChannelTargetVoltage_mV(RALLENIAChannelCollection[i].Voltage_mV, i);
                                                RALLENIA.SetChannelTargetFlashLength_us(RALLENIAChannelCollection[i].FlashDuration_us, i);
                                                RALLENIAChannelCollection[i].OnPropertyChanged(string.Empty);
                                            }
                                        }

                                        // overall
                                        RALLENIA.SetTimeGapToNextTrigger_us(deviceInfo.RALLENIA.GapTime_us);
                                        // The loaded copy is not connected, so its mode getters
                                        // return the values read from the file; these calls go to
                                        // the driver methods, not to the properties, so no
                                        // mode-changed event fires and the trigger reset does not
                                        // run.
                                        RALLENIA.SetSequenceMode(deviceInfo.RALLENIA.SequenceMode);
                                        RALLENIA.SetControlMode(deviceInfo.RALLENIA.ControlMode);
                                        OnPropertyChanged(string.Empty);
                                    }
                                }
                            }
                        }
                    }, _ => { return Connected; });
            }
        }

        /// <summary>
        /// Unlike the other commands this one has no can-execute check; the Connected test inside
        /// stops it when disconnected.
        /// </summary>
        public ICommand SaveSettingsCommand { get { return new RelayCommand(_ => { if (Connected) RALLENIA?.SaveSettings(); }); } }

        public ICommand ResetErrorCommand { get { return new RelayCommand(_ => { if (Connected) RALLENIA?.ResetErrorCode();}); } }

        /// <summary>
        /// Reads the hardware trigger status on demand, with no connection check.
        /// </summary>
        public ICommand GetTriggerStatusCommand
        {
            get
            {
                return new RelayCommand(_ =>
                {
                    TriggerStatus = RALLENIA.GetHardwareTriggerStatus();
                    OnPropertyChanged(nameof(TriggerStatus));
                });
            }
        }

        #endregion

        #region - Event Handling -

        /// <summary>
        /// Raised from the UI thread by the commands and from the worker thread by the polling
        /// loop.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        public event EventHandler ConnectionLost;

        /// <summary>
        /// An empty name tells WPF bindings that every property changed, which is how the code
        /// refreshes the whole view at once.
        /// </summary>
        protected void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        #endregion

        #region - Dispose pattern -

        /// <summary>
        /// Only the driver is released; the disposed flag makes later calls return at once.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposed) return;

            if (disposing)
            {
                RALLENIA?.Dispose();
                RALLENIA = null;
            }

            disposed = true;
        }

        #endregion

        #region - private -

        // a worker running on its own thread to communicate with the device
        private readonly BackgroundWorker worker = new BackgroundWorker();

        private bool disposed;

        private int errorCode;

        private string newIPAddress;

        /// <summary>
        /// Polls all four channels, raising a full property refresh after each pass and then
        /// sleeping two seconds.
        /// </summary>
        private void Worker_DoWork(object sender, DoWorkEventArgs e)
        {
            // read settings from control unit
            do
            {
                try
                {
                    // Error code, last current, last flash length, last voltage and channel error
                    // code are read on every pass for channels 0 to 3.
                    for (int i = 0; i < 4; i++)
                    {
                        RALLENIA.GetErrorCode();
                        RALLENIAChannelCollection[i].CurrentRead = RALLENIA.GetChannelLastCurrent_mA(i);
                        RALLENIAChannelCollection[i].LastFlashTime = RALLENIA.GetChannelLastFlashLength_us(i);
                        RALLENIAChannelCollection[i].VoltageRead = RALLENIA.GetChannelLastVoltage_mV(i);
                        RALLENIAChannelCollection[i].ErrorCode = RALLENIA.GetChannelErrorCode(i);
                    }
                }
                catch
                {
                    // Any exception from a read ends the loop: handlers are detached, listeners
                    // are told, and the view switches to disconnected on its next refresh.
                    RALLENIA.SequenceModeChanged -= RALLENIA_SequenceModeChanged;
                    RALLENIA.ErrorHandler -= ErrorHandling;
                    ConnectionLost?.Invoke(this, EventArgs.Empty);
                    Connected = false;
                    break;
                }

                // Runs on the worker thread after each successful pass.
                OnPropertyChanged(string.Empty);
                // Cancellation is checked only after this sleep, so stopping can take up to two
                // seconds plus one pass.
                Thread.Sleep(2000);
            } while (!worker.CancellationPending);
        }

        /// <summary>
        /// Stores the reported error code and reconnects when the connection is reported broken
        /// </summary>
        private void ErrorHandling(RALLENIABase ralleniaBase, int errorCode, string errorText)
        {
            // The setter raises ErrorCode's change event so the view shows the latest code.
            ErrorCode = errorCode;
            // Only a broken connection triggers a reconnect attempt; other codes are just stored.
            if (errorCode == RALLENIABase.ErrorConnectionBroken)
            {
                RALLENIA.Reconnect();
            }
        }

        #endregion
    }
    #endregion

    #region - RALLENIA52ViewModel -

    /// <summary>
    /// The RALLENIA52 driver with the device-wide settings that the window binds and that a
    /// settings file holds
    /// </summary>
    public class RALLENIA52ViewModel : RALLENIA52
    {
        /// <summary>
        /// Raised by the property setters after the value is sent to the device; RALLENIADevice
        /// uses them to refresh its channels.
        /// </summary>
        public event EventHandler<RALLENIA52_SequenceMode> SequenceModeChanged;

        public event EventHandler<RALLENIA52_ControlMode> ControlModeChanged;

        /// <summary>
        /// The gap that ApplyGapTimeCommand writes; it starts as the device's value on connecting.
        /// </summary>
        public int GapTime_us { get; set; }

        /// <summary>
        /// Reads the device while connected; without a connection it holds what was set, so that
        /// a settings file read back holds the file's value.
        /// </summary>
        public RALLENIA52_SequenceMode SequenceMode
        {
            // When connected and the device returns null, the last set value is returned instead.
            get { return (IsConnected ? GetSequenceMode() : null) ?? sequenceMode; }
            set
            {
                // The cached field is set first so a disconnected driver still returns the new
                // value.
                sequenceMode = value;
                SetSequenceMode(value);
                SequenceModeChanged?.Invoke(this, value);
            }
        }

        /// <summary>
        /// Reads the device while connected; without a connection it holds what was set.
        /// </summary>
        public RALLENIA52_ControlMode ControlMode
        {
            // Same fallback to the cached value as SequenceMode.
            get { return (IsConnected ? GetControlMode() : null) ?? controlMode; }
            set
            {
                controlMode = value;
                SetControlMode(value);
                ControlModeChanged?.Invoke(this, value);
            }
        }

        /// <summary>
        /// On a successful connect, also seeds GapTime_us from the device so ApplyGapTimeCommand
        /// starts from the device's value.
        /// </summary>
        public override bool Initialize(string address, bool highSpeed = false)
        {
            if (!base.Initialize(address, highSpeed))
                return false;
            GapTime_us = GetTimeGapToNextTrigger_us();
            return true;
        }

        /// <summary>
        /// Backing fields hold the last set modes; XmlSerializer fills them through the property
        /// setters when a file is loaded.
        /// </summary>
        private RALLENIA52_SequenceMode sequenceMode;

        private RALLENIA52_ControlMode controlMode;
    }

    #endregion

    #region - Convertors -

    /// <summary>
    /// Converts between an enum-valued property and a boolean control state for one enum value
    /// given as the converter parameter.
    /// </summary>
    [System.Windows.Data.ValueConversion(typeof(Enum), typeof(bool))]
    public class EnumToBooleanConverter : System.Windows.Data.IValueConverter
    {
        /// <summary>
        /// True only when the bound value equals the parameter, so at most one of several controls
        /// bound to the same property reads true.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return value.Equals(parameter);
        }

        /// <summary>
        /// A control turning true writes its parameter back as the new enum value.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Binding.DoNothing keeps the source unchanged when a control turns false, so clearing
            // one control does not overwrite the value selected by another.
            if (value.Equals(false))
                return System.Windows.Data.Binding.DoNothing;
            else
                return parameter;
        }
    }

    #endregion
}
