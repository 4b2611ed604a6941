// The library's start: writes VALUE to the parameter ADDRESS of drive NODE, reads it back and
// prints one line per result.
//   ReadWrite udp HOST PORT NODE ADDRESS VALUE
//   ReadWrite serial COM NODE ADDRESS VALUE      (COMn at 9600 baud)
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
            int channel;
            int arg;
            if (args[0] == "serial")
            {
                channel = services.OpenChannel(int.Parse(args[1]), 9600, 1000, program);
                arg = 2;
            }
            else
            {
                channel = services.OpenChannel(args[1], ushort.Parse(args[2]), 1000, program);
                arg = 3;
            }
            if (channel < 0)
            {
                Console.WriteLine("channel did not open");
                return 1;
            }
            int node = int.Parse(args[arg]);
            short address = short.Parse(args[arg + 1]);
            int value = int.Parse(args[arg + 2]);

            program.Request(() => services.ValueWriteRequest(channel, node, address, value, (byte)0, 1));
            program.Request(() => services.ValueReadRequest(channel, node, address, (byte)0, 2));
            program.pending.Signal();
            program.pending.Wait();
            services.CloseChannel(channel);
            return program.failed ? 1 : 0;
        }
    }
}
