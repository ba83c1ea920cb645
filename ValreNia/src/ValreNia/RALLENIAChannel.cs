using System;
using System.ComponentModel;
using System.Xml.Serialization;

namespace ValreNia
{
    /// <summary>
    /// One channel of the RALLENIA52: its targets and trigger lines, which a settings file holds,
    /// and its readings
    /// </summary>
    public class RALLENIAChannel : INotifyPropertyChanged
    {
        #region - construction -

        /// <summary>
        /// For XmlSerializer: a channel read from a file, joined to no device.
        /// </summary>
        public RALLENIAChannel()
        {
        }

        /// <summary>
        /// A channel of a connected device; it starts with the device's targets and trigger lines.
        /// </summary>
        public RALLENIAChannel(RALLENIA52ViewModel rallenia, int channel)
        {
            this.rallenia = rallenia;
            this.channel = channel;
            CurrentModel.Min = rallenia.GetMinCurrent_mA();
            CurrentModel.Max = rallenia.GetMaxFlashCurrent_mA();
            FlashDurationModel.Min = rallenia.GetMinFlashTime_us();
            FlashDurationModel.Max = rallenia.GetMaxFlashTime_us();
            ReadChannelDataFromRALLENIA();
            CurrentModel.ValueChanged = () => rallenia.SetChannelTargetCurrent_mA(current_mA = CurrentModel.FieldValue, channel);
            VoltageModel.ValueChanged = () => rallenia.SetChannelTargetVoltage_mV(voltage_mV = VoltageModel.FieldValue, channel);
            FlashDurationModel.ValueChanged = () => rallenia.SetChannelTargetFlashLength_us(flashDuration_us = FlashDurationModel.FieldValue, channel);
        }

        #endregion

        #region - targets -

        /// <summary>
        /// Setting a target shows it in its editor and does not write it to the device; an edit in
        /// the editor writes it.
        /// </summary>
        public int Current_mA
        {
            get { return current_mA; }
            set { Show(CurrentModel, current_mA = value); }
        }

        public int Voltage_mV
        {
            get { return voltage_mV; }
            set { Show(VoltageModel, voltage_mV = value); }
        }

        public int FlashDuration_us
        {
            get { return flashDuration_us; }
            set { Show(FlashDurationModel, flashDuration_us = value); }
        }

        [XmlIgnore]
        public MinMaxModel CurrentModel { get; } = new MinMaxModel();

        [XmlIgnore]
        public MinMaxModel VoltageModel { get; } = new MinMaxModel();

        [XmlIgnore]
        public MinMaxModel FlashDurationModel { get; } = new MinMaxModel();

        #endregion

        #region - trigger lines -

        public bool Trigger0 { get { return GetTrigger(0); } set { SetTrigger(0, value); } }

        public bool Trigger1 { get { return GetTrigger(1); } set { SetTrigger(1, value); } }

        public bool Trigger2 { get { return GetTrigger(2); } set { SetTrigger(2, value); } }

        public bool Trigger3 { get { return GetTrigger(3); } set { SetTrigger(3, value); } }

        /// <summary>
        /// The trigger lines combine by AND when set, by OR otherwise.
        /// </summary>
        public bool TriggerAnd
        {
            get { return triggerAnd; }
            set
            {
                triggerAnd = value;
                WriteTriggerLines();
                OnPropertyChanged(nameof(TriggerAnd));
            }
        }

        #endregion

        #region - readings -

        [XmlIgnore]
        public int CurrentRead
        {
            get { return currentRead; }
            set { currentRead = value; OnPropertyChanged(nameof(CurrentRead)); }
        }

        [XmlIgnore]
        public int LastFlashTime
        {
            get { return lastFlashTime; }
            set { lastFlashTime = value; OnPropertyChanged(nameof(LastFlashTime)); }
        }

        [XmlIgnore]
        public int VoltageRead
        {
            get { return voltageRead; }
            set { voltageRead = value; OnPropertyChanged(nameof(VoltageRead)); }
        }

        [XmlIgnore]
        public int ErrorCode
        {
            get { return errorCode; }
            set { errorCode = value; OnPropertyChanged(nameof(ErrorCode)); }
        }

        #endregion

        /// <summary>
        /// Reads the targets and trigger lines from the device without writing them back
        /// </summary>
        public void ReadChannelDataFromRALLENIA()
        {
            Current_mA = rallenia.GetChannelTargetCurrent_mA(channel);
            Voltage_mV = rallenia.GetChannelTargetVoltage_mV(channel);
            FlashDuration_us = rallenia.GetChannelTargetFlashLength_us(channel);
            // Each trigger setter of the driver clears the other mask, so a nonzero AND mask
            // means AND.
            int andLines = rallenia.GetChannelTriggerInputLines_AND(channel);
            triggerAnd = andLines != 0;
            triggerLines = triggerAnd ? andLines : rallenia.GetChannelTriggerInputLines_OR(channel);
        }

        #region - Event Handling -

        public event PropertyChangedEventHandler PropertyChanged;

        public void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        #endregion

        #region - private -

        private readonly RALLENIA52ViewModel rallenia;

        private readonly int channel;

        private int current_mA;

        private int voltage_mV;

        private int flashDuration_us;

        private int triggerLines;

        private bool triggerAnd;

        private int currentRead;

        private int lastFlashTime;

        private int voltageRead;

        private int errorCode;

        /// <summary>
        /// Shows a target in its editor without the editor writing it to the device
        /// </summary>
        private static void Show(MinMaxModel model, int value)
        {
            Action write = model.ValueChanged;
            model.ValueChanged = null;
            model.FieldValue = value;
            model.ValueChanged = write;
        }

        private bool GetTrigger(int line)
        {
            return (triggerLines & (1 << line)) != 0;
        }

        private void SetTrigger(int line, bool on)
        {
            triggerLines = on ? triggerLines | (1 << line) : triggerLines & ~(1 << line);
            WriteTriggerLines();
            OnPropertyChanged("Trigger" + line);
        }

        /// <summary>
        /// Writes the mask to the device; a channel read from a file has none.
        /// </summary>
        private void WriteTriggerLines()
        {
            if (triggerAnd)
                rallenia?.SetChannelTriggerInputLines_AND(triggerLines, channel);
            else
                rallenia?.SetChannelTriggerInputLines_OR(triggerLines, channel);
        }

        #endregion
    }
}
