/*
 * Drives a Modbus TCP device on port 502 through one ModbusIpMaster wrapped around one TcpClient.
 * Initialize must run first: it opens the socket, creates the master, reads the channel count and
 * sizes the per-channel caches. Those caches are shared by GetChannelLastCurrent_mA,
 * GetChannelErrorCode and CheckChannelValuesChanged. Device-wide values sit at fixed coil,
 * discrete input, holding and input register addresses, and each per-channel value sits at its
 * channel-0 address plus channel times ChannelStep. Most calls quietly return 0, false or a zero
 * address while no master exists. Setting a target current or starting a voltage tune polls the
 * tuning status register until it leaves InProgress.
 */
using System;
using Modbus.Device;
using System.Net.Sockets;

namespace RALLENIA
{
    public class RALLENIA52 : RALLENIABase, IDisposable
    {
        #region Class variables
        /// <summary>
        /// Stays -1 until Initialize replaces it with the count read from the device's input
        /// register 0.
        /// </summary>
        int numberOfChannels = -1;
        /// <summary>
        /// Distance between consecutive channels' register blocks; for example, channel 2's trigger
        /// coil is 2 * 10 + 20 = 40.
        /// </summary>
        const int ChannelStep = 10;
        /// <summary>
        /// Standard Modbus TCP port.
        /// </summary>
        const int IpPort = 502;
        #endregion //Class variables

        #region Member variables
        /// <summary>
        /// Null until Initialize succeeds; every call written as master?.X does nothing and yields
        /// its fallback value while it is null.
        /// </summary>
        ModbusIpMaster master;
        TcpClient client = null;

        private bool disposed;
        private bool hasMultipleTriggers = false;
        private string ipAddress = "192.168.0.99";

        /// <summary>
        /// Both caches are created in Initialize with one slot per channel and indexed directly by
        /// channel, so callers must pass a channel below that count and must not call before
        /// Initialize.
        /// </summary>
        int[] lastCurrentRead_mA = null;
        int[] lastChannelErrorCode = null;
        #endregion //Member variables

        #region Register maps
        /// <summary>
        /// Values below 20 are device-wide coils; values from 20 are channel-0 addresses that get
        /// channel * ChannelStep added.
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

        private enum RALLENIA52DiscreteInputs
        {
            Device_AliveBit = 0,
            Channel_LightSourceDetected = 20,
        }

        /// <summary>
        /// The IP address and subnet mask each take two consecutive registers (0–1 and 2–3), and a
        /// channel's target flash length takes its address and the next one.
        /// </summary>
        private enum RALLENIA52HoldingRegister
        {
            Device_IPAdress = 0,
            Device_SubNetMask = 2,
            Device_MagicNumberStoreCurrentSettings = 4,
            Device_TimeGapBetweenTriggers = 5,
            Channel_OperationMode = 20,
            Channel_TriggerInputLines_OR = 21,
            Channel_TriggerInputLines_AND = 22,
            Channel_TargetCurrent = 23,
            Channel_TargetFlashLength = 24,
        }

        /// <summary>
        /// The maximum flash time is read as two registers starting at 13, so it also covers
        /// address 14.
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
            Device_HardwareTriggerStatus = 8,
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
            Channel_ErrorCode = 24,
        }

        /// <summary>
        /// Raw values of the device's operation-mode register; the two helper methods at the end
        /// translate them to and from RALLENIA_OperationMode.
        /// </summary>
        private enum RALLENIA52_OperationMode
        {
            OperationOff = 0,
            OperationSteadyOn = 1,
            OperationFlashMode = 2,
            OperationAutoMode = 3,
            OperationDischargeMode = 4,
            OperationUnknownMode = 5,
        }
        #endregion //Register maps

        public override bool HasMultipleTriggers { get; } = true;

        #region Public properties
        public override bool HasSerialInterface
        {
            get { return false; }
        }
        public override bool IsCurrentSettable
        {
            get { return true; }
        }
        public override bool IsFlashLengthSettable
        {
            get { return true; }
        }
        public override bool IsFlashDelaySettable
        {
            get { return false; }
        }
        public override bool IsTunable
        {
            get { return true; }
        }
        public override bool HasSoftwareTrigger
        {
            get { return true; }
        }
        public override bool IsConnected
        {
            // Reports false when no client has been created yet.
            get { return client?.Connected ?? false; }
        }
        #endregion //Public properties

        #region Public methods

