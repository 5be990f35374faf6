/*
 * A Modbus/TCP client for function 3, read holding registers, with the decoders the platforms use
 * to turn registers into text and numbers. A read gives the registers or null; lastException then
 * holds the device's exception code, or 0 when no answer came in time.
 */
using System;
using System.Diagnostics;
using System.Net.Sockets;
using System.Text;

namespace SOLNOTEC.Support
{
    public class SOLNOTECModbus : IDisposable
    {
        public Action<string> onConsole;
        public Action<string, Exception> onException;

        // per request, in milliseconds
        public int timeoutMs = 3000;
        // for Connect, in seconds
        public int connectTimeout = 5;
        // least pause between two requests, in milliseconds
        public int gapMs = 0;

        // exception code of the last failed read; 0 when it timed out or the connection failed
        public int lastException;
        public string lastError = string.Empty;

        TcpClient client;
        NetworkStream stream;
        ushort transaction;
        readonly Stopwatch sinceLast = new Stopwatch();

        public bool Connect(string host, int port)
        {
            onConsole?.Invoke($"SOLNOTECModbus.Connect {host}:{port}");

            Disconnect();

            try
            {
                client = new TcpClient();
                if (!client.ConnectAsync(host, port).Wait(connectTimeout * 1000))
                {
                    lastError = $"no connection to {host}:{port} within {connectTimeout}s";
                    Disconnect();
                    return false;
                }

                client.NoDelay = true;
                stream = client.GetStream();
                return true;
            }
            catch (Exception e)
            {
                lastError = e.GetBaseException().Message;
                onConsole?.Invoke($"SOLNOTECModbus.Connect {host}:{port} failed {lastError}");
                Disconnect();
                return false;
            }
        }

        public void Disconnect()
        {
            stream = null;
            client?.Dispose();
            client = null;
        }

        public void Dispose()
        {
            Disconnect();
        }

        /// <summary>Reads count holding registers from address, which goes out as given.</summary>
        public ushort[] ReadHolding(byte unit, int address, int count)
        {
            onConsole?.Invoke($"SOLNOTECModbus.ReadHolding unit {unit} address {address} count {count}");

            lastException = 0;

            if (stream == null)
            {
                lastError = "not connected";
                return null;
            }

            try
            {
                int wait = gapMs - (int)sinceLast.ElapsedMilliseconds;
                if (sinceLast.IsRunning && wait > 0) System.Threading.Thread.Sleep(wait);

                ushort id = ++transaction;
                byte[] request = { (byte)(id >> 8), (byte)id, 0, 0, 0, 6, unit, 3,
                    (byte)(address >> 8), (byte)address, (byte)(count >> 8), (byte)count };
                stream.Write(request, 0, request.Length);
                sinceLast.Restart();

                Stopwatch elapsed = Stopwatch.StartNew();
                while (true)
                {
                    // header: transaction, protocol, length, unit
                    byte[] header = receive(7, elapsed);
                    if (header == null) return null;

                    byte[] pdu = receive((header[4] << 8 | header[5]) - 1, elapsed);
                    if (pdu == null) return null;

                    // a late answer to an earlier request that timed out
                    if ((header[0] << 8 | header[1]) != id) continue;

                    if ((pdu[0] & 0x80) != 0)
                    {
                        lastException = pdu.Length > 1 ? pdu[1] : 0xFF;
                        lastError = $"exception {lastException} at unit {unit} address {address}";
                        return null;
                    }

                    if (pdu.Length < 2 || pdu[1] != count * 2 || pdu.Length < 2 + count * 2)
                    {
                        lastError = $"short answer at unit {unit} address {address}";
                        return null;
                    }

                    ushort[] registers = new ushort[count];
                    for (int i = 0; i < count; i++)
                        registers[i] = (ushort)(pdu[2 + i * 2] << 8 | pdu[3 + i * 2]);

                    return registers;
                }
            }
            catch (Exception e)
            {
                lastError = e.GetBaseException().Message;
                onException?.Invoke("SOLNOTECModbus.ReadHolding", e);
                Disconnect();
                return null;
            }
        }

        /// <summary>
        /// Reads exactly length bytes before timeoutMs has passed since the request; null on a
        /// timeout or a closed connection.
        /// </summary>
        byte[] receive(int length, Stopwatch elapsed)
        {
            byte[] buffer = new byte[Math.Max(0, length)];

            for (int got = 0; got < buffer.Length;)
            {
                long left = timeoutMs - elapsed.ElapsedMilliseconds;
                if (left <= 0 || !client.Client.Poll((int)Math.Min(int.MaxValue / 1000, left) * 1000, SelectMode.SelectRead))
                {
                    lastError = $"timeout after {timeoutMs}ms";
                    return null;
                }

                int n = stream.Read(buffer, got, buffer.Length - got);
                if (n == 0)
                {
                    lastError = "connection closed";
                    Disconnect();
                    return null;
                }
                got += n;
            }

            return buffer;
        }

        // ---------------------------------------------------------- decoders --

        /// <summary>ASCII text, two characters a register, high byte first; cut at the first NUL.</summary>
        public static string text(ushort[] regs, int offset, int count)
        {
            StringBuilder s = new StringBuilder();

            for (int i = offset; i < offset + count; i++)
            {
                foreach (int c in new[] { regs[i] >> 8, regs[i] & 0xFF })
                {
                    if (c == 0) return s.ToString().Trim();
                    s.Append((char)c);
                }
            }

            return s.ToString().Trim();
        }

        /// <summary>Two registers, high word first, or low word first when swapped.</summary>
        public static uint uint32(ushort[] regs, int offset, bool swapped)
        {
            uint first = regs[offset], second = regs[offset + 1];

            return swapped ? second << 16 | first : first << 16 | second;
        }

        /// <summary>An IEEE single in two registers, in the word order of uint32.</summary>
        public static float float32(ushort[] regs, int offset, bool swapped)
        {
            return BitConverter.ToSingle(BitConverter.GetBytes(uint32(regs, offset, swapped)), 0);
        }

        /// <summary>value times ten to the power of scale.</summary>
        public static double scaled(double value, int scale)
        {
            // dividing for a negative scale keeps 2301 at -1 an exact 230.1
            return scale < 0 ? value / Math.Pow(10d, -scale) : value * Math.Pow(10d, scale);
        }
    }
}
