/*
 * Holds one channel's id, its com channel, callback and closing flag.
 */
namespace Aldario.Com
{
	public class channelObject {

		public int channelId;
		public IAldarioComChannel comCh;
		public IServicesCallback callback;
		public bool closing;
	}
}
