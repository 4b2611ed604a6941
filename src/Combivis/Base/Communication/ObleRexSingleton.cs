/*
 * Holds one process-wide Services instance, created by the static field initializer and returned
 * by ObleRex.
 */
using Aldario.Com;

namespace ALDARIO.Combivis.Base.Communication
{
    public static class ObleRexSingleton
    {
        static Services _comService = new Services();
        public static Services ObleRex { get { return _comService; } }
    }
}
