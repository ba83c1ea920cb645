// Replacement for the Modbus TCP master library that the RALLENIA drivers were written against,
// which the NuGet copy here does not serve. Written from the drivers' calls, with only the members
// they use: it speaks Modbus TCP (MBAP header; function codes 1, 2, 3, 4, 5, 6 and 16) over the
// connection it is handed, and throws ModbusException when the device answers with an exception.
using System;
using System.IO;
using System.Net.Sockets;

namespace Modbus
{
    /// <summary>
    /// The device answered a request with a Modbus exception response.
    /// </summary>
    public class ModbusException : Exception
    {
        public ModbusException(byte function, byte exceptionCode)
            : base($"Function code {function} was answered with exception code {exceptionCode}.")
        {
        }
    }
}

namespace Modbus.Device
{
    public class ModbusIpMaster : IDisposable
    {
        /// <summary>
        /// Unit identifier for a device addressed directly over TCP.
        /// </summary>
        private const byte UnitId = 0xFF;
        private readonly TcpClient client;
        private readonly object transactionLock = new object();
        private ushort transactionId;

        private ModbusIpMaster(TcpClient client)
        {
            this.client = client;
        }

        public static ModbusIpMaster CreateIp(TcpClient client)
        {
            return new ModbusIpMaster(client);
        }

        public bool[] ReadCoils(ushort startAddress, ushort numberOfPoints)
        {
            return ReadBits(1, startAddress, numberOfPoints);
        }

        public bool[] ReadInputs(ushort startAddress, ushort numberOfPoints)
        {
            return ReadBits(2, startAddress, numberOfPoints);
        }

        public ushort[] ReadHoldingRegisters(ushort startAddress, ushort numberOfPoints)
        {
            return ReadRegisters(3, startAddress, numberOfPoints);
        }

        public ushort[] ReadInputRegisters(ushort startAddress, ushort numberOfPoints)
        {
            return ReadRegisters(4, startAddress, numberOfPoints);
        }

        public void WriteSingleCoil(ushort coilAddress, bool value)
        {
            Transact(5, ToBytes(coilAddress, (ushort)(value ? 0xFF00 : 0x0000)));
        }

        public void WriteSingleRegister(ushort registerAddress, ushort value)
        {
            Transact(6, ToBytes(registerAddress, value));
        }

        public void WriteMultipleRegisters(ushort startAddress, ushort[] data)
        {
            byte[] values = ToBytes(data);
            byte[] request = new byte[5 + values.Length];
            ToBytes(startAddress, (ushort)data.Length).CopyTo(request, 0);
            request[4] = (byte)values.Length;
            values.CopyTo(request, 5);
            Transact(16, request);
        }

        /// <summary>
        /// The master owns the connection it was handed and closes it.
        /// </summary>
        public void Dispose()
        {
            client.Dispose();
        }

        private bool[] ReadBits(byte function, ushort startAddress, ushort numberOfPoints)
        {
            // Answer: function, byte count, then the bits packed eight to a byte, lowest first.
            byte[] answer = Transact(function, ToBytes(startAddress, numberOfPoints));
            bool[] bits = new bool[numberOfPoints];
            for (int i = 0; i < numberOfPoints; i++)
                bits[i] = ((answer[2 + i / 8] >> (i % 8)) & 1) == 1;
            return bits;
        }

        private ushort[] ReadRegisters(byte function, ushort startAddress, ushort numberOfPoints)
        {
            // Answer: function, byte count, then each register high byte first.
            byte[] answer = Transact(function, ToBytes(startAddress, numberOfPoints));
            ushort[] registers = new ushort[numberOfPoints];
            for (int i = 0; i < numberOfPoints; i++)
                registers[i] = (ushort)((answer[2 + 2 * i] << 8) | answer[3 + 2 * i]);
            return registers;
        }

        /// <summary>
        /// Sends one request and returns the answer's PDU (function code first). The lock keeps a
        /// request and its answer together when the driver's poll thread and its caller share the
        /// connection.
        /// </summary>
        private byte[] Transact(byte function, byte[] data)
        {
            lock (transactionLock)
            {
                NetworkStream stream = client.GetStream();
                ushort id = ++transactionId;
                // MBAP header: transaction id, protocol id 0, length of what follows, unit id.
                byte[] frame = new byte[8 + data.Length];
                ToBytes(id, 0, (ushort)(2 + data.Length)).CopyTo(frame, 0);
                frame[6] = UnitId;
                frame[7] = function;
                data.CopyTo(frame, 8);
                stream.Write(frame, 0, frame.Length);

                byte[] header = new byte[7];
                stream.ReadExactly(header);
                byte[] answer = new byte[((header[4] << 8) | header[5]) - 1];
                stream.ReadExactly(answer);
                if (((header[0] << 8) | header[1]) != id)
                    throw new IOException("The answer belongs to another transaction.");
                if (answer[0] == (function | 0x80))
                    throw new ModbusException(function, answer[1]);
                if (answer[0] != function)
                    throw new IOException($"Function code {function} was answered with function code {answer[0]}.");
                return answer;
            }
        }

        private static byte[] ToBytes(params ushort[] words)
        {
            byte[] bytes = new byte[2 * words.Length];
            for (int i = 0; i < words.Length; i++)
            {
                bytes[2 * i] = (byte)(words[i] >> 8);
                bytes[2 * i + 1] = (byte)words[i];
            }
            return bytes;
        }
    }
}
