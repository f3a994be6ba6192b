// Stands in for the EasyModbusTCP package, which NuGet does not serve here: a small Modbus TCP
// client with only the members that OPCServer calls, written from those calls and the Modbus
// specification.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;
using EasyModbus.Exceptions;

namespace EasyModbus
{
    public class ModbusClient
    {
        /// <summary>
        /// Word order of a 32-bit value spread over two registers.
        /// </summary>
        public enum RegisterOrder
        {
            LowHigh = 0,
            HighLow = 1
        }

        public string IPAddress { get; set; }
        public byte UnitIdentifier { get; set; } = 1;

        // Milliseconds that a send or a reply may take, so that a silent device cannot hang a caller.
        private const int Timeout = 1000;
        private readonly int port;
        private TcpClient tcpClient;
        private NetworkStream stream;
        private ushort transactionId;

        public ModbusClient(string ipAddress, int port)
        {
            IPAddress = ipAddress;
            this.port = port;
        }

        /// <summary>
        /// Opens a new socket; a link that was open before is closed first.
        /// </summary>
        public void Connect()
        {
            Disconnect();
            try
            {
                tcpClient = new TcpClient();
                tcpClient.Connect(IPAddress, port);
                tcpClient.ReceiveTimeout = Timeout;
                tcpClient.SendTimeout = Timeout;
                stream = tcpClient.GetStream();
            }
            catch (SocketException ex)
            {
                Disconnect();
                throw new ConnectionException($"connection to {IPAddress}:{port} failed: {ex.Message}");
            }
        }

        public void Disconnect()
        {
            stream?.Dispose();
            tcpClient?.Dispose();
            stream = null;
            tcpClient = null;
        }

        public bool[] ReadCoils(int startingAddress, int quantity)
        {
            return ReadBits(1, startingAddress, quantity);
        }

        public bool[] ReadDiscreteInputs(int startingAddress, int quantity)
        {
            return ReadBits(2, startingAddress, quantity);
        }

        public int[] ReadHoldingRegisters(int startingAddress, int quantity)
        {
            return ReadRegisters(3, startingAddress, quantity);
        }

        public int[] ReadInputRegisters(int startingAddress, int quantity)
        {
            return ReadRegisters(4, startingAddress, quantity);
        }

        public void WriteSingleCoil(int startingAddress, bool value)
        {
            Request(5, Words(startingAddress, value ? 0xFF00 : 0));
        }

        public void WriteSingleRegister(int startingAddress, int value)
        {
            Request(6, Words(startingAddress, value));
        }

        public void WriteMultipleCoils(int startingAddress, bool[] values)
        {
            var data = new List<byte>(Words(startingAddress, values.Length));
            var packed = new byte[(values.Length + 7) / 8];
            for (int i = 0; i < values.Length; i++)
            {
                if (values[i])
                {
                    packed[i / 8] |= (byte)(1 << (i % 8));
                }
            }
            data.Add((byte)packed.Length);
            data.AddRange(packed);
            Request(15, data.ToArray());
        }

        public void WriteMultipleRegisters(int startingAddress, int[] values)
        {
            var data = new List<byte>(Words(startingAddress, values.Length));
            data.Add((byte)(values.Length * 2));
            data.AddRange(Words(values));
            Request(16, data.ToArray());
        }

        public static int ConvertRegistersToInt(int[] registers, RegisterOrder registerOrder)
        {
            int low = registerOrder == RegisterOrder.LowHigh ? registers[0] : registers[1];
            int high = registerOrder == RegisterOrder.LowHigh ? registers[1] : registers[0];
            return (high << 16) | (low & 0xFFFF);
        }

        public static float ConvertRegistersToFloat(int[] registers, RegisterOrder registerOrder)
        {
            return BitConverter.Int32BitsToSingle(ConvertRegistersToInt(registers, registerOrder));
        }

        public static int[] ConvertIntToRegisters(int value, RegisterOrder registerOrder)
        {
            int low = (short)(value & 0xFFFF);
            int high = (short)(value >> 16);
            return registerOrder == RegisterOrder.LowHigh ? new[] { low, high } : new[] { high, low };
        }

