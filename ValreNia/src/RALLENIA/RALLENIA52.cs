/*
 * Drives a four-channel device over Modbus TCP by turning the base-class calls into reads and
 * writes of coils, discrete inputs, input registers and holding registers. Initialize opens the
 * TCP client and the Modbus master that the device calls go through. While the master is null,
 * reads mostly fall back to 0, false, an empty string or Off, and writes do nothing while still
 * mostly reporting success. Per-channel addresses are the Channel_* enum values plus channel ×
 * ChannelStep, while Device_* addresses are absolute. Two arrays cache the last current and
 * channel error code, so CheckChannelValuesChanged can compare each fresh read against the
 * previous one.
 */
using Modbus.Device;
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Threading;
using System.Windows;

namespace RALLENIA
{
    public class RALLENIA52 : RALLENIABase
    {
       
   
        /// <summary>
        /// Reported as true because SetSoftwareTrigger addresses a separate trigger coil for each
        /// line.
        /// </summary>
        public override bool HasMultipleTriggers { get; } = true;
        #region ModbusDefinitions
        #region ModbusCoils
        /// <summary>
        /// Coil addresses. Device_* coils are absolute, and Channel_* coils are the channel-0
        /// address, so channel 2's trigger coil is 20 + 2 × 10 = 40.
        /// </summary>
        private enum RALLENIA52Coils
        {
            Device_RestoreDefaults = 0,
            Device_SteadyModeVoltageRegulationOnOff = 1,
            Device_FlashModeVoltageRegulationOnOff = 2,
            Device_AutoModeVoltageRegulationOnOff = 3,
            Channel_SetTrigger = 20,
            Channel_TuneVoltage = 21,
            Channel_InvertTrigger = 22,
            Channel_RegulationOnOff = 23,
        }
        #endregion
        #region ModbusRegisters
        #region HoldingRegisters
        /// <summary>
        /// Holding register addresses. The gaps come from values that span several registers: the
        /// IP address and the subnet mask take two each, the MAC address takes three (12 to 14),
        /// and the target flash length takes two (24 and 25), which puts channel 0's target voltage
        /// at 26.
        /// </summary>
        private enum RALLENIA52HoldingRegister
        {
            Device_IPAdress = 0,
            Device_SubNetMask = 2,
            Device_MagicNumberStoreCurrentSettings = 4,
            Device_TimeGapBetweenTriggers = 5,
            Device_MACAdress = 12,
            Channel_OperationMode = 20,
            Channel_TriggerInputLines_OR = 21,
            Channel_TriggerInputLines_AND = 22,
            Channel_TargetCurrent = 23,
            Channel_TargetFlashLength = 24,
            Channel_TargetVoltage = 26
        }
        /// <summary>
        /// Holding register for the sequence mode. It is kept outside the enum and used only by
        /// SetSequenceMode and GetSequenceMode.
        /// </summary>
        private const int SequenceModeRegister = 8;
        #endregion
        #region InputRegisters
        /// <summary>
        /// Input registers, which are read-only on the device. Device_MaxFlashTime is read as two
        /// registers (13 and 14), so the next entry starts at 15.
        /// </summary>
        private enum RALLENIA52InputRegister
        {
            Device_NumberOfChannels = 0,
            Device_HardwareRevision = 1,
            Device_FirmwareRevision = 2,
            Device_IORevision = 3,
            Device_ProductionWeek = 4,
            Device_ErrorCode = 5,
            Device_DebugOutputRegister = 6,
            Device_HardwareTriggerStatus= 8,
            Device_MinCurrent = 9,
            Device_MaxContinousCurrent = 10,
            Device_MaxFlashCurrent = 11,
            Device_MinFlashTime = 12,
            Device_MaxFlashTime = 13,
            Device_MaxCapacity = 15,
            Device_NumberOfBoots = 16,
            Channel_LastCurrent = 20,
            Channel_LastFlashTime = 21,
            Channel_LastVoltage = 22,
            Channel_TuningStatus = 23,
            Channel_ErrorCode = 24
        }
        #endregion
        #region DiscreteInputs
        /// <summary>
        /// Discrete inputs. The light-source flag uses the same channel stride as the coils, so
        /// channel 3 reads input 20 + 30 = 50.
        /// </summary>
        private enum RALLENIA52DiscreteInputs
        {
            Device_AliveBit = 0,
            Channel_LightSourceDetected = 20
        }
        #endregion
        #endregion
        #endregion
        /// <summary>
        /// Raw values of the Channel_OperationMode register, 0 to 5 in declaration order. The two
        /// converter methods at the end map them to and from the shared RALLENIA_OperationMode.
        /// </summary>
        private enum RALLENIA52_OperationMode
        {
            OperationOff = 0,
            OperationSteadyOn,
            OperationFlashMode,
            OperationAutoMode,
            OperationDischargeMode,
            OperationUnknownMode
        }
        /// <summary>
        /// These values are written unchanged to SequenceModeRegister, and GetSequenceMode maps the
        /// low two bits of the register back to them.
        /// </summary>
        public enum RALLENIA52_SequenceMode
        {
            Off = 0,
            GroupWise = 1,
            Sequential = 2,
            UserDefined = 3
        }
        /// <summary>
        /// Each numeric value matches the coil state that GetControlMode reads: a coil that is on
        /// gives 1, which is VoltageControlMode.
        /// </summary>
        public enum RALLENIA52_ControlMode
        {
            CurrentControlMode = 0,
            VoltageControlMode = 1
        }
        /// <summary>
        /// Host that Reconnect uses. Initialize overwrites it with every address it is given, even
        /// when the connection then fails.
        /// </summary>
        protected string ipAddress = "192.168.0.99";
        /// <summary>
        /// Fixed channel count. It sizes the two cache arrays, bounds the steady-on current sum,
        /// and is what GetNumberOfTriggerChannels reports, independent of the device's own
        /// channel-count register.
        /// </summary>
        private const int numberOfChannels = 4;
        private bool disposed;
        /// <summary>
        /// Excluded from XML serialization of this object.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public List<System.Windows.Media.Imaging.BitmapImage> Images { get; set; }
        #region Properties
        public override bool HasSerialInterface
        {
            get { return false; }
        }
        public override bool IsCurrentSettable { get; } = true;
        public override bool IsFlashLengthSettable { get; } = true;
        public override bool IsFlashDelaySettable { get; } = false;
        public override bool IsTunable { get; } = true;
        public override bool HasSoftwareTrigger { get; } = true;

