/*
 * Carries one request's target, service, ids and result, plus internal timeout, channel and
 * transmit-buffer data.
 */
namespace Aldario.Com
{
	public class reqEntry {

		public bool write;
		public int node;
		public int result;
		public string resultText;
		public int transactionId;
		public int tag;
		public int channelId;
		public int service;

		// internal field
		internal int iid;
		internal int tout;
		internal IAldarioComChannel channel;
		internal byte[] txbuf;
		internal int txlen;
	}
}