        public static int[] ConvertFloatToRegisters(float value, RegisterOrder registerOrder)
        {
            return ConvertIntToRegisters(BitConverter.SingleToInt32Bits(value), registerOrder);
        }

        /// <summary>
        /// Two characters a register, the first in the high byte; an odd length pads the last
        /// register with a zero byte.
        /// </summary>
        public static int[] ConvertStringToRegisters(string text)
        {
            var registers = new int[(text.Length + 1) / 2];
            for (int i = 0; i < text.Length; i++)
            {
                // The first character of each pair goes in the high byte. EasyModbus puts it in
                // the low byte, so the registers built here differ from the library's for the same
                // text.
                registers[i / 2] |= (byte)text[i] << (i % 2 == 0 ? 8 : 0);
            }
            return registers;
        }

        /// <summary>
        /// Turns count registers from offset into text, leaving out the zero bytes of padding.
        /// </summary>
        public static string ConvertRegistersToString(int[] registers, int offset, int count)
        {
            var text = new StringBuilder();
            // count is a number of registers in this stub. EasyModbus takes the third argument as
            // a length in characters and does not trim trailing zero bytes.
            for (int i = offset; i < offset + count; i++)
            {
                text.Append((char)((registers[i] >> 8) & 0xFF));
                text.Append((char)(registers[i] & 0xFF));
            }
            return text.ToString().TrimEnd('\0');
        }

        private bool[] ReadBits(byte functionCode, int startingAddress, int quantity)
        {
            var response = Request(functionCode, Words(startingAddress, quantity));
            var values = new bool[quantity];
            for (int i = 0; i < quantity; i++)
            {
                values[i] = (response[2 + i / 8] & (1 << (i % 8))) != 0;
            }
            return values;
        }

        private int[] ReadRegisters(byte functionCode, int startingAddress, int quantity)
        {
            var response = Request(functionCode, Words(startingAddress, quantity));
            var values = new int[quantity];
            for (int i = 0; i < quantity; i++)
            {
                values[i] = (short)((response[2 + i * 2] << 8) | response[3 + i * 2]);
            }
            return values;
        }

        // Each value as a big-endian 16-bit word; a negative value gives its 16-bit pattern.
        private static byte[] Words(params int[] values)
        {
            var bytes = new byte[values.Length * 2];
            for (int i = 0; i < values.Length; i++)
            {
                bytes[i * 2] = (byte)(values[i] >> 8);
                bytes[i * 2 + 1] = (byte)values[i];
            }
            return bytes;
        }

        /// <summary>
        /// Sends one request in an MBAP frame and gives back the reply's PDU (function code first).
        /// </summary>
        private byte[] Request(byte functionCode, byte[] data)
        {
            if (stream == null)
            {
                throw new ConnectionException("not connected");
            }
            transactionId++;
            var frame = new List<byte>(Words(transactionId, 0, data.Length + 2));
            frame.Add(UnitIdentifier);
            frame.Add(functionCode);
            frame.AddRange(data);
            byte[] pdu;
            try
            {
                stream.Write(frame.ToArray());
                byte[] header;
                do
                {
                    // A late reply to an earlier, timed-out request is passed over.
                    header = new byte[7];
                    stream.ReadExactly(header);
                    pdu = new byte[((header[4] << 8) | header[5]) - 1];
                    stream.ReadExactly(pdu);
                }
                while (((header[0] << 8) | header[1]) != transactionId);
            }
            catch (Exception ex) when (ex is IOException || ex is SocketException || ex is ObjectDisposedException)
            {
                throw new ConnectionException($"connection to {IPAddress}:{port} lost: {ex.Message}");
            }
            if (pdu[0] == (functionCode | 0x80))
            {
                switch (pdu[1])
                {
                    case 1:
                        throw new FunctionCodeNotSupportedException($"function code {functionCode} not supported");
                    case 2:
                        throw new StartingAddressInvalidException("starting address invalid or starting address + quantity invalid");
                    case 3:
                        throw new QuantityInvalidException("quantity invalid");
                    default:
                        throw new Exception($"Modbus exception code {pdu[1]}");
                }
            }
            return pdu;
        }
    }
}
