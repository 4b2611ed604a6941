// The library's start: writes VALUE to the parameter ADDRESS of drive NODE, reads it back and
// prints one line per result.
//   ReadWrite udp HOST PORT NODE ADDRESS VALUE
using System;
using System.Threading;
using Aldario.Com;
using ALDARIO.Combivis.Base.Communication;

namespace ReadWrite
{
    class Program : IServicesCallback
    {
        // One count for Main, one for each request that is still unanswered.
        readonly CountdownEvent pending = new CountdownEvent(1);
        bool failed;

        public void ServiceResponse(ReqEntry rsp, string text, params int[] data)
        {
            Console.WriteLine("transaction " + rsp.transactionId + ": result " + rsp.result + " " + rsp.resultText
                + " text \"" + text + "\" data " + (data == null ? "-" : string.Join(" ", data)));
            if (rsp.result != 0)
                failed = true;
            pending.Signal();
        }

        void Request(Func<int> start)
        {
            pending.AddCount();
            if (start() < 0)
            {
                failed = true;
                pending.Signal();
            }
        }

        static int Main(string[] args)
        {
            Program program = new Program();
            Services services = ObleRexSingleton.ObleRex;
            int channel = services.OpenChannel(args[1], ushort.Parse(args[2]), 1000, program);
            if (channel < 0)
            {
                Console.WriteLine("channel did not open");
                return 1;
            }
            int node = int.Parse(args[3]);
            short address = short.Parse(args[4]);
            int value = int.Parse(args[5]);

            program.Request(() => services.ValueWriteRequest(channel, node, address, value, (byte)0, 1));
            program.Request(() => services.ValueReadRequest(channel, node, address, (byte)0, 2));
            program.pending.Signal();
            program.pending.Wait();
            services.CloseChannel(channel);
            return program.failed ? 1 : 0;
        }
    }
}
