/*
 * Keeps a fixed-size circular FIFO of objects with one spare slot, so the queue is full when
 * advancing the write index would reach the read index. Entries can be nulled in place, and both
 * reads and scans skip nulled slots. InitScan must be called before DoScan, which walks forward
 * from the read position without removing anything.
 */
namespace Aldario.Com
{
	using System.Collections;

	public class pendingObject {

		int maxentries;
		int ReadPtr;
		int WritePtr;
		int CheckPtr;
		int Used;

		object[] Queue;

		// fifoSize is the number of fifo entries.
		public pendingObject(int FifoSize) {
			ReadPtr = 0;
			WritePtr = 0;
			Used = 0;
			maxentries = FifoSize;
			Queue = new object[maxentries+1];
		}

		public int Write(object obj) {
			int next = WritePtr;
			IncPtr(ref next);
			// The queue is full when next equals ReadPtr. For example, with size 2 there are 3
			// slots, so the third write returns -1.
			if (next == ReadPtr) {
				return -1;
			}
			Queue[WritePtr] = obj;
			WritePtr = next;
			Used += 1;
			return WritePtr;
		}

		public object Read() {
			object obj = null;
			do {
				if (WritePtr == ReadPtr) {
					return null;
				}
				obj = Queue[ReadPtr];
				IncPtr(ref ReadPtr);
				// Used drops for each slot passed, including nulled ones.
				Used -= 1;
			} while(obj == null);
			return obj;
		}

		internal void InitScan() {
			CheckPtr = ReadPtr;
		}

		internal object DoScan() {
			object obj = null;
			do {
				if (WritePtr == CheckPtr) {
					return null;
				}
				obj = Queue[CheckPtr];
				IncPtr(ref CheckPtr);
			} while(obj == null);
			return obj;
		}

		public void NullEntry(object obj) {
			int next = ReadPtr;
			while(true) {
				if (WritePtr == next) {
					return;
				}
				if (obj == Queue[next]) {
					Queue[next] = null;
					return;
				}
				IncPtr(ref next);
			}
		}

		private void IncPtr(ref int p) {
			p += 1;
			if (p > maxentries) {
				p = 0;
			}
		}

		void DecPtr(ref int p) {
			p -= 1;
			if (p < 0) {
				p = maxentries;
			}
		}

		public int GetCount {
			get {
				return Used;
			}
		}
	}
}