        /// <summary>
        /// Closes and re-initializes the ip connection
        /// </summary>
        public override bool Reconnect()
        {
            // The old socket and master are released first so Initialize can build fresh ones
            // against the address stored by the previous Initialize.
            client?.Close();
            master?.Dispose();

            return Initialize(ipAddress);
        }

        /// <summary>
        /// The order inside the try matters: the master must exist before the channel count can be
        /// read, and the count must be known before the caches are sized. Any exception in these
        /// steps, such as a refused connection or a failed read, is reported through
        /// OnConnectionError(-1, ...) and turns into false; fields assigned before the failure keep
        /// their new values.
        /// </summary>
        public override bool Initialize(string address, bool highSpeed = false)
        {
            try
            {
                ipAddress = address;
                client = new TcpClient(ipAddress, IpPort);
                master = ModbusIpMaster.CreateIp(client);
                numberOfChannels = GetNumberOfChannels();
                hasMultipleTriggers = numberOfChannels > 1;
                lastCurrentRead_mA = new int[numberOfChannels];
                lastChannelErrorCode = new int[numberOfChannels];
                Initialize();
            }
            catch (Exception)
            {
                OnConnectionError(-1, "Connection not established");
                return false;
            }
            return true;
        }        

        public ushort GetHoldingRegister(ushort register)
        {
            // Reads exactly one register; without a master the result is 0.
            ushort[] result = master?.ReadHoldingRegisters(register, 1);
            return result == null ? (ushort)0 : result[0];
        }

        public bool SetHoldingRegister(ushort register, ushort value)
        {
            // Returns true whenever no exception escapes, including when no master exists and
            // nothing was written.
            master?.WriteSingleRegister(register, value);
            return true;
        }

        public override bool RestoreDefaults()
        {
            master?.WriteSingleCoil((ushort)RALLENIA52Coils.Device_RestoreDefaults, true);
            return true;
        }

        public override bool SetSoftwareTrigger(bool val, int triggerLine = 0)
        {
            if (triggerLine >= 0)
            {
                // Channel coil address: for triggerLine 1 the coil is 1 * 10 + 20 = 30. A negative
                // line writes nothing but still returns true.
                master?.WriteSingleCoil((ushort)((triggerLine * ChannelStep) + (int)RALLENIA52Coils.Channel_SetTrigger), val);
            }
            return true;
        }

        public override bool GetChannelTrigger(int triggerLine = 0)
        {
            if (triggerLine >= 0)
            {
                return master?.ReadCoils((ushort)((triggerLine * ChannelStep) + (int)RALLENIA52Coils.Channel_SetTrigger), 1)[0] ?? false;
            }
            return true;
        }

        public override bool ChannelTuneVoltage(int channel = 0)
        {
            if (channel >= 0)
            {
                // Setting the tune coil starts tuning on the device; the result comes from polling
                // the tuning status, so the call blocks for up to about a second.
                master?.WriteSingleCoil((ushort)((channel * ChannelStep) + (int)RALLENIA52Coils.Channel_TuneVoltage), true);
                return WaitForTuneToFinish(channel);
            }
            return false;
        }

        public override bool SetChannelTriggerInverted(bool inverted, int channel = 0)
        {
            if (channel >= 0)
            {
                master?.WriteSingleCoil((ushort)((channel * ChannelStep) + (int)RALLENIA52Coils.Channel_InvertTrigger), inverted);
                return true;
            }
            return false;
        }

        public override bool GetChannelTriggerInverted(int channel = 0)
        {
            if (channel >= 0)
            {
                return master?.ReadCoils((ushort)((channel * ChannelStep) + (int)RALLENIA52Coils.Channel_InvertTrigger), 1)[0] ?? false;
            }
            return false;
        }

        public override bool GetAliveBit()
        {
            return master?.ReadInputs((ushort)RALLENIA52DiscreteInputs.Device_AliveBit, 1)[0] ?? false;
        }

        public override bool ChannelLightSourceDetected(int channel = 0)
        {
            if (channel >= 0)
            {
                return master?.ReadInputs((ushort)((channel * ChannelStep) + (int)RALLENIA52DiscreteInputs.Channel_LightSourceDetected), 1)[0] ?? false;
            }
            return false;
        }

        public override int GetNumberOfChannels()
        {
            return master?.ReadInputRegisters((ushort)RALLENIA52InputRegister.Device_NumberOfChannels, 1)[0] ?? 0;
        }

        public override int GetNumberOfTriggerChannels()
        {
            return 4;
        }