        /// <summary>
        /// Reflects only the TcpClient's last known state, and is false before Initialize and after
        /// Dispose.
        /// </summary>
        public override bool IsConnected
        {
            get { return client?.Connected ?? false; }
        }
        #endregion
        public override bool Reconnect()
        {
            // Either may be missing after a failed Initialize or operation-mode read.
            client?.Close();
            master?.Dispose();
            return Initialize(ipAddress);
        }
        /// <summary>
        /// Address distance between consecutive channels in every per-channel coil, register and
        /// input block.
        /// </summary>
        private const int ChannelStep = 10;
        /// <summary>
        /// 502 is the standard Modbus TCP port.
        /// </summary>
        private const int IpPort = 502;
        private ModbusIpMaster master;
        private TcpClient client;
        /// <summary>
        /// Connects in two stages. A throwaway client must connect within one second, and only then
        /// is a lasting TcpClient opened and wrapped in a Modbus master. A timeout returns false
        /// without raising OnConnectionError. Any exception, such as a refused connection, a bad
        /// host or a failure in the later steps, is reported with code -1 and also returns false.
        /// </summary>
        public override bool Initialize(string address, bool highSpeed = false)
        {
            try
            {
                ipAddress = address;
                using (TcpClient tempClient = new TcpClient())
                {
                    IAsyncResult ar = tempClient.BeginConnect(ipAddress, IpPort, null, null);
                    System.Threading.WaitHandle wh = ar.AsyncWaitHandle;
                    try
                    {
                        if (!ar.AsyncWaitHandle.WaitOne(TimeSpan.FromSeconds(1), false))
                        {
                            tempClient.Close();
                            return false;
                        }
                        tempClient.EndConnect(ar);
                    }
                    finally
                    {
                        // The wait handle is closed on every path, including the early return on
                        // timeout.
                        wh.Close();
                    }
                }
                // This blocking constructor takes no timeout; the probe above is what bounds the
                // wait for an unreachable host.
                client = new TcpClient(ipAddress, IpPort);
                master = ModbusIpMaster.CreateIp(client);

                // The parameterless Initialize overload runs only after client and master have
                // been assigned.
                Initialize();
                return true;
            }
            catch (Exception)
            {
                OnConnectionError(-1, "Connection not established");
                return false;
            }
        }
        /// <summary>
        /// Reads one raw holding register by its absolute address. It returns 0 when there is no
        /// master, which cannot be told apart from a stored 0.
        /// </summary>
        public ushort GetHoldingRegister(UInt16 register)
        {
            var retVal = master?.ReadHoldingRegisters(register, 1);
            if (retVal != null)
            {
                return retVal[0];
            }
            return 0;
        }
        /// <summary>
        /// Writes one raw register by its absolute address and reports true even when no master
        /// exists.
        /// </summary>
        public bool SetHoldingRegister(UInt16 register, UInt16 value)
        {
            master?.WriteSingleRegister(register, value);
            return true;
        }
        /// <summary>
        /// Sets coil 0 and returns true without checking that a master exists.
        /// </summary>
        public override bool RestoreDefaults()
        {
            master?.WriteSingleCoil((ushort)RALLENIA52Coils.Device_RestoreDefaults, true);
            return true;
        }
        public void Reset()
        {
            master?.WriteSingleCoil((ushort)(RALLENIA52Coils.Device_RestoreDefaults + 1), true);
        }
        /// <summary>
        /// Sets or clears the trigger coil of the given line. Negative lines are ignored but the
        /// call still reports true.
        /// </summary>
        public override bool SetSoftwareTrigger(bool val, int triggerLine = 0)
        {
            if (triggerLine >= 0)
                master?.WriteSingleCoil((ushort)((ushort)RALLENIA52Coils.Channel_SetTrigger + triggerLine * ChannelStep), val);
            return true;
        }
        /// <summary>
        /// Reads back the trigger coil of the line. A negative line returns true without reading
        /// the device.
        /// </summary>
        public override bool GetChannelTrigger(int triggerLine = 0)
        {
            if (triggerLine >= 0)
                return master?.ReadCoils((ushort)((ushort)RALLENIA52Coils.Channel_SetTrigger + triggerLine * ChannelStep), 1)[0] ?? false;
            return true;
        }
        /// <summary>
        /// Start tuning of the given channel
        /// </summary>
        /// <param name="channel"> (0 based)</param>
        /// <returns>tune was successfull</returns>
        public override bool ChannelTuneVoltage(int channel = 0)
        {
            // A negative channel returns false without writing anything. Otherwise the tune coil
            // is set and the call blocks for up to about 4.1 s while WaitForTuneToFinish polls the
            // channel's tuning status.
            if (channel >= 0)
            {
                master?.WriteSingleCoil((ushort)((ushort)RALLENIA52Coils.Channel_TuneVoltage + channel * ChannelStep), true);
                return WaitForTuneToFinish(channel);
            }
            return false;
        }
        /// <summary>
        /// Reads discrete input 0. The result is false both when the bit is clear and when there is
        /// no master.
        /// </summary>
        public override bool GetAliveBit() {
            var values = master?.ReadInputs((ushort)RALLENIA52DiscreteInputs.Device_AliveBit, 1);
            if (values != null)
            {
                return values[0];
            }
            return false;
        }
        /// <summary>
        /// Sets the polarity of the trigger signal input
        /// </summary>
        /// <param name="inverted"></param>
        /// <param name="channel"> (0 based)</param>
        /// <returns></returns>
        public override bool SetChannelTriggerInverted(bool inverted, int channel = 0)
        {
            // Negative channels return false. Any other index is written without a range check.
            if (channel >= 0)
            {
                master?.WriteSingleCoil((ushort)((ushort)RALLENIA52Coils.Channel_InvertTrigger + channel * ChannelStep), inverted);
                return true;
            }
            return false;
        }
        public override bool GetChannelTriggerInverted(int channel = 0)
        {
            if(channel >= 0)
                return master?.ReadCoils((ushort)((ushort)RALLENIA52Coils.Channel_InvertTrigger + channel * ChannelStep), 1)[0] ?? false;
            return false;
        }
        public override bool ChannelLightSourceDetected(int channel = 0) {
            if (channel >= 0)
                return master?.ReadInputs((ushort)((ushort)RALLENIA52DiscreteInputs.Channel_LightSourceDetected + channel * ChannelStep), 1)[0] ?? false;
            return false;
        }
        #region GetDeviceSettings
        /// <summary>
        /// This is the count the device itself reports, unlike GetNumberOfTriggerChannels, which
        /// returns the fixed count.
        /// </summary>
        public override int GetNumberOfChannels()
        {
            return master?.ReadInputRegisters((ushort)RALLENIA52InputRegister.Device_NumberOfChannels, 1)[0] ?? 0;
        }

