/*
 * Stand-in for the inverter, which is a device: a Modbus/TCP server on 127.0.0.1 that answers
 * function 3 (read holding registers) from a register map file, and reads the file again when it
 * changes. Map lines: "unit N" starts a unit's registers; "ADDRESS v v v ..." sets consecutive
 * registers from ADDRESS, where a value is a number (decimal or 0x hex, one register), a quoted
 * string (two characters a register) or a float with an f suffix (two registers, low word
 * first). Text after # is a comment. A read whose first register is not mapped answers exception
 * 2, other unmapped registers read 0, and a unit the file does not name gets no answer.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;

namespace SunSpecDevice
{
    public class SunSpecServer : IDisposable
    {
        readonly string mapPath;
        readonly TcpListener listener;
        readonly object sync = new object();
        Dictionary<byte, Dictionary<int, ushort>> units = new Dictionary<byte, Dictionary<int, ushort>>();
        DateTime mapTime;
        long mapLength = -1;

        /// <summary>Listens on 127.0.0.1 at port; 0 takes a free port, which Port then gives.</summary>
        public SunSpecServer(string mapPath, int port)
        {
            this.mapPath = mapPath;
            lock (sync) reload();

            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            new Thread(accept) { IsBackground = true }.Start();
        }

        public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

        public void Dispose() => listener.Stop();

        void accept()
        {
            try
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    new Thread(() => serve(client)) { IsBackground = true }.Start();
                }
            }
            catch (SocketException) { }
            catch (ObjectDisposedException) { }
        }

        void serve(TcpClient client)
        {
            using (client)
            using (NetworkStream stream = client.GetStream())
            {
                try
                {
                    byte[] header;
                    while ((header = read(stream, 7)) != null)
                    {
                        byte[] pdu = read(stream, (header[4] << 8 | header[5]) - 1);
                        if (pdu == null) return;

                        byte[] answer = respond(header[6], pdu);
                        if (answer == null) continue;

                        byte[] frame = new byte[7 + answer.Length];
                        Array.Copy(header, frame, 4);
                        frame[4] = (byte)((answer.Length + 1) >> 8);
                        frame[5] = (byte)(answer.Length + 1);
                        frame[6] = header[6];
                        Array.Copy(answer, 0, frame, 7, answer.Length);
                        stream.Write(frame, 0, frame.Length);
                    }
                }
                catch (IOException) { }
            }
        }

        static byte[] read(Stream stream, int length)
        {
            if (length < 1) return null;

            byte[] buffer = new byte[length];
            for (int got = 0, n; got < length; got += n)
                if ((n = stream.Read(buffer, got, length - got)) == 0) return null;

            return buffer;
        }

        /// <summary>The answer's PDU, or null for a unit the map does not name.</summary>
        byte[] respond(byte unit, byte[] pdu)
        {
            Dictionary<int, ushort> map;
            lock (sync)
            {
                reload();
                if (!units.TryGetValue(unit, out map)) return null;
            }

            if (pdu[0] != 3 || pdu.Length < 5) return new byte[] { (byte)(pdu[0] | 0x80), 1 };

            int address = pdu[1] << 8 | pdu[2], count = pdu[3] << 8 | pdu[4];
            if (!map.ContainsKey(address)) return new byte[] { 0x83, 2 };

            byte[] answer = new byte[2 + count * 2];
            answer[0] = 3;
            answer[1] = (byte)(count * 2);
            for (int i = 0; i < count; i++)
            {
                map.TryGetValue(address + i, out ushort v);
                answer[2 + i * 2] = (byte)(v >> 8);
                answer[3 + i * 2] = (byte)v;
            }

            return answer;
        }

        /// <summary>Reads the map file again when its time or length has changed.</summary>
        void reload()
        {
            FileInfo file = new FileInfo(mapPath);
            if (file.LastWriteTimeUtc == mapTime && file.Length == mapLength) return;

            string[] lines;
            try { lines = File.ReadAllLines(mapPath); }
            catch (IOException) { return; }

            mapTime = file.LastWriteTimeUtc;
            mapLength = file.Length;

            var parsed = new Dictionary<byte, Dictionary<int, ushort>>();
            Dictionary<int, ushort> map = null;

            try
            {
                foreach (string line in lines)
                {
                    MatchCollection tokens = Regex.Matches(line.Split('#')[0], "\"[^\"]*\"|\\S+");
                    if (tokens.Count == 0) continue;

                    if (tokens[0].Value == "unit")
                    {
                        parsed[byte.Parse(tokens[1].Value)] = map = new Dictionary<int, ushort>();
                        continue;
                    }

                    int address = int.Parse(tokens[0].Value);
                    for (int t = 1; t < tokens.Count; t++)
                        foreach (ushort v in registers(tokens[t].Value))
                            map[address++] = v;
                }
            }
            catch (Exception e)
            {
                // the old map stays until the file changes again
                Console.WriteLine($"SunSpecDevice: map {mapPath} not loaded: {e.Message}");
                return;
            }

            units = parsed;
            Console.WriteLine($"SunSpecDevice: map {mapPath} loaded, {parsed.Count} unit(s)");
        }

        static IEnumerable<ushort> registers(string value)
        {
            if (value.StartsWith("\""))
            {
                string s = value.Trim('"');
                for (int i = 0; i < s.Length; i += 2)
                    yield return (ushort)(s[i] << 8 | (i + 1 < s.Length ? s[i + 1] : 0));
            }
            else if (value.StartsWith("0x"))
                yield return Convert.ToUInt16(value.Substring(2), 16);
            else if (value.EndsWith("f"))
            {
                uint bits = BitConverter.SingleToUInt32Bits(float.Parse(value.TrimEnd('f'), CultureInfo.InvariantCulture));
                yield return (ushort)bits;
                yield return (ushort)(bits >> 16);
            }
            else
                yield return (ushort)int.Parse(value, CultureInfo.InvariantCulture);
        }
    }
}