        public override string GetHardwareVersion()
        {
            var version = master?.ReadInputRegisters((ushort)RALLENIA52InputRegister.Device_HardwareRevision, 1)[0] ?? 0;
            // The high byte is the major number and the low byte is the minor number, padded to
            // three digits: a raw value of 515 (0x0203) becomes "2.003". The firmware and IO
            // revisions below use the same format.
            return $"{version / 256}.{(version % 256).ToString("000")}";
        }

        public override string GetFirmwareVersion()
        {
            var version = master?.ReadInputRegisters((ushort)RALLENIA52InputRegister.Device_FirmwareRevision, 1)[0] ?? 0;
            return $"{version / 256}.{(version % 256).ToString("000")}";
        }

        public override string GetIORevision()
        {
            var version = master?.ReadInputRegisters((ushort)RALLENIA52InputRegister.Device_IORevision, 1)[0] ?? 0;
            return $"{version / 256}.{(version % 256).ToString("000")}";
        }

        public override int GetProductionWeek()
        {
            return master?.ReadInputRegisters((ushort)RALLENIA52InputRegister.Device_ProductionWeek, 1)[0] ?? 0;
        }

        public override int GetErrorCode()
        {
            return master?.ReadInputRegisters((ushort)RALLENIA52InputRegister.Device_ErrorCode, 1)[0] ?? 0;
        }

