/*
 * Wraps a SerialPort as a communication channel. The port is opened with the stored name, baud
 * rate and a format byte that selects parity and data bits, and bytes are written synchronously.
 * Reads run as a self-rearming asynchronous loop: each read appends data to a receive buffer and
 * passes a copy to the registered callback, which reports how many leading bytes it consumed.
 * Close marks the channel closed at once and disposes the old port on a thread-pool thread, and
 * the read loop stops re-arming once IsOpened is false. The class also holds per-line state for
 * callers: a pending queue, the pending request, counters, a lock owner, a busy flag and a timeout
 * in Stopwatch ticks.
 */
using System;
using System.Diagnostics;
using System.IO.Ports;
using System.Linq;
using System.Threading;

namespace Aldario.Com
{
	public class ComSerial : IAldarioComChannel
	{
		/*
		 * Dieses Objekt verwaltet einen COM-Port inklusive der von den Würmern
		 * gemeinsam benutzten Queue.
		 */
		private SerialPort ComPort;
		private bool isOpen;

		// Serielle Parameter
		private const int DEFAULTRXBUFLEN = 128;
		private Int32 rxBufLen;

		private event CallbackHandler CbFunction;

		public bool IsOpened { get { return (isOpen); } }
		/// <summary>
		/// The modem-line properties read false and ignore writes while the channel is closed.
		/// </summary>
		public bool RtsSignal
		{
			get { return isOpen && ComPort.RtsEnable; }
			set { if (isOpen) ComPort.RtsEnable = value; }
		}
		public bool DtrSignal
		{
			get { return isOpen && ComPort.DtrEnable; }
			set { if (isOpen) ComPort.DtrEnable = value; }
		}
		public bool DsrSignal
		{
			get { return isOpen && ComPort.DsrHolding; }
		}
		public bool CtsSignal
		{
			get { return isOpen && ComPort.CtsHolding; }
		}

		Services.CallbackResult cbResult;

		public ReqEntry PendRsp { get { return pPendRsp; } set { pPendRsp = value; } }
		public PendingObject Queue { get { return pQueue; } }
		/// <summary>
		/// Assigning any value resets the counter to zero, and the assigned value itself is not
		/// stored.
		/// </summary>
		public int TransmittedCount { get { return pSentCnt; } set { pSentCnt = 0; } }
		public int ReceivedCount { get { return pRecvCnt; } set { pRecvCnt = 0; } }
		public int LockedFrom { get { return pLockedFrom; } set { pLockedFrom = value; } }
		public bool Busy { get { return pBusy; } set { pBusy = value; } }
		public long TimeoutTicks { get { return (pTimeoutTicks); } }
		public int InUseCount { get { return (pInUseCount); } set { pInUseCount = value; } }
		/// <summary>
		/// Changing Server or Param (the baud rate) while open reopens the port at once with the
		/// new setting. While closed, the value is only stored for the next Open().
		/// </summary>
		public string Server
		{
			get { return pServer; }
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
			get { return pBaud; }
			set
			{
				if (value != pBaud)
				{
					pBaud = value;
					if (isOpen)
						IntOpen();
				}
			}
		}
		/// <summary>
		/// Setting the same handler again does nothing. A different handler replaces the current
		/// one, because removing the delegate from itself leaves null before the new one is added.
		/// Assigning null leaves no handler.
		/// </summary>
		public CallbackHandler CallbackFunction
		{
			get { return (CbFunction); }
			set
			{
				if (CbFunction == value)
					return;
				if (CbFunction != null)
				{
					if (CbFunction != value)
						CbFunction -= CbFunction;
				}
				CbFunction += value;
			}

		}

		string pServer;
		int pBaud;
		int pInUseCount;
		long pTimeoutTicks;
		bool pBusy;
		int pLockedFrom;
		int pSentCnt;
		int pRecvCnt;
		PendingObject pQueue;
		ReqEntry pPendRsp;

		int chFormat;
		bool ClearRxBuffer;

