using System;
using System.Threading;
using System.Threading.Tasks;
using RALLENIA52Device;
using Xunit;
using OperationMode = RALLENIA.RALLENIABase.RALLENIA_OperationMode;

namespace RALLENIA.Tests
{
    /// <summary>
    /// RALLENIA/src/RALLENIA's RALLENIA52 and the shared RALLENIABase, joined as a caller joins them: through
    /// Initialize("127.0.0.1") and the Modbus replacement to the device stand-in.
    /// </summary>
    [Collection("Device")]
    public class RALLENIA52Tests : IDisposable
    {
        private readonly DeviceServer device;
        private readonly RALLENIA52 rallenia = new RALLENIA52();

        public RALLENIA52Tests(DeviceFixture fixture)
        {
            device = fixture.Device;
            // xUnit builds the class anew for each test, so each test starts with its own
            // connected driver, and Dispose closes it.
            Assert.True(rallenia.Initialize("127.0.0.1"));
        }

        public void Dispose()
        {
            rallenia.Dispose();
        }

        [Fact]
        public void NetworkSettingsKeepTheLaterOctetsInTheFirstRegister()
        {
            Assert.True(rallenia.SetDeviceIpAdress("192.168.10.99"));
            Assert.True(rallenia.SetSubnetMask("255.255.240.0"));
            Assert.Equal(new ushort[] { 10 + 99 * 256, 192 + 168 * 256, 240, 255 + 255 * 256 }, device.HoldingRegisters[0..4]);
            Assert.Equal("192.168.10.99", rallenia.GetDeviceIpAdress());
            Assert.Equal("255.255.240.0", rallenia.GetSubnetMask());

            // Addresses without exactly four octets are refused, and the registers stay as they
            // were.
            Assert.False(rallenia.SetDeviceIpAdress("10.0.0"));
            Assert.False(rallenia.SetSubnetMask("255.255.255.0.0"));
            Assert.Equal(new ushort[] { 10 + 99 * 256, 192 + 168 * 256, 240, 255 + 255 * 256 }, device.HoldingRegisters[0..4]);
        }

        [Fact]
        public void ThirtyTwoBitValuesSpanTwoRegistersHighWordFirst()
        {
            Assert.True(rallenia.SetChannelTargetFlashLength_us(70000, 2));
            // 70000 = 1*65536 + 4464, so the high word 1 goes to register 44, channel 2's first
            // flash-length register, and the low word 4464 goes to 45.
            Assert.Equal(new ushort[] { 1, 4464 }, device.HoldingRegisters[44..46]);
            Assert.Equal(70000, rallenia.GetChannelTargetFlashLength_us(2));

            device.InputRegisters[13] = 1;
            device.InputRegisters[14] = 10;
            // Input registers 13 and 14 read as one value, high word first: 1*65536 + 10 = 65546.
            Assert.Equal(65546, rallenia.GetMaxFlashTime_us());
        }

        [Fact]
        public void ChannelsAreTenAddressesApart()
        {
            rallenia.SetChannelTriggerInverted(true, 3);
            // Channel 3 lies 30 addresses past channel 0, so its inverted-trigger coil is 52 and
            // its last current is input register 50.
            Assert.True(device.Coils[52]);
            device.InputRegisters[50] = 1234;
            Assert.Equal(1234, rallenia.GetChannelLastCurrent_mA(3));

            // Register 52 is preset to show that the OR setter clears the AND mask; the AND setter
            // then clears the OR mask.
            device.HoldingRegisters[52] = 5;
            rallenia.SetChannelTriggerInputLines_OR(0b1010, 3);
            Assert.Equal(new ushort[] { 0b1010, 0 }, device.HoldingRegisters[51..53]);
            rallenia.SetChannelTriggerInputLines_AND(0b0110, 3);
            Assert.Equal(new ushort[] { 0, 0b0110 }, device.HoldingRegisters[51..53]);
            Assert.Equal(0b0110, rallenia.GetChannelTriggerInputLines_AND(3));
            Assert.Equal(0, rallenia.GetChannelTriggerInputLines_OR(3));
        }

        [Fact]
        public void OperationModesMapToTheirRegisterValues()
        {
            // Every member, Unknown included, is written to channel 1's register 30 as its own
            // number and reads back as itself.
            foreach (OperationMode mode in Enum.GetValues<OperationMode>())
            {
                Assert.True(rallenia.SetChannelOperationMode(mode, 1));
                Assert.Equal((int)mode, device.HoldingRegisters[30]);
                Assert.Equal(mode, rallenia.GetChannelOperationMode(1));
            }
            device.HoldingRegisters[30] = 9;
            Assert.Equal(OperationMode.Unknown, rallenia.GetChannelOperationMode(1));
        }

        [Fact]
        public void VoltageRegulationHasACoilForSteadyFlashAndAutoModeOnly()
        {
            Array.Clear(device.Coils, 0, 4);
            Assert.True(rallenia.SetModeVoltageRegulation(OperationMode.FlashMode, true));
            // Coils 1, 2 and 3 hold the flag for SteadyOn, FlashMode and AutoMode.
            Assert.Equal(new[] { false, false, true, false }, device.Coils[0..4]);
            Assert.True(rallenia.SetModeVoltageRegulation(OperationMode.SteadyOn, true));
            Assert.True(rallenia.SetModeVoltageRegulation(OperationMode.AutoMode, true));
            Assert.Equal(new[] { false, true, true, true }, device.Coils[0..4]);
            Assert.True(rallenia.GetModeVoltageRegulation(OperationMode.SteadyOn));

            // Modes without a coil are refused and leave coil 0 alone; coil 0 is the one
            // RestoreDefaults sets, and even when set it does not read as Off's flag.
            foreach (var mode in new[] { OperationMode.Off, OperationMode.Discharge, OperationMode.Unknown })
                Assert.False(rallenia.SetModeVoltageRegulation(mode, true));
            Assert.False(device.Coils[0]);
            device.Coils[0] = true;
            Assert.False(rallenia.GetModeVoltageRegulation(OperationMode.Off));
        }