        public override int GetDebugOutputRegister()
        {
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

        public override int GetMaxFlashTime_us()
        {
            ushort[] result = master?.ReadInputRegisters((ushort)RALLENIA52InputRegister.Device_MaxFlashTime, 2);
            // The first register is the high word: registers [1, 10] give 1 * 65536 + 10 = 65546.
            return result == null ? 0 : result[0] * 65536 + result[1];
        }

        public override int GetMaxCapacity_mAs()
        {
            return master?.ReadInputRegisters((ushort)RALLENIA52InputRegister.Device_MaxCapacity, 1)[0] ?? 0;
        }

        public override int GetNumberOfBootSequences()
        {
            return master?.ReadInputRegisters((ushort)RALLENIA52InputRegister.Device_NumberOfBoots, 1)[0] ?? 0;
        }

        public override int GetChannelLastCurrent_mA(int channel = 0)
        {
            if (channel >= 0)
            {
                // The fresh value is also cached so CheckChannelValuesChanged can compare against
                // it later.
                lastCurrentRead_mA[channel] = master?.ReadInputRegisters((ushort)((channel * ChannelStep) + (int)RALLENIA52InputRegister.Channel_LastCurrent), 1)[0] ?? 0;
                return lastCurrentRead_mA[channel];
            }
            return 0;
        }

        public override int GetChannelLastFlashLength_us(int channel = 0)
        {
            if (channel >= 0)
            {
                return master?.ReadInputRegisters((ushort)((channel * ChannelStep) + (int)RALLENIA52InputRegister.Channel_LastFlashTime), 1)[0] ?? 0;
            }
            return 0;
        }

        public override int GetChannelLastVoltage_mV(int channel = 0)
        {
            if (channel >= 0)
            {
                return master?.ReadInputRegisters((ushort)((channel * ChannelStep) + (int)RALLENIA52InputRegister.Channel_LastVoltage), 1)[0] ?? 0;
            }
            return 0;            
        }

        public override TuningStates GetChannelTuningStatus(int channel = 0)
        {
            if (channel >= 0 && master != null)
            {
                // The raw register value is cast straight to TuningStates; without a master the
                // method reports Failed, which makes WaitForTuneToFinish return false.
                return (TuningStates)master.ReadInputRegisters((ushort)((channel * ChannelStep) + (int)RALLENIA52InputRegister.Channel_TuningStatus), 1)[0];
            }
            return TuningStates.Failed;            
        }

        public override int GetChannelErrorCode(int channel = 0)
        {
            if (channel >= 0)
            {
                // Cached like the current reading so that CheckChannelValuesChanged can detect
                // changes.
                lastChannelErrorCode[channel] = master?.ReadInputRegisters((ushort)((channel * ChannelStep) + (int)RALLENIA52InputRegister.Channel_ErrorCode), 1)[0] ?? 0;
                return lastChannelErrorCode[channel];
            }
            return 0;   
        }

        public override string GetDeviceIpAdress()
        {
            ushort[] ipregs = master?.ReadHoldingRegisters((ushort)RALLENIA52HoldingRegister.Device_IPAdress, 2);
            if (ipregs != null)
            {
                // The second register holds the first two octets, low byte first: for a.b.c.d,
                // register 1 = a + b * 256 and register 0 = c + d * 256. Without a master the text
                // is all zeros.
                return $"{ipregs[1] % 256}.{ipregs[1] / 256}.{ipregs[0] % 256}.{ipregs[0] / 256}";
            }
            return "0.0.0.0";
        }

        public override bool SetDeviceIpAdress(string ipAdress) 
        {   
            var ipAdressBytes = ipAdress.Split('.');
            if (ipAdressBytes.Length==4)
            {
                // Mirrors the read layout: octets 3 and 4 go to the first register, octets 1 and 2
                // to the second, each as low + high * 256. A part that is not a number makes
                // int.Parse throw, and a string without exactly three dots returns false without
                // writing.
                ushort[] ipRegs = new ushort[] { (ushort)((int.Parse(ipAdressBytes[2])) + (int.Parse(ipAdressBytes[3]) * 256)), (ushort)((int.Parse(ipAdressBytes[0])) + (int.Parse(ipAdressBytes[1]) * 256)) };
       
                master?.WriteMultipleRegisters((ushort) RALLENIA52HoldingRegister.Device_IPAdress, ipRegs);
                return true;
            }        
            return false;
        }

        public override string GetSubnetMask()
        {
            ushort[] maskregs = master?.ReadHoldingRegisters((ushort)RALLENIA52HoldingRegister.Device_SubNetMask, 2);
            if (maskregs != null)
            {
                // Same two-register, low-byte-first layout as the IP address.
                return $"{maskregs[1] % 256}.{maskregs[1] / 256}.{maskregs[0] % 256}.{maskregs[0] / 256}";
            }
            return "0.0.0.0";
        }


        public override bool SetSubnetMask(string mask)
        {
            var maskBytes = mask.Split('.');
            if (maskBytes.Length == 4)
            {
                // Same packing as SetDeviceIpAdress, written to the subnet mask registers 2 and 3.
                ushort[] maskRegs = new ushort[] { (ushort)((int.Parse(maskBytes[2])) + (int.Parse(maskBytes[3]) * 256)), (ushort)((int.Parse(maskBytes[0])) + (int.Parse(maskBytes[1]) * 256)) };
                master?.WriteMultipleRegisters((ushort)RALLENIA52HoldingRegister.Device_SubNetMask, maskRegs);
                return true;
            }
            return false;
        }

        public override bool SaveSettings()
        {
            // Writes the fixed value to the store register; Program calls this after its own
            // register writes.
            master?.WriteSingleRegister((ushort)RALLENIA52HoldingRegister.Device_MagicNumberStoreCurrentSettings, 12345);
            return true;
        }

        public override bool GetModeVoltageRegulation(RALLENIA_OperationMode mode)
        {
            // Off, Discharge and Unknown have no regulation coil and report false; the other three
            // modes map to device coils 1 to 3.
            ushort coil = 0;
            switch (mode)
            {
                case RALLENIA_OperationMode.Off:
                case RALLENIA_OperationMode.Discharge:
                case RALLENIA_OperationMode.Unknown:
                    return false;

                case RALLENIA_OperationMode.SteadyOn:
                    coil = (ushort)RALLENIA52Coils.Device_SteadyModeVoltageRegulationOnOff;
                    break;
                case RALLENIA_OperationMode.FlashMode:
                    coil = (ushort)RALLENIA52Coils.Device_FlashModeVoltageRegulationOnOff;
                    break;
                case RALLENIA_OperationMode.AutoMode:
                    coil = (ushort)RALLENIA52Coils.Device_AutoModeVoltageRegulationOnOff;
                    break;
            }
            return master?.ReadCoils(coil, 1)[0] ?? false;
        }

        public override bool GetChannelVoltageRegulation(int channel)
        {
            // Channel coil address is channel * 10 + 23; there is no check for a negative channel
            // here.
            return master?.ReadCoils((ushort)((channel * ChannelStep) + (int)RALLENIA52Coils.Channel_RegulationOnOff), 1)[0] ?? false;
        }

        public override bool SetModeVoltageRegulation(RALLENIA_OperationMode mode, bool on)
        {
            ushort coil = 0;
            switch (mode)
            {
                case RALLENIA_OperationMode.Off:
                case RALLENIA_OperationMode.Discharge:
                case RALLENIA_OperationMode.Unknown:
                    return false;

                case RALLENIA_OperationMode.SteadyOn:
                    coil = (ushort)RALLENIA52Coils.Device_SteadyModeVoltageRegulationOnOff;
                    break;
                case RALLENIA_OperationMode.FlashMode:
                    coil = (ushort)RALLENIA52Coils.Device_FlashModeVoltageRegulationOnOff;
                    break;
                case RALLENIA_OperationMode.AutoMode:
                    coil = (ushort)RALLENIA52Coils.Device_AutoModeVoltageRegulationOnOff;
                    break;
            }

            // Uses the same mode-to-coil mapping as GetModeVoltageRegulation; true only means the
            // write was issued or skipped for a null master.
            master?.WriteSingleCoil(coil, on);
            return true;
        }

        public override bool SetChannelVoltageRegulation(int channel, bool on)
        {
            if (channel >= 0)
            {
                // A negative channel writes nothing but still returns true.
                master?.WriteSingleCoil((ushort)((channel * ChannelStep) + (int)RALLENIA52Coils.Channel_RegulationOnOff), on);
            }
            return true; 
        }
        
        public override int GetTimeGapToNextTrigger_us()
        {
            return master?.ReadHoldingRegisters((ushort)RALLENIA52HoldingRegister.Device_TimeGapBetweenTriggers, 1)[0] ?? 0;
        }

        public override bool SetTimeGapToNextTrigger_us(int time_us)
        {   
             // Only the low 16 bits are kept by the ushort cast: 70000 becomes 4464.
             master?.WriteSingleRegister((ushort)RALLENIA52HoldingRegister.Device_TimeGapBetweenTriggers, (ushort)time_us);
             return true;
        }

        public override bool SetChannelTriggerInputLines_OR(int bitMask, int channel = 0)
        {
             // The OR and AND trigger masks exclude each other: the AND register is cleared before
             // the OR mask is written, and SetChannelTriggerInputLines_AND does the reverse.
             master?.WriteSingleRegister((ushort)((channel * ChannelStep) + (int)RALLENIA52HoldingRegister.Channel_TriggerInputLines_AND), 0);
             master?.WriteSingleRegister((ushort)((channel * ChannelStep) + (int)RALLENIA52HoldingRegister.Channel_TriggerInputLines_OR), (ushort)bitMask);
             return true;
        }

        public override int GetChannelTriggerInputLines_OR(int channel = 0)
        {
            return master?.ReadHoldingRegisters((ushort)((channel * ChannelStep) + (int)RALLENIA52HoldingRegister.Channel_TriggerInputLines_OR), 1)[0] ?? 0;
        }

        public override bool SetChannelTriggerInputLines_AND(int bitMask, int channel = 0)
        {   
            // Clears the OR mask first, so at most one of the two masks is nonzero after the call.
            master?.WriteSingleRegister((ushort)((channel * ChannelStep) + (int)RALLENIA52HoldingRegister.Channel_TriggerInputLines_OR), 0);
            master?.WriteSingleRegister((ushort)((channel * ChannelStep) + (int)RALLENIA52HoldingRegister.Channel_TriggerInputLines_AND), (ushort)bitMask);
            return true;
        }

        public override int GetChannelTriggerInputLines_AND(int channel = 0)
        {
            return master?.ReadHoldingRegisters((ushort)((channel * ChannelStep) + (int)RALLENIA52HoldingRegister.Channel_TriggerInputLines_AND), 1)[0] ?? 0;
        }

        public override bool SetChannelTargetCurrent_mA(int current, int channel = 0)
        {
            // The current is truncated to 16 bits. Writing it is followed by a wait for tuning,
            // and the method reports success only when the status ends as Successful.
            master?.WriteSingleRegister((ushort)((channel * ChannelStep) + (int)RALLENIA52HoldingRegister.Channel_TargetCurrent), (ushort)current);
            return WaitForTuneToFinish(channel);
        }

        public override int GetChannelTargetCurrent_mA(int channel = 0)
        {
            return master?.ReadHoldingRegisters((ushort)((channel * ChannelStep) + (int)RALLENIA52HoldingRegister.Channel_TargetCurrent), 1)[0] ?? 0;
        }

        public override bool SetChannelTargetFlashLength_us(int time_us, int channel = 0)
        {
            // Split into high word first: 100000 becomes [1, 34464], because 1 * 65536 + 34464 =
            // 100000.
            ushort [] tlenSplit = {(ushort)(time_us >> 16), (ushort)(time_us & 0xffff)};
            master?.WriteMultipleRegisters((ushort)((channel * ChannelStep) + (int)RALLENIA52HoldingRegister.Channel_TargetFlashLength), tlenSplit);   
            return true;         
        }

        public override int GetChannelTargetFlashLength_us(int channel = 0)
        {
            var t = master?.ReadHoldingRegisters((ushort)((channel * ChannelStep) + (int)RALLENIA52HoldingRegister.Channel_TargetFlashLength), 2);
            // Rebuilds the value from the same high-word-first order that
            // SetChannelTargetFlashLength_us writes.
            return t == null ? 0 : (t[0] << 16) + t[1];
        }

        /// <summary>
        /// Flash delay and data strings are not offered by this device: the setters return false
        /// and the getter returns an empty string.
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
            var ralleniaMode = OperationModeToRALLENIA52Mode(mode);
            // The enum value is written as its raw number, for example FlashMode as 2.
            master?.WriteSingleRegister((ushort)((channel * ChannelStep) + (int)RALLENIA52HoldingRegister.Channel_OperationMode), (ushort)ralleniaMode);
            return true;
        }