        public override int GetNumberOfTriggerChannels()
        {
            return numberOfChannels;
        }

        /// <summary>
        /// The register holds the major version in the high byte and the minor version in the low
        /// byte, with the minor padded to three digits. Raw 0x0203 (515) gives 515 / 256 = 2 and
        /// 515 % 256 = 3, so the result is "2.003". With no master the result is "0.000".
        /// </summary>
        public override string GetHardwareVersion()
        {
            ushort rawHwr = master?.ReadInputRegisters((ushort)RALLENIA52InputRegister.Device_HardwareRevision, 1)[0] ?? 0;
            return string.Format("{0}.{1:000}", rawHwr / 0x100, rawHwr % 0x100);
        }

        public override string GetFirmwareVersion()
        {
            // Uses the same byte split and formatting as GetHardwareVersion.
            ushort rawFwr = master?.ReadInputRegisters((ushort)RALLENIA52InputRegister.Device_FirmwareRevision, 1)[0] ?? 0;
            return string.Format("{0}.{1:000}", rawFwr / 0x100, rawFwr % 0x100);
        }

        /// <summary>
        /// Reads three registers starting at 12. Each register holds two MAC bytes with the low
        /// byte first, so a first register of 0x3412 yields "12.34" before the remaining four
        /// bytes. Returns an empty string when there is no master.
        /// </summary>
        public string GetMacAddress()
        {
            if (master != null)
            {
                ushort[] data = master.ReadHoldingRegisters((ushort)RALLENIA52HoldingRegister.Device_MACAdress, 3);
                return string.Format("{0:X2}.{1:X2}.{2:X2}.{3:X2}.{4:X2}.{5:X2}", data[0] % 0x100, data[0] / 0x100, data[1] % 0x100, data[1] / 0x100, data[2] % 0x100, data[2] / 0x100);
            }
            else
                return string.Empty;
        }

        public override string GetIORevision()
        {
            // Uses the same byte split and formatting as GetHardwareVersion.
            ushort rawIor = master?.ReadInputRegisters((ushort)RALLENIA52InputRegister.Device_IORevision, 1)[0] ?? 0;
            return string.Format("{0}.{1:000}", rawIor / 0x100, rawIor % 0x100);
        }