		/// <summary>
		/// The default format 23 is 0x17: the high nibble 1 gives even parity, and the low nibble
		/// gives 7 data bits.
		/// </summary>
		public ComSerial(int tOut) : this(tOut, DEFAULTRXBUFLEN, 23) { }

		System.Collections.Generic.List<byte> _receiveBuffer = new System.Collections.Generic.List<byte>();

		/*
		 * Konstruiert die Schnittstellenuebersicht
		 */
		public ComSerial(int tOut, int ReceiveBufLen, int Format)
		{
			isOpen = false;
			cbResult = new Services.CallbackResult();
			rxBufLen = ReceiveBufLen;
			pTimeoutTicks = tOut;
			pInUseCount = 0;
			pQueue = new PendingObject(100);
			chFormat = Format;
			if (tOut < 1)
				tOut = 1;
			// The timeout is given in milliseconds, clamped to at least 1 and converted to
			// Stopwatch ticks. With a 10 MHz Stopwatch and tOut 50 this gives 10,000 * 50 =
			// 500,000 ticks.
			pTimeoutTicks = Stopwatch.Frequency / 1000 * tOut;
		}

		~ComSerial() { isOpen = false; }

		// Schnittstelle oeffnen / Baudrate aendern
		private bool IntOpen()
		{

			// Close hands the old port to a pool thread, so this polls every 10 ms until that
			// thread has closed it before a new SerialPort is created.
			if (isOpen)
			{
				Close();
				while (ComPort.IsOpen)
					Thread.Sleep(10);
			}

			ComPort = new SerialPort(pServer);
			ComPort.BaudRate = pBaud;
			ComPort.WriteTimeout = 500;
			ComPort.DtrEnable = false;
			ComPort.RtsEnable = true;
			// High nibble 0 selects no parity, 0x20 odd parity and any other value even parity.
			// The low nibble is the data bit count, so 0x28 gives odd parity with 8 data bits.
			if ((chFormat & 0xf0) == 0)
				ComPort.Parity = Parity.None;
			else if ((chFormat & 0xf0) == 0x20)
				ComPort.Parity = Parity.Odd;
			else
				ComPort.Parity = Parity.Even;
			ComPort.StopBits = StopBits.One;
			ComPort.DataBits = chFormat & 0x0f;

			try
			{
				// Only UnauthorizedAccessException is retried, up to 20 times 50 ms apart. Any
				// other exception ends the attempts with the channel closed, and using up the
				// retries returns false.
				for (int retry = 0; retry < 20; retry++)
				{
					try
					{
						ComPort.Open();
						// This is paired with ReRegisterForFinalize in ThreadClose, so the
						// stream's finalizer is suppressed only while this channel holds the port
						// open.
						GC.SuppressFinalize(ComPort.BaseStream);
						_receiveBuffer.Clear();
						// isOpen must be true before StartReceiving, because the read completion
						// returns without re-arming while IsOpened is false.
						isOpen = true;
						StartReceiving();
						return isOpen;
					}
					catch (UnauthorizedAccessException)
					{
						Thread.Sleep(50);
					}
				}
			}
			catch (Exception)
			{
				isOpen = false;
			}
			return isOpen;
		}

		// Port im Hintergrund schliessen
		private void ThreadClose(SerialPort port)
		{
			// Runs on a pool thread with the port captured by Close. Every exception is swallowed,
			// and the finally block disposes the port even when it was already closed.
			try
			{
				if (!port.IsOpen)
					return;
				try
				{
					GC.ReRegisterForFinalize(port.BaseStream);
				}
				catch (Exception)
				{
				}
				port.DiscardInBuffer();
				port.DiscardOutBuffer();
				port.Close();
			}
			catch (System.IO.IOException)
			{
			}
			catch (Exception)
			{
			}
			finally
			{
				try
				{
					port.Dispose();
				}
				catch (Exception)
				{
				}
			}
		}