        public override RALLENIA_OperationMode GetChannelOperationMode(int channel = 0)
        {
            var ralleniaMode = master?.ReadHoldingRegisters((ushort)((channel * ChannelStep) + (int)RALLENIA52HoldingRegister.Channel_OperationMode), 1);
            // Without a master the raw value falls back to 0, which maps to Off.
            return RALLENIA52ModeToOperationMode((RALLENIA52_OperationMode)(ralleniaMode?[0] ?? 0));
        }        
        #endregion //Public methods

        #region Private helpers
        public override void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        public override int CheckErrorOnConnection()
        {
            // Returns 1 and logs to the console when the socket reports it is disconnected, 0
            // otherwise.
            if (!client.Connected)
            {
                System.Console.WriteLine("Connection broken");
                return 1;
            }
            return 0;
        }

        /// <summary>
        /// Each fresh read also overwrites the cache, so a second call right after the first
        /// returns false unless the device changed in between. The result is true if either the
        /// last current or the channel error code differs from its cached value.
        /// </summary>
        public override bool CheckChannelValuesChanged(int channel)
        {

            int result = 0;

            // Check last read current
            int lastChCurrent = lastCurrentRead_mA[channel];
            result |= (lastChCurrent == GetChannelLastCurrent_mA(channel)) ? 0 : 1;

            // Check last read error code
            int lastErrCode = lastChannelErrorCode[channel];
            result |= (lastErrCode == GetChannelErrorCode(channel)) ? 0 : 1;

            return result != 0;
        }

