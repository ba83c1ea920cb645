using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using RALLENIA52Device;
using Xunit;

namespace RALLENIA.Tests
{
    [Collection("Device")]
    public class ChangeMacTests
    {
        private readonly DeviceServer device;

        public ChangeMacTests(DeviceFixture fixture)
        {
            device = fixture.Device;
        }

        [Fact]
        public void WritesKeyWeekAndMacTypedAtTheTerminal()
        {
            Array.Clear(device.HoldingRegisters, 0, 20);
            using var tool = new ChangeMacRun();
            // One wrong character erased by Backspace (DEL), then the MAC digits with a rejected key.
            tool.TypeAfter("(Default: 192.168.0.99): ", "127.0.0.1x\x7f\r");
            // The printed MAC ends 34-AB, so of these keys 4, a and b are taken and g is the
            // rejected one.
            tool.TypeAfter("vervollständigen: ", "4gab");
            tool.TypeAfter("zum beenden.", "q");
            string output = tool.Finish();

            DateTime today = DateTime.Today;
            int week = CultureInfo.CurrentCulture.Calendar.GetWeekOfYear(today, CalendarWeekRule.FirstFourDayWeek, DayOfWeek.Monday);
            Assert.Equal(0x6E09, device.HoldingRegisters[11]);
            // Register 10 holds the two-digit year in its high byte and the week in its low byte.
            Assert.Equal((today.Year % 100) * 0x100 + week, device.HoldingRegisters[10]);
            // Each register holds two MAC bytes, the earlier one in the low byte: 0xB370 gives
            // 70-B3, 0xE0D5 gives D5-E0 and 0xAB34 gives 34-AB.
            Assert.Equal(new ushort[] { 0xB370, 0xE0D5, 0xAB34 }, device.HoldingRegisters[12..15]);
            // 12345 in register 4 is the value the driver's SaveSettings writes in
            // RALLENIA52Tests.
            Assert.Equal(12345, device.HoldingRegisters[4]);
            Assert.Contains($"Die programmierte Produktionswoche ist : {today.Year % 100}/{week}.", output);
            Assert.Contains("Die programmierte MAC- Adresse ist : 70-B3-D5-E0-34-AB", output);
        }

        [Fact]
        public void ReportsAnAddressWhereNothingListens()
        {
            using var tool = new ChangeMacRun();
            tool.TypeAfter("(Default: 192.168.0.99): ", "127.0.0.2\r");
            Assert.Contains(" fehlgeschlagen. Verbindung zu 127.0.0.2 konnte nicht hergestellt werden.", tool.Finish());
        }

        /// <summary>
        /// RALLENIA_52_ChangeMAC as built, under a pseudo-terminal from script(1), since it reads
        /// single keys from the console.
        /// </summary>
        private sealed class ChangeMacRun : IDisposable
        {
            private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(30);
            private readonly StringBuilder output = new StringBuilder();
            private readonly Process process;
            private readonly Thread reader;

            public ChangeMacRun()
            {
                string tool = Path.Combine(AppContext.BaseDirectory, "RALLENIA_52_ChangeMAC.dll");
                // script -c runs the tool on a pseudo-terminal; -q drops script's own messages, -f
                // flushes output as it comes, -e passes on the tool's exit code, and the
                // typescript goes to /dev/null.
                var start = new ProcessStartInfo("script", $"-qfec \"dotnet '{tool}'\" /dev/null")
                {
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true,
                    StandardOutputEncoding = Encoding.UTF8,
                };
                process = Process.Start(start);
                // Prompts end without a newline, so the output is read as it comes.
                reader = new Thread(() =>
                {
                    var buffer = new char[256];
                    // Read returns 0 only at the end of the stream, once script exits; Finish
                    // joins this thread so that the whole output has been gathered.
                    for (int read; (read = process.StandardOutput.Read(buffer, 0, buffer.Length)) > 0;)
                        lock (output) output.Append(buffer, 0, read);
                }) { IsBackground = true };
                reader.Start();
            }

            /// <summary>
            /// Waits for the prompt, and a little longer for the tool to wait for a key, then types.
            /// </summary>
            public void TypeAfter(string prompt, string keys)
            {
                var waited = Stopwatch.StartNew();
                while (!Output.Contains(prompt))
                {
                    Assert.True(waited.Elapsed < Timeout, "No prompt \"" + prompt + "\" in:\n" + Output);
                    Thread.Sleep(50);
                }
                Thread.Sleep(300);
                process.StandardInput.Write(keys);
                process.StandardInput.Flush();
            }

            public string Finish()
            {
                Assert.True(process.WaitForExit(Timeout) && reader.Join(Timeout), "The tool did not end:\n" + Output);
                return Output;
            }

            private string Output
            {
                get { lock (output) return output.ToString(); }
            }

            public void Dispose()
            {
                // Kill(true) takes the whole process tree, so the tool under script ends with it.
                if (!process.HasExited)
                    process.Kill(true);
                process.Dispose();
            }
        }
    }
}