        [Fact]
        public void TuningSucceedsOnlyWhenTheChannelReportsSuccessful()
        {
            Assert.True(rallenia.SetChannelTargetCurrent_mA(1500, 1));
            Assert.Equal(1500, device.HoldingRegisters[33]);
            Assert.True(rallenia.ChannelTuneVoltage(1));
            Assert.True(device.Coils[31]);

            // Input register 33 is channel 1's tuning status; with Failed there, the current
            // setter and the tune call both return false.
            device.InputRegisters[33] = (ushort)RALLENIABase.TuningStates.Failed;
            try
            {
                Assert.False(rallenia.SetChannelTargetCurrent_mA(1500, 1));
                Assert.False(rallenia.ChannelTuneVoltage(1));
            }
            finally
            {
                device.InputRegisters[33] = (ushort)RALLENIABase.TuningStates.Successful;
            }
        }

        [Fact]
        public void VersionsHaveTheMajorInTheHighByteAndThreeMinorDigits()
        {
            device.InputRegisters[1] = 0x0203;
            device.InputRegisters[2] = 0x0A0C;
            device.InputRegisters[3] = 0x01FF;
            // The high byte is the major number and the low byte the minor, padded to three
            // digits: 0x0A0C gives 10.012.
            Assert.Equal("2.003", rallenia.GetHardwareVersion());
            Assert.Equal("10.012", rallenia.GetFirmwareVersion());
            Assert.Equal("1.255", rallenia.GetIORevision());
        }

        [Fact]
        public void SaveSettingsAndRestoreDefaultsAskTheDevice()
        {
            device.HoldingRegisters[4] = 0;
            device.Coils[0] = false;
            Assert.True(rallenia.SaveSettings());
            // SaveSettings writes 12345 to holding register 4, and RestoreDefaults sets coil 0;
            // both are cleared first so the asserts see fresh writes.
            Assert.Equal(12345, device.HoldingRegisters[4]);
            Assert.True(rallenia.RestoreDefaults());
            Assert.True(device.Coils[0]);
        }

        [Fact]
        public void AnAddressWhereNothingListensRaisesErrorMinusOne()
        {
            using var unreachable = new RALLENIA52();
            int errorCode = 0;
            unreachable.ErrorHandler += (sender, code, text) => errorCode = code;
            Assert.False(unreachable.Initialize("127.0.0.2"));
            Assert.Equal(-1, errorCode);

            errorCode = 0;
            Assert.False(unreachable.Reconnect());
            Assert.Equal(-1, errorCode);
        }

        [Fact]
        public async Task ThePollRaisesValuesUpdatedOnChangeUntilDisposed()
        {
            // Earlier tests leave values in these registers, 40 among them; zeroing them gives the
            // poll a known start, and no update is expected while nothing changes.
            for (int register = 20; register < 60; register += 10)
            {
                device.InputRegisters[register] = 0;
                device.InputRegisters[register + 4] = 0;
            }
            var polling = new RALLENIA52 { PollingTimeMilliseconds = 100 };
            int updates = 0;
            polling.ValuesUpdatedHandler += () => Interlocked.Increment(ref updates);
            Assert.True(polling.Initialize("127.0.0.1"));

            Thread.Sleep(1000);
            Assert.Equal(0, updates);
            // Input register 40 is channel 2's last current, and one change gives exactly one
            // ValuesUpdatedHandler call.
            device.InputRegisters[40] = 700;
            SpinWait.SpinUntil(() => updates > 0, 2000);
            Assert.Equal(1, updates);

            // Dispose runs on the thread pool and must finish within 2 s, or WaitAsync throws; the
            // change after it raises nothing.
            await Task.Run(polling.Dispose).WaitAsync(TimeSpan.FromSeconds(2));
            device.InputRegisters[40] = 800;
            Thread.Sleep(500);
            Assert.Equal(1, updates);
        }

        [Fact]
        public async Task ACheckThatThrowsEndsThePollWithABrokenConnectionError()
        {
            var polling = new RALLENIA52 { PollingTimeMilliseconds = 100 };
            int errorCode = 0;
            polling.ErrorHandler += (sender, code, text) => errorCode = code;
            Assert.True(polling.Initialize("127.0.0.1"));

            // A fifth channel has no place in the caches sized at Initialize, so its check throws.
            device.InputRegisters[0] = 5;
            try
            {
                // SpinUntil returns once an error arrives or after 2 s, and the finally puts the
                // count back to 4 even on a timeout.
                SpinWait.SpinUntil(() => errorCode != 0, 2000);
            }
            finally
            {
                device.InputRegisters[0] = 4;
            }
            Assert.Equal(RALLENIABase.ErrorConnectionBroken, errorCode);
            await Task.Run(polling.Dispose).WaitAsync(TimeSpan.FromSeconds(2));
        }
    }
}