        /// <summary>
        /// Cleanup
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // The flag makes repeated Dispose calls do nothing. The base class is disposed first,
            // then the master and then the socket; the socket is only closed if it is still
            // connected before it is disposed.
            if (disposed)
                return;

            base.Dispose(disposing);
            if (disposing)
            {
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

        /// <summary>
        /// Raw values outside 0 to 4 fall to the default branch and become Unknown.
        /// </summary>
        private RALLENIA_OperationMode RALLENIA52ModeToOperationMode(RALLENIA52_OperationMode mode)
        {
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
                case RALLENIA52_OperationMode.OperationUnknownMode:
                default:
                    return RALLENIA_OperationMode.Unknown;
            }
        }

        /// <summary>
        /// Unknown and any value not listed map to raw 5.
        /// </summary>
        private RALLENIA52_OperationMode OperationModeToRALLENIA52Mode(RALLENIA_OperationMode mode)
        {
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
                case RALLENIA_OperationMode.Unknown:
                default:
                    return RALLENIA52_OperationMode.OperationUnknownMode;
            }
        }

        /// <summary>
        /// Sleeps 100 ms before each status read. Post-increment gives count values 0 to 10, so
        /// there are at most 11 polls (about 1.1 s plus read time). The loop stops at the first
        /// status other than InProgress, and only Successful returns true; a status still
        /// InProgress after the last poll returns false.
        /// </summary>
        private bool WaitForTuneToFinish(int channel = 0)
        {
            TuningStates state;
            int count = 0;
            do
            {
                System.Threading.Thread.Sleep(100);
                state = GetChannelTuningStatus(channel);
                if (state != TuningStates.InProgress) break;
            } while (count++ < 10);
            return state == TuningStates.Successful;
        }
        #endregion
    }
}