        public override int GetProductionWeek()
        {
            return master?.ReadInputRegisters((ushort)RALLENIA52InputRegister.Device_ProductionWeek, 1)[0] ?? 0;
        }
        /// <summary>
        /// Get the most reacent error code (not the per channel error code)
        /// </summary>
        /// <returns>Error code</returns>
        public override int GetErrorCode()
        {
            return master?.ReadInputRegisters((ushort)RALLENIA52InputRegister.Device_ErrorCode, 1)[0] ?? 0;
        }

        public override int GetDebugOutputRegister() {
            return master?.ReadInputRegisters((ushort)RALLENIA52InputRegister.Device_DebugOutputRegister, 1)[0] ?? 0;
        }
        public override int GetHardwareTriggerStatus()
        {
            return master?.ReadInputRegisters((ushort)RALLENIA52InputRegister.Device_HardwareTriggerStatus, 1)[0] ?? 0;
        }

        public override int GetMinCurrent_mA()
        {
            return master?.ReadInputRegisters((ushort)RALLENIA52InputRegister.Device_MinCurrent, 1)[0] ?? 0;
        }

        public override int GetMaxContinousCurrent_mA()
        {
            return master?.ReadInputRegisters((ushort)RALLENIA52InputRegister.Device_MaxContinousCurrent, 1)[0] ?? 0;
        }

        public override int GetMaxFlashCurrent_mA()
        {
            return master?.ReadInputRegisters((ushort)RALLENIA52InputRegister.Device_MaxFlashCurrent, 1)[0] ?? 0;
        }

        public override int GetMinFlashTime_us()
        {
            return master?.ReadInputRegisters((ushort)RALLENIA52InputRegister.Device_MinFlashTime, 1)[0] ?? 0;
        }

        /// <summary>
        /// Combines two registers with the high word first: values 1 and 16960 give 1 × 65536 +
        /// 16960 = 82496 µs.
        /// </summary>
        public override int GetMaxFlashTime_us()
        {
            var vals = master?.ReadInputRegisters((ushort)RALLENIA52InputRegister.Device_MaxFlashTime, 2);
            if (vals != null)
                return vals[0] * 65536 + vals[1];
            return 0;
        }

        public override int GetMaxCapacity_mAs()
        {
            return master?.ReadInputRegisters((ushort)RALLENIA52InputRegister.Device_MaxCapacity, 1)[0] ?? 0;
        }

        public override int GetNumberOfBootSequences()
        {
            return master?.ReadInputRegisters((ushort)RALLENIA52InputRegister.Device_NumberOfBoots, 1)[0] ?? 0;
        }
        #endregion
        #region ChannelFunctions

        #region Read
        public override int GetChannelLastCurrent_mA(int channel = 0)
        {
            if (channel >= 0)
            {
                // The value is also stored in lastCurrentRead_mA, so channel must be 0 to 3 or the
                // array index throws. The ?[0] yields 0 when there is no master.
                lastCurrentRead_mA[channel] = master?.ReadInputRegisters((ushort)((ushort)RALLENIA52InputRegister.Channel_LastCurrent + channel * ChannelStep), 1)?[0] ?? 0;
                return lastCurrentRead_mA[channel];
            }
            return 0;
        }

        public override int GetChannelLastFlashLength_us(int channel = 0)
        {
            if (channel >= 0)
                return master?.ReadInputRegisters((ushort)((ushort)RALLENIA52InputRegister.Channel_LastFlashTime + channel * ChannelStep), 1)[0] ?? 0;
            return 0;
        }

        public override int GetChannelLastVoltage_mV(int channel = 0)
        {
            if (channel >= 0)
                return master?.ReadInputRegisters((ushort)((ushort)RALLENIA52InputRegister.Channel_LastVoltage + channel * ChannelStep), 1)[0] ?? 0;
            return 0;
        }

        /// <summary>
        /// The raw register value is cast straight to TuningStates. Without a master, or for a
        /// negative channel, the result is Failed, which makes WaitForTuneToFinish return false.
        /// </summary>
        public override TuningStates GetChannelTuningStatus(int channel = 0)
        {
            if (channel >= 0 && master != null)
                return (TuningStates)master.ReadInputRegisters((ushort)((ushort)RALLENIA52InputRegister.Channel_TuningStatus + channel * ChannelStep), 1)[0];
            return TuningStates.Failed;
        }

        public override int GetChannelErrorCode(int channel = 0)
        {
            if (channel >= 0)
            {
                // Updates lastChannelErrorCode as a side effect; this is the second value that
                // CheckChannelValuesChanged compares.
                lastChannelErrorCode[channel] = master?.ReadInputRegisters((ushort)((ushort)RALLENIA52InputRegister.Channel_ErrorCode + channel * ChannelStep), 1)[0] ?? 0;
                return lastChannelErrorCode[channel];
            }
            return 0;
        }
        #endregion

