using System;
using System.Collections.Generic;
using System.IO.Ports;

namespace Aldario.Com
{
	// Channel-Eintrag fuer Request-Queue. Dort wird gelistet, wohin
	// Antworten zu senden sind.
	public class ReqEntry
	{
		/// <summary>
		/// One outstanding request. The IID and the reply field names must match what the encoder
		/// stored in ServResult.reference.
		/// </summary>
		public Boolean write;
		public Int32 node;
        public Int32 result;
		public String resultText;
		public Int32 transactionId;
		public Int32 tag;
		public Int32 channelId;
		public Int32 service;

		internal Int32 iid;
		/// <summary>
		/// Stopwatch ticks, compared against the line's TimeoutTicks.
		/// </summary>
		internal Int64 requestSendTick;
		internal IAldarioComChannel channel;
		internal byte[] txbuf;
		internal Int32 txlen;
	}

	// Channel-Eintrag fuer alle Kommunikationsschnittstellen. Dort wird
	// eingetragen, welche Kommunikationsschnittstellen angelegt sind.
	public class ChannelObject
	{
		public Int32 channelId;
		public IAldarioComChannel comCh;
		public IServicesCallback callback;
		public bool closing;
	}
}
