/*
 * Fixed-size FIFO built on a ring buffer with one spare slot: equal read and write indices mean
 * empty, and a write that would make them equal is refused as full. NullEntry blanks entries in
 * place; Read and DoScan skip blanks, and InitScan with DoScan walks without consuming. It has no
 * locking; Services locks the queue object.
 */
using System;

namespace Aldario.Com
{
    public class PendingObject
    {
        int maxentries;

        int ReadPtr;
        int WritePtr;
        int CheckPtr;
        int Used;

        object[] Queue;

        public PendingObject (int FifoSize)
        {
            ReadPtr = 0;
            WritePtr = 0;
            Used = 0;
            maxentries = FifoSize;
            // One extra slot: FifoSize 100 gives slots 0 to 100 and at most 100 entries.
            Queue = new object[maxentries + 1];
        }

        public int Write (object obj)
        {
            int NewPtr = WritePtr;

            IncPtr (ref NewPtr);

            if (NewPtr == ReadPtr)
            {
                return -1;
            }
            Queue[WritePtr] = obj;
            WritePtr = NewPtr;
            Used++;
            // Returns the new write index, which is 0 after a wrap, so only a negative value means
            // full.
            return WritePtr;
        }

        public object Read ()
        {
            object obj = null;

            do
            {
                if (WritePtr == ReadPtr)
                {
                    return null;
                }

                obj = Queue[ReadPtr];

                IncPtr (ref ReadPtr);

                // Also counts down for blanked slots, since NullEntry leaves Used unchanged;
                // GetCount therefore includes blanked entries still queued.
                Used--;
            }
            while (obj == null);

            return obj;
        }

        internal void InitScan ()
        {
            CheckPtr = ReadPtr;
        }

        internal object DoScan ()
        {
            object obj = null;

            do
            {
                if (WritePtr == CheckPtr)
                {
                    return null;
                }

                obj = Queue[CheckPtr];

                IncPtr (ref CheckPtr);
            }
            while (obj == null);

            return obj;
        }

        public void NullEntry (Object obj)
        {
            int iptr = ReadPtr;
            while (WritePtr != iptr)
            {
                if (obj == Queue[iptr])
                {
                    Queue[iptr] = null;
                    return;
                }
                IncPtr (ref iptr);
            }
        }

        void IncPtr (ref int p)
        {
            p++;
            if (p > maxentries)
            {
                p = 0;
            }
        }

        void DecPtr (ref int p)
        {
            p--;
            if (p < 0)
            {
                p = maxentries;
            }
        }

        public int GetCount
        {
            get
            {
                return Used;
            }
        }
    }
}