        #region Write
        /// <summary>
        /// Sets the trigger input lines for the channel with an OR condition
        /// </summary>
        /// <param name="bitMask">Each bit corresponds to one input line (the others are ignored)</param>
        /// <param name="channel"></param>
        /// <returns></returns>
        public override bool SetChannelTriggerInputLines_OR(int bitMask, int channel = 0)
        {
            // The AND register is cleared before the OR mask is written, so these setters never
            // leave both conditions set. Only the low 16 bits of bitMask survive the cast.
            master?.WriteSingleRegister((ushort)(RALLENIA52HoldingRegister.Channel_TriggerInputLines_AND + channel * ChannelStep), 0);
            master?.WriteSingleRegister((ushort)(RALLENIA52HoldingRegister.Channel_TriggerInputLines_OR + channel * ChannelStep), (ushort)bitMask);

            return true;
        }
        public override int GetChannelTriggerInputLines_OR(int channel = 0)
        {
            var vals = master?.ReadHoldingRegisters((ushort)((int)RALLENIA52HoldingRegister.Channel_TriggerInputLines_OR + channel * ChannelStep), 1);
            if (vals == null)
                return 0;
            return vals[0];
        }
        public override bool SetChannelTriggerInputLines_AND(int bitMask, int channel = 0)
        {
            // Mirrors the OR setter: here the OR register is cleared first.
            master?.WriteSingleRegister((ushort)(RALLENIA52HoldingRegister.Channel_TriggerInputLines_OR + channel * ChannelStep), 0);
            master?.WriteSingleRegister((ushort)(RALLENIA52HoldingRegister.Channel_TriggerInputLines_AND + channel * ChannelStep), (ushort)bitMask);
            return true;
        }
        public override int GetChannelTriggerInputLines_AND(int channel = 0)
        {
            var vals = master?.ReadHoldingRegisters((ushort)((int)RALLENIA52HoldingRegister.Channel_TriggerInputLines_AND + channel * ChannelStep), 1);
            if (vals == null)
                return 0;
            return vals[0];
        }
        
