/*
 * Sends datagrams to one configured UDP endpoint and hands replies from that address to a
 * registered callback. Open resolves the server, binds a socket to a system-chosen local port and
 * records the remote endpoint; changing Server or Param on an open channel reopens it. Each
 * SendBytes call first starts one asynchronous receive and then sends. The static ReceiveCallback
 * restarts the receive for datagrams from other addresses, and otherwise stores the length and
 * calls the callback with the shared receive buffer. Queue, PendRsp, Busy, LockedFrom and
 * InUseCount are kept here for Services, which uses them to run requests on this line.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace Aldario.Com
{
    public class ComUDP : IAldarioComChannel
    {
        /// <summary>
        /// Created in IntOpen and closed in Close; each reopen replaces it with a new socket.
        /// </summary>
        private Socket sck;
        /// <summary>
        /// Used first as the local bind endpoint, then pointed at the server address and port;
        /// ReceiveCallback accepts datagrams only from its address.
        /// </summary>
        private IPEndPoint remoteEP;
        private bool isOpen;
        private int rxLen;
        /// <summary>
        /// One buffer reused for every datagram; the callback gets this array itself, so its
        /// content holds only until the next receive completes.
        /// </summary>
        private byte[] rxBuf;
        const int DEFAULTRXBUFLEN = 128;
        int rxBufLen;
        IPEndPoint rxEP;
        /// <summary>
        /// Set by Close so that a receive completing afterwards returns before touching the closed
        /// socket.
        /// </summary>
        bool terminate;
        string rxErrText;
        /// <summary>
        /// One struct reused for every callback, so its buf always refers to rxBuf.
        /// </summary>
        Services.CallbackResult cbResult;

        public void ClearRx()
        {
            rxLen = 0;
        }

        public bool IsOpened
        {
            get
            {
                return isOpen;
            }
        }

        private string pServer;
        private int pPort;
        private int pInUseCount;
        /// <summary>
        /// True only when the server is a literal address ending in ".255"; SendBytes then swaps
        /// that last part for the pending request's node number.
        /// </summary>
        private bool ipNodeReplace;
        /// <summary>
        /// Set by Services; SendBytes reads its node when ipNodeReplace is on.
        /// </summary>
        private ReqEntry pPendRsp;
        public ReqEntry PendRsp
        {
            get
            {
                return pPendRsp;
            }
            set
            {
                pPendRsp = value;
            }
        }
        private PendingObject pQueue;
        public PendingObject Queue
        {
            get
            {
                return pQueue;
            }
        }

        private long pTimeoutTicks;
        private bool pBusy;
        private int pLockedFrom;
        private int pSentCnt;
        private int pRecvCnt;

        private event CallbackHandler CbFunction;
        /// <summary>
        /// Counts SendTo calls, not bytes; assigning any value resets the count to zero.
        /// </summary>
        public int TransmittedCount
        {
            get { return pSentCnt; }
            set { pSentCnt = 0; }
        }

        /// <summary>
        /// Counts non-empty datagrams from the server address; assigning any value resets it to
        /// zero.
        /// </summary>
        public int ReceivedCount
        {
            get { return pRecvCnt; }
            set { pRecvCnt = 0; }
        }

        public int LockedFrom
        {
            get { return pLockedFrom; }
            set { pLockedFrom = value; }
        }

        public bool Busy
        {
            get
            {
                return pBusy;
            }
            set
            {
                pBusy = value;
            }
        }

        public long TimeoutTicks
        {
            get
            {
                return pTimeoutTicks;
            }
        }

        public int InUseCount
        {
            get
            {
                return pInUseCount;
            }
            set
            {
                pInUseCount = value;
            }
        }


        public string Server
        {
            get
            {
                return pServer;
            }
            set
            {
                if (value != pServer)
                {
                    pServer = value;
                    if (isOpen)
                        IntOpen();
                }
            }
        }

        public int Param
        {
            get
            {
                return pPort;
            }
            set
            {
                if (value != pPort)
                {
                    pPort = value;
                    if (isOpen)
                        IntOpen();
                }
            }
        }

        /// <summary>
        /// Removing the current handler from itself leaves null, so the setter replaces the handler
        /// instead of adding one; setting the same handler returns early and setting null clears
        /// it.
        /// </summary>
        public CallbackHandler CallbackFunction
        {
            get
            {
                return CbFunction;
            }
            set
            {
                if (CbFunction == value)
                    return;

                if (CbFunction != null && CbFunction != value)
                    CbFunction -= CbFunction;

                CbFunction += value;
            }
        }
        /// <summary>
        /// Uses a 128-byte receive buffer.
        /// </summary>
        public ComUDP(int tOut) : this(tOut, DEFAULTRXBUFLEN) { }
        public ComUDP(int tOut, int ReceiveBufLen)
        {
            isOpen = false;
            cbResult = new Services.CallbackResult();
            rxBufLen = ReceiveBufLen;
            rxBuf = new byte[rxBufLen];
            pInUseCount = 0;
            pQueue = new PendingObject(100);
            pSentCnt = pRecvCnt = 0;

            if (tOut < 1)
                tOut = 1;

            // Converts milliseconds to Stopwatch ticks: at a frequency of 10,000,000 and tOut 500,
            // this gives 10,000 * 500 = 5,000,000 ticks; values below 1 ms become 1 ms.
            pTimeoutTicks = Stopwatch.Frequency / 1000L * tOut;
        }

        ~ComUDP ()
        {
            isOpen = false;
        }

        public bool Open(string host, int port)
        {
            pServer = host;
            pPort = port;
            return IntOpen();
        }

        /// <summary>
        /// Opens one instance of the network connection and operates it
        /// </summary>
        /// <returns></returns>
        public bool Open ()
        {
            return IntOpen();
        }

        /// <summary>
        /// A literal address is used as given; anything IPAddress.Parse rejects, including null,
        /// goes to DNS instead. Any failure leaves the channel closed and returns false.
        /// </summary>
        bool IntOpen()
        {
            if (isOpen)
                Close();

            IPAddress ip;
            try
            {
                ip = IPAddress.Parse(pServer);
                ipNodeReplace = pServer.EndsWith(".255");
            }
            catch
            {
                ip = null;
                ipNodeReplace = false;
            }

            try
            {
                if (ip == null)
                {
                    IPHostEntry hostInfo = Dns.GetHostEntry(pServer);
                    // Takes the first IPv4 address of the host entry.
                    ip = Array.Find(hostInfo.AddressList, a => a.AddressFamily == AddressFamily.InterNetwork);
                }
                sck = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                remoteEP = new IPEndPoint(IPAddress.Any, 0);
                // Binding happens before Port and Address are set, so the socket gets any local
                // address and a system-chosen port while the same object then becomes the send
                // target.
                sck.Bind(remoteEP);
                remoteEP.Port = pPort;
                remoteEP.Address = ip;
                rxEP = new IPEndPoint(IPAddress.Any, 0);
                MyCallback = new AsyncCallback(ReceiveCallback);
                terminate = false;
                isOpen = true;
                rxLen = 0;
            }
            catch (Exception)
            {
                isOpen = false;
            }
            return isOpen;
        }

        private AsyncCallback MyCallback;
        EndPoint tempEP;

        /// <summary>
        /// Static; the channel comes in as AsyncState. A new receive is started here only for
        /// datagrams from a foreign address.
        /// </summary>
        static void ReceiveCallback(IAsyncResult ar)
        {
            ComUDP p = (ComUDP)ar.AsyncState;
            int bytesRead;

            try
            { 
                if (p.terminate)
                    return;
                bytesRead = p.sck.EndReceiveFrom(ar, ref p.tempEP);
                p.rxEP = (IPEndPoint)p.tempEP;
                p.rxErrText = p.rxEP.ToString();
                // A stray datagram does not end the wait: it is dropped and another receive
                // started.
                if (!p.rxEP.Address.Equals(p.remoteEP.Address))
                {
                    // rx from unknown ep
                    p.sck.BeginReceiveFrom(p.rxBuf, 0, p.rxBufLen, SocketFlags.None, ref p.tempEP, p.MyCallback, p);
                    return;
                }

                // A zero-length datagram calls nothing and starts no new receive.
                if (bytesRead > 0)
                {
                    p.rxLen = bytesRead;
                    p.pRecvCnt++;
                    if (p.CbFunction != null)
                    {
                        // After a matched datagram no receive is restarted here; the next
                        // SendBytes call, possibly with length 0, starts it.
                        p.cbResult.buf = p.rxBuf;
                        p.cbResult.bufLen = bytesRead;
                        p.cbResult.comCh = p;
                        p.CbFunction(p.cbResult);
                    }
                }
            }
            catch (Exception e)
            {
                // Exceptions are kept as text only; the callback is not called.
                p.rxErrText = e.ToString();
            }
        }

        /// <summary>
        /// Does nothing when already closed.
        /// </summary>
        public void Close()
        {
            if (!isOpen)
            {
                return;
            }
            terminate = true;
            sck.Close();
            isOpen = false;
            rxLen = 0;
        }

        /// <summary>
        /// Returns the bytes sent, 0 when len is 0, or -1 when closed or on any exception.
        /// </summary>
        public int SendBytes(byte[] data, int len)
        {

            if (!isOpen)
            {
                return -1;
            }
            try
            {
                rxErrText = "";

                // tempEP is passed by ref and written by the receive, so it is reset from rxEP
                // first.
                tempEP = rxEP;
                sck.BeginReceiveFrom(rxBuf, 0, rxBufLen, SocketFlags.None, ref tempEP, MyCallback, this);

                // Services.OnResponseReceived uses length 0 to keep waiting after a frame that was
                // not the reply.
                if (len == 0)
                {
                    // start receiving operation and exit
                    return 0;
                }

                if(ipNodeReplace && pPendRsp != null)
                {
                    // Example: server "a.b.c.255" and node 17 give "a.b.c.17"; remoteEP keeps that
                    // address, so only that node's replies are accepted until the next swap or
                    // reopen.
                    remoteEP.Address = IPAddress.Parse(pServer.Substring(0, pServer.Length - 3) + pPendRsp.node.ToString());
                }

                pSentCnt++;
                return sck.SendTo(data, len, SocketFlags.None, remoteEP);
            }
            catch (Exception ex)
            {
                // Any exception closes the channel; socket errors also reopen it with the same
                // server and port, and -1 is still returned.
                Close();
                if (ex is SocketException)
                    Open();
                return -1;
            }
        }
    }
}
