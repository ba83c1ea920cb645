// Plain stand-in for the RALLENIA-52 controller, not a model of it: a Modbus TCP server that keeps
// coils, discrete inputs, holding and input registers in memory and answers function codes 1, 2,
// 3, 4, 5, 6 and 16 on several connections at once. Of the device it imitates only its channel
// count and a successful tuning status on each channel.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace RALLENIA52Device
{
    /// <summary>
    /// Serves the four public tables, which tests read and set directly, to each accepted
    /// connection: ServeAsync reads one MBAP-framed request at a time, Answer acts on the tables,
    /// and the reply keeps the request's header with a new length.
    /// </summary>
    public class DeviceServer : IDisposable
    {
        public const int Port = 502;
        private readonly TcpListener listener;

        public bool[] Coils { get; } = new bool[65536];
        public bool[] DiscreteInputs { get; } = new bool[65536];
        public ushort[] HoldingRegisters { get; } = new ushort[65536];
        public ushort[] InputRegisters { get; } = new ushort[65536];

        public DeviceServer(IPAddress address)
        {
            listener = new TcpListener(address, Port);
            // Number of channels, and tuning status Successful (2) on each channel.
            InputRegisters[0] = 4;
            for (int channel = 0; channel < 4; channel++)
                InputRegisters[23 + channel * 10] = 2;
        }

        public void Start()
        {
            listener.Start();
            _ = AcceptAsync();
        }

        public void Stop()
        {
            listener.Stop();
        }

        public void Dispose()
        {
            Stop();
        }

        private async Task AcceptAsync()
        {
            try
            {
                while (true)
                    _ = ServeAsync(await listener.AcceptTcpClientAsync());
            }
            catch (Exception ex) when (ex is SocketException || ex is ObjectDisposedException)
            {
                // The listener was stopped.
            }
        }

        private async Task ServeAsync(TcpClient client)
        {
            using (client)
            {
                NetworkStream stream = client.GetStream();
                byte[] header = new byte[7];
                try
                {
                    while (true)
                    {
                        await stream.ReadExactlyAsync(header);
                        byte[] request = new byte[((header[4] << 8) | header[5]) - 1];
                        await stream.ReadExactlyAsync(request);
                        byte[] answer = Answer(request);
                        // The answer repeats the transaction id, protocol id and unit id.
                        header[4] = (byte)((answer.Length + 1) >> 8);
                        header[5] = (byte)(answer.Length + 1);
                        byte[] frame = new byte[7 + answer.Length];
                        header.CopyTo(frame, 0);
                        answer.CopyTo(frame, 7);
                        await stream.WriteAsync(frame);
                    }
                }
                catch (Exception ex) when (ex is IOException || ex is SocketException || ex is ObjectDisposedException)
                {
                    // The master closed the connection.
                }
            }
        }

        private byte[] Answer(byte[] request)
        {
            byte function = request[0];
            int address = (request[1] << 8) | request[2];
            int value = (request[3] << 8) | request[4];
            switch (function)
            {
                // Read quantities go unchecked here, so zero or more than 2000 bits or 125
                // registers gets an answer, where a Modbus server by the standard answers
                // exception code 3.
                case 1:
                case 2:
                    return ReadBits(function, function == 1 ? Coils : DiscreteInputs, address, value);
                case 3:
                case 4:
                    return ReadRegisters(function, function == 3 ? HoldingRegisters : InputRegisters, address, value);
                case 5:
                    // Any value but 0xFF00 clears the coil here; by the Modbus standard a server
                    // rejects values other than 0x0000 and 0xFF00 with exception code 3.
                    Coils[address] = value == 0xFF00;
                    return request;
                case 6:
                    HoldingRegisters[address] = (ushort)value;
                    return request;
                case 16:
                    if (address + value > HoldingRegisters.Length)
                        return ExceptionAnswer(function, 2);
                    for (int i = 0; i < value; i++)
                        HoldingRegisters[address + i] = (ushort)((request[6 + 2 * i] << 8) | request[7 + 2 * i]);
                    return request[..5];
                default:
                    // Illegal function.
                    return ExceptionAnswer(function, 1);
            }
        }

        private static byte[] ReadBits(byte function, bool[] bits, int address, int count)
        {
            if (address + count > bits.Length)
                return ExceptionAnswer(function, 2);
            byte[] answer = new byte[2 + (count + 7) / 8];
            answer[0] = function;
            answer[1] = (byte)((count + 7) / 8);
            for (int i = 0; i < count; i++)
                if (bits[address + i])
                    answer[2 + i / 8] |= (byte)(1 << (i % 8));
            return answer;
        }

        private static byte[] ReadRegisters(byte function, ushort[] registers, int address, int count)
        {
            if (address + count > registers.Length)
                return ExceptionAnswer(function, 2);
            byte[] answer = new byte[2 + 2 * count];
            answer[0] = function;
            answer[1] = (byte)(2 * count);
            for (int i = 0; i < count; i++)
            {
                answer[2 + 2 * i] = (byte)(registers[address + i] >> 8);
                answer[3 + 2 * i] = (byte)registers[address + i];
            }
            return answer;
        }

        /// <summary>
        /// Exception response; code 1 is an illegal function, 2 an illegal data address.
        /// </summary>
        private static byte[] ExceptionAnswer(byte function, byte code)
        {
            return new byte[] { (byte)(function | 0x80), code };
        }
    }
}
