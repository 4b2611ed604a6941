// Stand-in for a drive on the DIN 66019 II line, for this machine has no drive: it is no part
// of the library and uses none of its code. It listens for UDP datagrams on 127.0.0.1 and answers
// each request telegram addressed to its node from a parameter table kept in memory.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace DriveStandIn
{
    /// <summary>
    /// One entry of the parameter table: its value, limits, default, two property words, four
    /// scaling words, four pointer table index words and its name.
    /// </summary>
    public class Parameter
    {
        public int Value;
        public int Min;
        public int Max;
        public int Default;
        public int[] Properties = new int[2];
        public int[] Scaling = new int[4];
        public int[] PtIndex = new int[4];
        public string Name = "";
    }

    /// <summary>
    /// A parameter group: four property numbers, a three-letter code and its name.
    /// </summary>
    public class Group
    {
        public int[] Properties = new int[4];
        public string Code = "";
        public string Name = "";
    }

    /// <summary>
    /// A display, selection or pointer table text, or a text value: a number, a flags byte and
    /// the text.
    /// </summary>
    public class Text
    {
        public int Number;
        public int Flags;
        public string Value = "";
    }

    public class Drive : IDisposable
    {
        const byte STX = 2;
        const byte ETX = 3;
        const byte EOT = 4;
        const byte ENQ = 5;
        const byte ACK = 6;
        const byte NAK = 21;

        // Drive error codes
        const int ErrBcc = 5;
        const int ErrServiceUnavailable = 7;
        const int ErrInvalidAddress = 13;

        public readonly int Node;
        public readonly Dictionary<int, Parameter> Parameters = new Dictionary<int, Parameter>();
        public readonly Dictionary<int, Group> Groups = new Dictionary<int, Group>();
        /// <summary>
        /// Texts by service and the request fields that pick them, language aside: "8:index:sub",
        /// "9:index:def:sub", "12:index:def", "23:index:sub".
        /// </summary>
        public readonly Dictionary<string, Text> Texts = new Dictionary<string, Text>();
        /// <summary>
        /// Process data by service, as the last write of that service left them.
        /// </summary>
        public readonly Dictionary<int, int[]> ProcessData = new Dictionary<int, int[]>();
        /// <summary>
        /// The status digit that the replies to services 48 to 53 carry.
        /// </summary>
        public int Status;

        // Hex digits of the request fields that pick a text, and of each service's process data.
        static readonly Dictionary<int, int[]> TextKeys = new Dictionary<int, int[]>
        {
            { 8, new[] { 4, 4 } }, { 9, new[] { 4, 2, 2 } }, { 12, new[] { 4, 2 } }, { 23, new[] { 4, 2 } }
        };
        static readonly Dictionary<int, int[]> ProcessFields = new Dictionary<int, int[]>
        {
            { 16, new[] { 8, 8 } }, { 17, new[] { 4, 4, 4, 4 } }, { 18, new[] { 4, 8, 8, 4, 4 } },
            { 19, new[] { 8, 8 } }, { 20, new[] { 4, 4, 4, 4 } }, { 21, new[] { 4, 8, 8, 8, 8 } }
        };
        readonly UdpClient udp;
        volatile bool closed;

        /// <summary>
        /// Binds 127.0.0.1:port (0 takes a free port) and answers in the background.
        /// </summary>
        public Drive(int port, int node)
        {
            Node = node;
            Parameters[1] = new Parameter
            {
                Value = 1500, Min = 0, Max = 3000, Default = 1000, Properties = new[] { 0x0312, 4 },
                Scaling = new[] { 1, 10, -5, 2 }, PtIndex = new[] { 7, 0, 12, 3 }, Name = "Speed setpoint"
            };
            Parameters[2] = new Parameter { Value = 100, Min = -100, Max = 200, Default = 50, Name = "Ramp time" };
            Parameters[3] = new Parameter { Value = -20, Min = -50, Max = 50, Default = 0, Name = "Offset" };
            Groups[1] = new Group { Properties = new[] { 2, 300, 1, 5 }, Code = "DRV", Name = "Drive data" };
            Texts["8:1:0"] = new Text { Number = 1, Flags = 1, Value = "rpm  " };
            Texts["9:1:2:0"] = new Text { Number = 2, Flags = 0, Value = "Clockwise" };
            Texts["12:1:2"] = new Text { Number = 5, Flags = 3, Value = "Ramp table" };
            Texts["23:1:0"] = new Text { Value = "Axis one" };
            ProcessData[16] = new[] { 0, 0 };
            ProcessData[17] = new[] { 0, 0, 0, 0 };
            ProcessData[18] = new[] { 0x0637, 1500, -1500, 12, 40 };
            ProcessData[19] = new[] { 0, 0 };
            ProcessData[20] = new[] { 0, 0, 0, 0 };
            ProcessData[21] = new[] { 0x0237, 1200, 1180, -35, 600 };
            udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, port));
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public int Port
        {
            get { return ((IPEndPoint)udp.Client.LocalEndPoint).Port; }
        }

        public void Dispose()
        {
            closed = true;
            udp.Close();
        }

        void Serve()
        {
            while (true)
            {
                IPEndPoint from = null;
                try
                {
                    byte[] rx = udp.Receive(ref from);
                    byte[] tx;
                    lock (Parameters)
                    {
                        tx = Answer(rx);
                    }
                    if (tx != null)
                        udp.Send(tx, tx.Length, from);
                }
                catch (ObjectDisposedException)
                {
                    return;
                }
                catch (SocketException)
                {
                    if (closed)
                        return;
                }
                catch (Exception)
                {
                    // A garbled telegram gets no answer.
                }
            }
        }

        /// <summary>
        /// The reply to one telegram, or null where a drive stays silent: another node's telegram,
        /// or one that ends before its terminator.
        /// </summary>
        public byte[] Answer(byte[] t)
        {
            int at = 0;
            if (t.Length > 2 && t[0] == EOT)
            {
                if (Hex(t, 1, 2) != Node)
                    return null;
                at = 3;
            }
            bool write = at < t.Length && t[at] == STX;
            if (write)
                at++;
            // A read is checked from its service letter, a write from the byte after STX.
            int first = at;
            int service = -1;
            int iid = 0;
            if (at < t.Length && t[at] >= 'G')
            {
                service = t[at] - 'G';
                iid = Hex(t, at + 1, 1);
                at += 2;
            }
            int end = Array.IndexOf(t, write ? ETX : ENQ, Math.Min(at, t.Length));
            if (end < 0)
                return null;
            if ((write || service >= 0) && (end + 1 >= t.Length || t[end + 1] != Bcc(t, first, end)))
                return Error(write, service, iid, ErrBcc);

            Func<int, int> take = digits =>
            {
                int value = Hex(t, at, digits);
                at += digits;
                return value;
            };
            List<byte> reply = new List<byte> { STX };
            if (service >= 0)
            {
                reply.Add((byte)('G' + service));
                reply.Add(Digit(iid));
            }

            // The table that a request addresses, by the fields that lead it.
            Parameter p = null;
            Group g = null;
            Text x = null;
            int address = 0;
            if (service <= 7 || service == 14 || service == 32 || service == 33)
            {
                address = take(4);
                if (!Parameters.TryGetValue(address, out p))
                    return Error(write, service, iid, ErrInvalidAddress);
            }
            else if (service == 10 || service == 11)
            {
                if (!Groups.TryGetValue(take(4), out g))
                    return Error(write, service, iid, ErrInvalidAddress);
            }
            else if (TextKeys.ContainsKey(service))
            {
                string key = service.ToString();
                foreach (int digits in TextKeys[service])
                    key += ":" + take(digits);
                if (!Texts.TryGetValue(key, out x))
                    return Error(write, service, iid, ErrInvalidAddress);
            }

            if (write)
            {
                switch (service)
                {
                    case -1:
                    case 0:
                    case 1:
                    case 14:
                        // Service -1 carries 16 bits, the others 32 and a set or subindex byte.
                        p.Value = take(service == -1 ? 4 : 8);
                        return Done(service, iid);
                    case 32:
                    case 33:
                        p.Value = p.Default;
                        return Done(service, iid);
                    case 23:
                        int length = take(2);
                        x.Value = Encoding.Latin1.GetString(t, at, length);
                        return Done(service, iid);
                    case 16:
                    case 17:
                    case 19:
                    case 20:
                        ProcessData[service] = Take(take, ProcessFields[service]);
                        return Done(service, iid);
                    case 48:
                    case 49:
                    case 51:
                    case 52:
                        // Sent like writes, answered with their data and the status digit.
                        Put(reply, Take(take, ProcessFields[service - 32]), ProcessFields[service - 32]);
                        break;
                    case 50:
                    case 53:
                        // The reply holds all but the third 16-bit word.
                        int[] data = Take(take, new[] { 8, 4, 4, 4, 8 });
                        Put(reply, new[] { data[0], data[1], data[2], data[4] }, new[] { 8, 4, 4, 8 });
                        break;
                    default:
                        return Error(write, service, iid, ErrServiceUnavailable);
                }
                reply.Add(Digit(Status));
            }
            else
            {
                switch (service)
                {
                    case -1:
                        Put(reply, address, 4);
                        Put(reply, p.Value, 4);
                        break;
                    case 0:
                    case 1:
                    case 14:
                        Put(reply, p.Value, 8);
                        break;
                    case 2:
                        Put(reply, new[] { p.Min, p.Max }, 8, 8);
                        break;
                    case 3:
                        Put(reply, p.Default, 8);
                        break;
                    case 4:
                        Put(reply, p.Properties, 8, 8);
                        break;
                    case 5:
                        Put(reply, p.Scaling, 4, 4, 4, 4);
                        break;
                    case 6:
                        PutText(reply, p.Name);
                        break;
                    case 7:
                        Put(reply, p.PtIndex, 4, 4, 4, 4);
                        break;
                    case 32:
                    case 33:
                        return Done(service, iid);
                    case 10:
                        Put(reply, g.Properties[0], 2);
                        reply.AddRange(Encoding.ASCII.GetBytes(g.Code.PadRight(3).Substring(0, 3)));
                        Put(reply, new[] { g.Properties[1], g.Properties[2], g.Properties[3] }, 4, 2, 2);
                        break;
                    case 11:
                        PutText(reply, g.Name);
                        break;
                    case 8:
                        Put(reply, new[] { x.Number, x.Flags }, 8, 2);
                        reply.AddRange(Encoding.ASCII.GetBytes(x.Value.PadRight(5).Substring(0, 5)));
                        break;
                    case 9:
                    case 12:
                        Put(reply, new[] { x.Number, x.Flags }, 8, 2);
                        PutText(reply, x.Value);
                        break;
                    case 23:
                        PutText(reply, x.Value);
                        break;
                    case 16:
                    case 17:
                    case 18:
                    case 19:
                    case 20:
                    case 21:
                        // 21 leads with a mode digit and an index, which pick nothing here.
                        Put(reply, ProcessData[service], ProcessFields[service]);
                        break;
                    default:
                        return Error(write, service, iid, ErrServiceUnavailable);
                }
            }

            reply.Add(ETX);
            reply.Add(Bcc(reply, 1, reply.Count - 1));
            return reply.ToArray();
        }

        static int[] Take(Func<int, int> take, int[] widths)
        {
            int[] values = new int[widths.Length];
            for (int i = 0; i < widths.Length; i++)
                values[i] = take(widths[i]);
            return values;
        }

        static void Put(List<byte> reply, int[] values, params int[] widths)
        {
            for (int i = 0; i < widths.Length; i++)
                Put(reply, values[i], widths[i]);
        }

        /// <summary>
        /// A counted text: two digits of length, then the characters.
        /// </summary>
        static void PutText(List<byte> reply, string text)
        {
            Put(reply, text.Length, 2);
            reply.AddRange(Encoding.Latin1.GetBytes(text));
        }

        static byte[] Done(int service, int iid)
        {
            if (service < 0)
                return new byte[] { ACK };
            return new byte[] { Digit(iid), ACK };
        }

        /// <summary>
        /// The error forms: nibble+EOT and IID+code+EOT for reads, nibble+NAK and IID+code+NAK
        /// for writes.
        /// </summary>
        static byte[] Error(bool write, int service, int iid, int code)
        {
            byte end = write ? NAK : EOT;
            if (service < 0)
                return new byte[] { Digit(code), end };
            return new byte[] { Digit(iid), Digit(code), end };
        }

        /// <summary>
        /// XOR from first up to and including last, raised by 0x20 below 0x20.
        /// </summary>
        static byte Bcc(IList<byte> b, int first, int last)
        {
            int x = 0;
            for (int i = first; i <= last; i++)
                x ^= b[i];
            if (x < 0x20)
                x += 0x20;
            return (byte)x;
        }

        static byte Digit(int nibble)
        {
            return (byte)"0123456789ABCDEF"[nibble & 0x0f];
        }

        /// <summary>
        /// Reads hex digits; four come out as a signed 16-bit number, eight as a signed 32-bit one.
        /// </summary>
        static int Hex(byte[] t, int at, int digits)
        {
            uint v = 0;
            for (int i = 0; i < digits; i++)
                v = v * 16 + (uint)Convert.ToInt32(((char)t[at + i]).ToString(), 16);
            return digits == 4 ? (short)v : (int)v;
        }

        static void Put(List<byte> reply, int value, int digits)
        {
            for (int i = digits - 1; i >= 0; i--)
                reply.Add(Digit(value >> (4 * i)));
        }
    }

    static class Program
    {
        static void Main(string[] args)
        {
            int port = int.Parse(args[0]);
            int node = args.Length > 1 ? int.Parse(args[1]) : 1;
            using (Drive drive = new Drive(port, node))
            {
                Console.WriteLine("drive stand-in: node " + node + " on 127.0.0.1:" + drive.Port);
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