		// Asynchrones Lesen starten
		private void StartReceiving()
		{
			// One buffer is reused for every read. kickoffRead is declared before it is assigned
			// so that the completion delegate can call it again. If BeginRead itself throws, the
			// channel is closed and the loop ends.
			byte[] buffer = new byte[rxBufLen];
			Action kickoffRead = null;
			kickoffRead = delegate
			{
				try
				{
					ComPort.BaseStream.BeginRead(buffer, 0, buffer.Length, delegate (IAsyncResult ar)
					{
						try
						{
							int pcnt;
							if (!IsOpened)
								return;

							// ClearRx only sets a flag. The clear happens here on the read thread,
							// before the new bytes are appended, so those bytes are kept.
							if (ClearRxBuffer)
							{
								ClearRxBuffer = false;
								_receiveBuffer.Clear();
							}
							pcnt = ComPort.BaseStream.EndRead(ar);
							// Bytes beyond the free space are dropped. With rxBufLen 128 and 120
							// bytes buffered, a 20-byte read appends 8 bytes and loses 12.
							pcnt = Math.Min(pcnt, rxBufLen - _receiveBuffer.Count);
							_receiveBuffer.AddRange(buffer.Take(pcnt));
							// Without a callback, bytes stay buffered up to the cap and pRecvCnt
							// is not incremented, so it counts callback calls rather than bytes.
							if (CbFunction != null)
							{
								pRecvCnt++;
								cbResult.buf = _receiveBuffer.ToArray();
								cbResult.comCh = this;
								cbResult.bufLen = _receiveBuffer.Count;
								int cbr = CbFunction(cbResult);
								// cbr enthält die Anzahl der verwendeten Bytes aus dem Empfangsbuffer.
								if (cbr > 0 && _receiveBuffer.Count >= cbr)
								{
									// Consumed bytes are removed from the front. A result of 0 or
									// less, or one larger than the buffer, leaves everything in
									// place so that a partial telegram waits for more bytes.
									_receiveBuffer.RemoveRange(0, cbr);
								}
							}
						}
						catch (System.IO.IOException)
						{
						}
						if (IsOpened)
							kickoffRead();
					}, null);
				}
				catch (Exception)
				{
					Close();
				}
			};
			kickoffRead();
		}

		// Empfangspuffer-Inhalt verwerfen
		public void ClearRx()
		{
			ClearRxBuffer = true;
		}

		// Seriellen Port mit neuer Baudrate oeffnen
		public bool Open(string com, int baud)
		{
			pServer = com;
			pBaud = baud;
			return IntOpen();
		}

		// Seriellen Port mit alter Baudrate oeffnen
		public bool Open()
		{
			return IntOpen();
		}

		// Serielle Schnittstelle schliessen
		public void Close()
		{
			if (!isOpen)
				return;
			// isOpen is cleared first so that the read loop and SendBytes stop using the port. The
			// port is captured in a local so that a following IntOpen can replace ComPort while
			// the old instance closes in the background.
			isOpen = false;
			SerialPort port = ComPort;
			try
			{
				System.Threading.ThreadPool.QueueUserWorkItem(dummy => { ThreadClose(port); });
			}
			catch (Exception)
			{
				isOpen = false;
			}
			_receiveBuffer.Clear();
		}

		/// <summary>
		/// Returns len on success, 0 for an empty send and -1 when closed or on failure. A write
		/// timeout (500 ms) or other error closes the channel, while a thread interrupt or abort
		/// returns -1 and leaves it open. pSentCnt counts calls and is incremented even if the
		/// write fails.
		/// </summary>
		public int SendBytes(byte[] data, int len)	// Bytes senden
		{
			if (!isOpen)
				return (-1);	// Port nicht geoeffnet
			if (len == 0)
				return (0);		// nichts zu senden (ok)
			try
			{
				pSentCnt++;
				ComPort.Write(data, 0, len);

				return (len);	// ok.
			}
			catch (TimeoutException)
			{
				Close();
				return (-1);
			}
			catch (ThreadInterruptedException)
			{
				return (-1);
			}
			catch (ThreadAbortException)
			{
				return (-1);
			}
			catch (Exception)
			{
				Close();
				return (-1);
			}
		}
	}
}