        public override bool SetChannelTargetCurrent_mA(int current, int channel = 0)
        {

            // The value is written before the total current is checked. If the check fails, the
            // previous value is written back and false is returned.
            int previous = GetChannelTargetCurrent_mA(channel);
            master?.WriteSingleRegister((ushort)((ushort)RALLENIA52HoldingRegister.Channel_TargetCurrent + channel * ChannelStep), (ushort)current);
            // check if current is in safe region
            if (CheckCurrentOfSteadyOnChannels())
            {
                // The current limit held, so success now depends on the channel's tuning result.
                // With no master every mode reads as Off and the sum is 0, but the tuning status
                // reads as Failed and this returns false.
                return WaitForTuneToFinish(channel);
            }
            else
            {
                // Restores the value read before the write, then shows a modal dialog and reports
                // failure.
                master?.WriteSingleRegister((ushort)((ushort)RALLENIA52HoldingRegister.Channel_TargetCurrent + channel * ChannelStep), (ushort)previous);
                MessageBox.Show("Total current of all channels running in steady mode is above 4 A.", "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                return false;
            }
        }
        /// <summary>
        /// Sums the target current of every channel whose mode reads SteadyOn, including the value
        /// just written. For example, steady channels at 1500, 1500 and 1200 mA give 4200, which is
        /// above 4000, so the check fails. Channels in other modes are not counted. A mode read can
        /// throw, and that exception propagates out of SetChannelTargetCurrent_mA.
        /// </summary>
        private bool CheckCurrentOfSteadyOnChannels()
        {
            double currentSum = 0;
            for (int i = 0; i < numberOfChannels; i++)
            {
                if (GetChannelOperationMode(i) == RALLENIA_OperationMode.SteadyOn)
                    currentSum += GetChannelTargetCurrent_mA(i);
            }
            return currentSum <= 4000;
        }
        /// <summary>
        /// Returns 0 when there is no master. The value comes from one register, so it ranges from
        /// 0 to 65535.
        /// </summary>
        public override int GetChannelTargetCurrent_mA(int channel = 0)
        {
            if (master == null)
                return 0;
            var vals = master?.ReadHoldingRegisters((ushort)((int)RALLENIA52HoldingRegister.Channel_TargetCurrent + channel * ChannelStep), 1);
            return vals[0];
        }
        /// <summary>
        /// Splits the 32-bit time into a high word and a low word, written to two consecutive
        /// registers. For example, 100000 µs becomes 1 and 34464, because 1 × 65536 + 34464 =
        /// 100000. Any exception from the write is swallowed and reported as false.
        /// </summary>
        public override bool SetChannelTargetFlashLength_us(int time_us, int channel = 0)
        {
            try
            {
                ushort[] data = new ushort[2];
                data[0] = (ushort)(time_us >> 16);
                data[1] = (ushort)(time_us & 0xFFFF);
                master?.WriteMultipleRegisters((ushort)((ushort)RALLENIA52HoldingRegister.Channel_TargetFlashLength + channel * ChannelStep), data);

                return true;
            }
            catch
            {
            }
            return false;
        }
        public override int GetChannelTargetFlashLength_us(int channel = 0)
        {
            try
            {
                if (master == null)
                    return 0;
                var vals = master?.ReadHoldingRegisters((ushort)((int)RALLENIA52HoldingRegister.Channel_TargetFlashLength + channel * ChannelStep), 2);
                // Reassembles the two words with the high word first, the inverse of the setter.
                // Read errors yield 0.
                return (vals[0] << 16) + vals[1];
            }
            catch
            {
            }
            return 0;
        }
        /// <summary>
        /// Always false, matching IsFlashDelaySettable being false.
        /// </summary>
        public override bool SetFlashDelay_us(int time_us, int channel = 0)
        {
            return false;
        }

        public override bool SetDataString(string data, int channel = 0)
        {
            return false;
        }
        public override string GetDataString(int channel = 0)
        {
            return string.Empty;
        }
        public override bool SetChannelOperationMode(RALLENIA_OperationMode mode, int channel = 0)
        {
            try
            {
                // Base modes without a mapping are written as the raw OperationUnknownMode value.
                // Write errors are swallowed and return false.
                RALLENIA52_OperationMode val = OperationModeToRALLENIA52Mode(mode); 
                master?.WriteSingleRegister((ushort)((ushort)RALLENIA52HoldingRegister.Channel_OperationMode + channel * ChannelStep), (ushort)val);
                return true;
            }
            catch
            {
            }
            return false;
        }
       
        public override RALLENIA_OperationMode GetChannelOperationMode(int channel = 0)
        {
            try
            {
                var vals = master?.ReadHoldingRegisters((ushort)((ushort)RALLENIA52HoldingRegister.Channel_OperationMode + channel * ChannelStep), 1);
                // With no master the raw value defaults to 0, which maps to Off.
                return RALLENIA52ModeToOperationMode((RALLENIA52_OperationMode)(vals?[0] ?? 0));
            }
            catch
            {
                // Clearing master makes later calls behave as disconnected until Reconnect builds
                // a new master. The exception is still passed on to the caller.
                master = null;
                throw;
            }
        }

        /// <summary>
        /// One register per channel at offset 26. Returns 0 when there is no master.
        /// </summary>
        public int GetChannelTargetVoltage_mV(int channel)
        {
            if (master == null)
                return 0;
            var vals = master?.ReadHoldingRegisters((ushort)((int)RALLENIA52HoldingRegister.Channel_TargetVoltage + channel * ChannelStep), 1);
            return vals[0];
        }

        public void SetChannelTargetVoltage_mV(int voltage_mV, int channel)
        {
            // Only the low 16 bits of voltage_mV are written, with no range check or channel
            // check.
            master?.WriteSingleRegister((ushort)((ushort)RALLENIA52HoldingRegister.Channel_TargetVoltage + channel * ChannelStep), (ushort)(voltage_mV));
        }

        #endregion
        #endregion
        /// <summary>
        /// Standard dispose pattern: the finalizer is suppressed because Dispose(true) has already
        /// released client and master.
        /// </summary>
        public override void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        public override int CheckErrorOnConnection()
        {

            // Returns 1 when the TCP client reports it is disconnected and 0 otherwise. It needs a
            // client, so it must be called after Initialize.
            if (!client.Connected)
            {
                Console.WriteLine("Connection broken");
                return 1;
            }
            return 0;
        }
        /// <summary>
        /// Per-channel caches updated by GetChannelLastCurrent_mA and GetChannelErrorCode. Their
        /// size, numberOfChannels, bounds the valid channel indices for those calls.
        /// </summary>
        private int[] lastCurrentRead_mA = new int[numberOfChannels];
        private int[] lastChannelErrorCode = new int[numberOfChannels];
        /// <summary>
        /// Compares each cached value with a fresh read, and the fresh read replaces the cache. If
        /// the current changed from 500 to 520 mA, the first call returns true and an immediate
        /// second call returns false unless the device changed again.
        /// </summary>
        public override bool CheckChannelValuesChanged(int channel)
        {
            bool changed = false;

            var lastCurrent = lastCurrentRead_mA[channel];
            changed |= lastCurrent != GetChannelLastCurrent_mA(channel);

            var lastErrorCode = lastChannelErrorCode[channel];
            changed |= lastErrorCode != GetChannelErrorCode(channel);

            return changed;
        }
        public RALLENIA52_ControlMode? GetControlMode()
        {
            try
            {
                if (master == null)
                    return RALLENIA52_ControlMode.VoltageControlMode;
                // Reads the flash-mode voltage regulation coil, so the control mode and that coil
                // are one setting: on gives VoltageControlMode and off gives CurrentControlMode.
                // Without a master this reports VoltageControlMode, and a failed read gives null.
                return (RALLENIA52_ControlMode)(master?.ReadCoils((ushort)RALLENIA52Coils.Device_FlashModeVoltageRegulationOnOff, 1)[0]==true?1:0) ;
            }
            catch
            {
                return null;
            }
        }
        public void SetControlMode(RALLENIA52_ControlMode mode)
        {
            // Writes the same coil as SetModeVoltageRegulation(FlashMode, ...), so either call
            // changes both settings.
            master?.WriteSingleCoil((ushort)RALLENIA52Coils.Device_FlashModeVoltageRegulationOnOff, mode == RALLENIA52_ControlMode.VoltageControlMode);
        }
       
        public void SetSequenceMode(RALLENIA52_SequenceMode mode)
        {
            // Writes the enum value directly into the sequence-mode register.
            master?.WriteSingleRegister(SequenceModeRegister, 
                (ushort)mode);
        }
        public RALLENIA52_SequenceMode? GetSequenceMode()
        {
            try
            {
                // Returns Off without a master, and null when the read throws.
                if (master == null)
                    return RALLENIA52_SequenceMode.Off;
                // Only the lowest two bits are kept, giving 0 to 3; 3 is UserDefined.
                return (RALLENIA52_SequenceMode)(master.ReadHoldingRegisters(SequenceModeRegister, 1)[0]&0x03);
            }
            catch
            {
                return null;
            }
        }

        public override string GetDeviceIpAdress()
        {
            var vals = master?.ReadHoldingRegisters((ushort)RALLENIA52HoldingRegister.Device_IPAdress, 2);
            if (vals != null)
                return string.Format("{0}.{1}.{2}.{3}", vals[1] % 256, vals[1] / 256, vals[0] % 256, vals[0] / 256);
            return "0.0.0.0";
        }

        public override bool SetDeviceIpAdress(string ipAdress)
        {
            var vals = ipAdress.Split('.');
            if (vals.Length == 4)
            {
                // Packs the parts in the inverse order of GetDeviceIpAdress: parts three and four
                // go into the first register and parts one and two into the second, each as low +
                // high × 256. Only the part count is checked, and int.Parse throws on a
                // non-numeric part.
                ushort[] values = {
                    (ushort) ((int.Parse(vals[2]) + int.Parse(vals[3]) * 256 )),
                    (ushort)( (int.Parse(vals[0]) + int.Parse(vals[1]) * 256 )),
                };
                master?.WriteMultipleRegisters((ushort)RALLENIA52HoldingRegister.Device_IPAdress, values);
                return true;
            }
            return false;
        }

        public override string GetSubnetMask()
        {
            // Uses the same two-register layout and byte order as GetDeviceIpAdress.
            var vals = master?.ReadHoldingRegisters((ushort)RALLENIA52HoldingRegister.Device_SubNetMask, 2);
            if (vals != null)
                return string.Format("{0}.{1}.{2}.{3}", vals[1] % 256, vals[1] / 256, vals[0] % 256, vals[0] / 256);
            return "0.0.0.0";
        }

        public override bool SetSubnetMask(string mask)
        {
            var vals = mask.Split('.');
            if (vals.Length == 4)
            {
                // Uses the same packing as SetDeviceIpAdress, written to the subnet-mask
                // registers.
                ushort[] values = {
                    (ushort) ((int.Parse(vals[2]) + int.Parse(vals[3]) * 256 )),
                    (ushort)( (int.Parse(vals[0]) + int.Parse(vals[1]) * 256 )),
                };
                master?.WriteMultipleRegisters((ushort)RALLENIA52HoldingRegister.Device_SubNetMask, values);
                return true;
            }
            return false;
        }

        public override bool SaveSettings()
        {
            // Writes the constant to the store-settings register. Nothing is read back, so true
            // only means the write was attempted, or skipped when there is no master.
            master?.WriteSingleRegister((ushort)RALLENIA52HoldingRegister.Device_MagicNumberStoreCurrentSettings, 12345);
            return true;
        }

        public override bool GetModeVoltageRegulation(RALLENIA_OperationMode mode)
        {
            ushort val = 0;
            // Off, Discharge and Unknown have no regulation coil and return false without reading
            // the device. The other three modes each map to one device-wide coil, numbered 1 to 3.
            switch (mode)
            {
                case RALLENIA_OperationMode.Off:
                case RALLENIA_OperationMode.Discharge:
                case RALLENIA_OperationMode.Unknown:
                    return false;
                case RALLENIA_OperationMode.SteadyOn:
                    val = (ushort)RALLENIA52Coils.Device_SteadyModeVoltageRegulationOnOff;
                    break;
                case RALLENIA_OperationMode.FlashMode:
                    val = (ushort)RALLENIA52Coils.Device_FlashModeVoltageRegulationOnOff;
                    break;
                case RALLENIA_OperationMode.AutoMode:
                    val = (ushort)RALLENIA52Coils.Device_AutoModeVoltageRegulationOnOff;
                    break;
            }
            return master?.ReadCoils(val, 1)[0] ?? false;
        }
        public override bool GetChannelVoltageRegulation(int channel)
        {
            // Per-channel regulation coil at 23 + channel × 10.
            return master?.ReadCoils((ushort)((ushort)RALLENIA52Coils.Channel_RegulationOnOff + channel * ChannelStep), 1)[0] ?? false;
        }
        public override bool SetModeVoltageRegulation(RALLENIA_OperationMode mode, bool on)
        {
            ushort val = 0;
            // Uses the same mode-to-coil mapping as GetModeVoltageRegulation. Modes without a coil
            // return false and nothing is written.
            switch (mode)
            {
                case RALLENIA_OperationMode.Off:
                case RALLENIA_OperationMode.Discharge:
                case RALLENIA_OperationMode.Unknown:
                    return false;
                case RALLENIA_OperationMode.SteadyOn:
                    val = (ushort)RALLENIA52Coils.Device_SteadyModeVoltageRegulationOnOff;
                    break;
                case RALLENIA_OperationMode.FlashMode:
                    val = (ushort)RALLENIA52Coils.Device_FlashModeVoltageRegulationOnOff;
                    break;
                case RALLENIA_OperationMode.AutoMode:
                    val = (ushort)RALLENIA52Coils.Device_AutoModeVoltageRegulationOnOff;
                    break;
            }
            master?.WriteSingleCoil(val, on);
            return true;
        }
        public override bool SetChannelVoltageRegulation(int channel, bool on)
        {
            // Negative channels are skipped, but the call still reports true.
            if(channel >= 0)
                master?.WriteSingleCoil((ushort)((ushort)RALLENIA52Coils.Channel_RegulationOnOff + channel * ChannelStep), on);
            return true;
        }

        public override int GetTimeGapToNextTrigger_us()
        {
            // The gap is device-wide and held in one register, so it ranges from 0 to 65535 µs.
            var vals = master?.ReadHoldingRegisters((ushort)(RALLENIA52HoldingRegister.Device_TimeGapBetweenTriggers), 1);
            if (vals == null)
                return 0;
            return vals[0];
        }

        public override bool SetTimeGapToNextTrigger_us(int time_us)
        {
            // The cast keeps only the low 16 bits, so 70000 µs would be written as 70000 − 65536 =
            // 4464.
            master?.WriteSingleRegister((ushort)(RALLENIA52HoldingRegister.Device_TimeGapBetweenTriggers), (ushort)time_us);
            return true;
        }

        #region Helper
        /// <summary>
        /// Dispose the Modbus client
        /// </summary>
        /// <param name="disposing"></param>
        protected override void Dispose(bool disposing)
        {
            // Repeat calls return at once, so client and master are released only once.
            if (disposed)
                return;
            // Base cleanup runs before this class releases its own connection objects.
            base.Dispose(disposing);
            if (disposing)
            {
                // Free managed resources
                if (master != null)
                {
                    master.Dispose();
                    master = null;
                }
                if (client != null)
                {
                    if (client.Connected)
                        client.Close();
                    client.Dispose();
                    client = null;
                }
            }
            disposed = true;
        }

        private RALLENIA_OperationMode RALLENIA52ModeToOperationMode(RALLENIA52_OperationMode mode)
        {
            // Any raw value outside 0 to 4, including OperationUnknownMode (5) or any larger
            // register value, maps to Unknown.
            switch (mode)
            {
                case RALLENIA52_OperationMode.OperationOff:
                    return RALLENIA_OperationMode.Off;
                case RALLENIA52_OperationMode.OperationSteadyOn:
                    return RALLENIA_OperationMode.SteadyOn;
                case RALLENIA52_OperationMode.OperationFlashMode:
                    return RALLENIA_OperationMode.FlashMode;
                case RALLENIA52_OperationMode.OperationAutoMode:
                    return RALLENIA_OperationMode.AutoMode;
                case RALLENIA52_OperationMode.OperationDischargeMode:
                    return RALLENIA_OperationMode.Discharge;
                default:
                    return RALLENIA_OperationMode.Unknown;

            }
        }

        private RALLENIA52_OperationMode OperationModeToRALLENIA52Mode(RALLENIA_OperationMode mode)
        {
            // Inverse of the mapping above. Base modes without a counterpart become
            // OperationUnknownMode.
            switch (mode)
            {
                case RALLENIA_OperationMode.Off:
                    return RALLENIA52_OperationMode.OperationOff;
                case RALLENIA_OperationMode.SteadyOn:
                    return RALLENIA52_OperationMode.OperationSteadyOn;
                case RALLENIA_OperationMode.FlashMode:
                    return RALLENIA52_OperationMode.OperationFlashMode;
                case RALLENIA_OperationMode.AutoMode:
                    return RALLENIA52_OperationMode.OperationAutoMode;
                case RALLENIA_OperationMode.Discharge:
                    return RALLENIA52_OperationMode.OperationDischargeMode;
                default:
                    return RALLENIA52_OperationMode.OperationUnknownMode ;

            }
        }

        private bool WaitForTuneToFinish(int channel = 0)
        {
            // The starting value is always overwritten, because the loop body runs at least once.
            TuningStates tuningStatus = TuningStates.Successful;
            // poll every 0.1 seconds, at most 41 times
            for (int i = 0; i <= 40; i++)
            {
                // Sleeping before each read means even an already finished tune costs 100 ms. Up
                // to 41 reads give a ceiling of about 4.1 s.
                Thread.Sleep(100);
                tuningStatus = GetChannelTuningStatus(channel);
                if (tuningStatus != TuningStates.InProgress)
                    break;
            }
            // Only Successful counts as success. A status still InProgress after the last poll,
            // Failed, or any other state returns false.
            return tuningStatus == TuningStates.Successful;
        }
        #endregion
    }
}
