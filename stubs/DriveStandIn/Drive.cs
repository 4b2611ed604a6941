// Stand-in for a drive on the DIN 66019 II line, for this machine has no drive: it is no part
// of the library and uses none of its code. It listens for UDP datagrams on 127.0.0.1 and answers
// each request telegram addressed to its node from a parameter table kept in memory.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace DriveStandIn
{
    /// <summary>
    /// One entry of the parameter table.
    /// </summary>
    public class Parameter
    {
        public int Value;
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
        readonly UdpClient udp;

        /// <summary>
        /// Binds 127.0.0.1:port (0 takes a free port) and answers in the background.
        /// </summary>
        public Drive(int port, int node)
        {
            Node = node;
            Parameters[1] = new Parameter { Value = 1500 };
            Parameters[2] = new Parameter { Value = 100 };
            Parameters[3] = new Parameter { Value = -20 };
            udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, port));
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public int Port
        {
            get { return ((IPEndPoint)udp.Client.LocalEndPoint).Port; }
        }

        public void Dispose()
        {
            udp.Close();
        }

        void Serve()
        {
            while (true)
            {
                IPEndPoint from = null;
                byte[] rx;
                try
                {
                    rx = udp.Receive(ref from);
                }
                catch (ObjectDisposedException)
                {
                    return;
                }
                catch (SocketException)
                {
                    if (udp.Client == null)
                        return;
                    continue;
                }
                byte[] tx;
                try
                {
                    lock (Parameters)
                    {
                        tx = Answer(rx);
                    }
                }
                catch (Exception)
                {
                    // A garbled telegram gets no answer.
                    tx = null;
                }
                if (tx != null)
                    udp.Send(tx, tx.Length, from);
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

            if (service == -1 || service == 0 || service == 1 || service == 14)
            {
                int address = take(4);
                Parameter p;
                if (!Parameters.TryGetValue(address, out p))
                    return Error(write, service, iid, ErrInvalidAddress);
                if (write)
                {
                    // Service -1 carries 16 bits, the others 32 and a set or subindex byte.
                    p.Value = service == -1 ? take(4) : take(8);
                    return Done(service, iid);
                }
                if (service == -1)
                {
                    Put(reply, address, 4);
                    Put(reply, p.Value, 4);
                }
                else
                    Put(reply, p.Value, 8);
            }
            else
                return Error(write, service, iid, ErrServiceUnavailable);

            reply.Add(ETX);
            reply.Add(Bcc(reply, 1, reply.Count - 1));
            return reply.ToArray();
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
