/*
 * Runs request and reply traffic over UDP or serial lines and reports each result to a per-handle
 * callback. OpenChannel hands out integer handles; handles with the same server and port, or the
 * same COM name, share one line counted by InUseCount. Request methods encode a frame with
 * Din66019II and call StartRequest, which queues a ReqEntry on the line and returns a transaction
 * id; StartFromQueue sends the next entry and records it in Busy and PendRsp. Replies reach
 * OnResponseReceived on the line's receive thread, and a background loop runs TimerMethod about
 * every 20 ms for timeouts and failed entries; both start the next entry and call ServiceResponse.
 */
using System;
using System.Diagnostics;
using System.Collections;

namespace Aldario.Com
{
    public class Services
    {
        #region ResultCodes
        /// <summary>
        /// Values stored in ReqEntry.result: 0 means success, 1 to 15 have device-error texts in
        /// GetErrText, and negative codes include ones set here, such as errTimeout by TimerMethod,
        /// errChannelLocked by StartRequest and errSendingFrame by StartFromQueue.
        /// </summary>
        public class ResultCode
        {
            public const int errFUCode15 = 15;
            public const int errFUFuncNotPossible = 14;
            public const int errFUInvalAddr = 13;
            public const int errFUInvalLng = 12;
            public const int errFUInvalSet = 11;
            public const int errFUInvalChar = 10;
            public const int errFUInvalFrame = 9;
            public const int errFUInvalPWord = 8;
            public const int errFUServUnavail = 7;
            public const int errFUBusy = 6;
            public const int errFUBCC = 5;
            public const int errFUReadOnly = 4;
            public const int errFUInvalData = 3;
            public const int errFUInvalAddrPW = 2;
            public const int errFUNotReady = 1;
            public const int errNoErr = 0;
            public const int errTimeout = -10;
            public const int errChClosed = -100;
            public const int errInvalidResponse = -101;
            public const int errInvalidInvokeId = -102;
            public const int errInvalidInvAdr = -103;
            public const int errInvalidServiceEnc = -104;
            public const int errInvalidServiceDec = -105;
            public const int errInvalidProtocol = -106;
            public const int errInvalidBCC = -107;
            public const int errChannelLocked = -108;
            public const int errSendingFrame = -109;
            public const int errServiceParam = -110;
            public const int errException = -200;
        }

        /// <summary>
        /// Codes of Din66019II. The three conflict codes stay negative, so OnResponseReceived
        /// takes such a frame as not being the reply and keeps the request pending.
        /// </summary>
        internal const int ERR_NONE = ResultCode.errNoErr;
        internal const int ERR_REFERENCE_CONFLICT = ResultCode.errInvalidInvokeId;
        internal const int ERR_SERVICE_CONFLICT = ResultCode.errInvalidProtocol;
        internal const int ERR_BCC = ResultCode.errInvalidBCC;
        internal const int ERR_UNKNOWN_SERV = ResultCode.errInvalidServiceEnc;
        internal const int ERR_MEM = ResultCode.errServiceParam;
        internal const int ERR_GENERIC = ResultCode.errException;
        #endregion

        #region inner structures
        /// <summary>
        /// Scratch value for the request methods, one per thread, so two threads encoding requests
        /// at the same time keep their own frames.
        /// </summary>
        [ThreadStatic]
        static ServResult sResult;
        /// <summary>
        /// Output of the Din66019II encoders: the frame in buf with bufLen bytes, the service and
        /// reference the reply is later checked against, and an errCode that, when not 0, makes the
        /// request be reported without being sent.
        /// </summary>
        internal struct ServResult
        {
            public bool write;
            public int service;
            public int reference;
            public byte[] buf;
            public int bufLen;
            public int errCode;
            public string errText;
        }

        /// <summary>
        /// Passed by value to the line callback; for ComUDP, buf is its receive buffer itself and
        /// only the first bufLen bytes belong to this frame.
        /// </summary>
        public struct CallbackResult
        {
            public IAldarioComChannel comCh;
            public byte[] buf;
            public int bufLen;
        }
        #endregion

        #region Members
        /// <summary>
        /// Incremented with Interlocked, so concurrent requests get distinct ids; reset to 1 once
        /// it turns negative.
        /// </summary>
        private int transactionId;
        /// <summary>
        /// Holds one ChannelObject per open handle, several of which may point at the same line.
        /// Add, Remove, GetChannelObject and the timer's copy lock the list itself.
        /// </summary>
        ArrayList channelObjects = new ArrayList();
        Din66019II sDinClass = new Din66019II();
        /// <summary>
        /// Last handle issued; the first OpenChannel returns 1001, so handles are positive and
        /// LockedFrom 0 can mean unlocked.
        /// </summary>
        int channelId = 1000;
        #endregion

        #region Constructor
        public Services()
        {
            // The loop never ends and runs on its own task, so timeouts are noticed with a
            // granularity of about 20 ms plus the time TimerMethod takes.
            System.Threading.Tasks.Task.Factory.StartNew(action: () =>
            {
                while (true)
                {
                    TimerMethod();
                    System.Threading.Thread.Sleep(20);
                }
            });
        }
        #endregion

        #region UDP AND TCP CHANNELS
        /// <summary>
        /// Returns a new handle, or -1 when a new line cannot be opened. A line with the same
        /// Server text and port is reused with its use count raised; it keeps the timeout it was
        /// created with, so the timeout of this call then has no effect.
        /// </summary>
        public int OpenChannel(string host, ushort port, int timeout, IServicesCallback callRsp)
        {
            ChannelObject cho;

            IAldarioComChannel foundCh = null;

            for (int i = 0; i < channelObjects.Count; i++)
            {
                cho = (ChannelObject)channelObjects[i];
                if (cho != null)
                {
                    // The match is on the exact Server string, so a host name and its address give
                    // two separate lines.
                    if (cho.comCh.Server == host && cho.comCh.Param == port)
                    {
                        foundCh = cho.comCh;
                        foundCh.InUseCount++;
                        break;
                    }
                }
            }

            cho = new ChannelObject();

            // After int.MaxValue the increment turns negative and the counter restarts at 1000, so
            // handles stay positive.
            channelId++;
            if (channelId < 0)
                channelId = 1000;
            cho.channelId = channelId;
            cho.callback = callRsp;

            if (foundCh == null)
            {
                // Only a new line gets the handler and a use count of 1; a reused line keeps what
                // its first opener set.
                foundCh = new ComUDP(timeout);
                if (!foundCh.Open(host, port))
                {
                    return -1;
                }
                // Every line routes received frames to OnResponseReceived of this Services
                // instance.
                foundCh.CallbackFunction = new CallbackHandler(OnResponseReceived);
                foundCh.InUseCount = 1;
            }

            cho.comCh = foundCh;
            lock (channelObjects)
                channelObjects.Add(cho);
            return cho.channelId;
        }
        #endregion

        #region SERIAL CHANNEL
        /// <summary>
        /// Keyed only on the COM name, for example com 3 gives COM3; baud and timeout apply only
        /// when the port is not already open.
        /// </summary>
        public int OpenChannel(int com, int baud, int timeout, IServicesCallback callRsp)
        {
            ChannelObject cho;

            IAldarioComChannel foundCh = null;

            string comm = "COM" + com.ToString();
            for (int i = 0; i < channelObjects.Count; i++)
            {
                cho = (ChannelObject)channelObjects[i];
                if (cho != null)
                {
                    if (cho.comCh.Server == comm)
                    {
                        foundCh = cho.comCh;
                        foundCh.InUseCount++;
                        break;
                    }
                }
            }

            cho = new ChannelObject();

            channelId++;
            if (channelId < 0)
                channelId = 1000;
            cho.channelId = channelId;
            cho.callback = callRsp;

            if (foundCh == null)
            {
                foundCh = new ComSerial(timeout);
                if (!foundCh.Open(comm, baud))
                {
                    return -1;
                }
                foundCh.CallbackFunction = new CallbackHandler(OnResponseReceived);
                foundCh.InUseCount = 1;
            }

            cho.comCh = foundCh;
            lock (channelObjects)
                channelObjects.Add(cho);
            return cho.channelId;
        }
        #endregion

        /// <summary>
        /// Ends one handle: releases its lock, frees the line if this handle's request is pending,
        /// blanks its queued requests and closes the line once no handle uses it. An unknown handle
        /// is ignored.
        /// </summary>
        public void CloseChannel(int channelId)
        {
            ChannelObject cho = null;

            for (int i = 0; i < channelObjects.Count; i++)
            {
                cho = (ChannelObject)channelObjects[i];
                if (cho.channelId == channelId)
                {
                    // Set first, so TimerMethod, StartRequest and OnResponseReceived skip this
                    // handle from now on, even before it leaves the list.
                    cho.closing = true;
                    if (cho.comCh.LockedFrom == channelId)
                    {
                        cho.comCh.LockedFrom = 0;
                    }
                    cho.comCh.InUseCount--;
                    if (cho.comCh.PendRsp != null)
                    {
                        if (cho.comCh.PendRsp.channelId == channelId)
                        {
                            // Clears Busy so the next request from another sharer can start, here
                            // below or when it is made; the timer will no longer report this pending
                            // entry, because its owner is marked as closing.
                            cho.comCh.Busy = false;
                        }
                    }
                    lock (cho.comCh.Queue)
                    {
                        ReqEntry re;
                        // DoScan walks without consuming; NullEntry blanks each entry of this
                        // handle in place so Read skips it later, and entries of other handles
                        // keep their order.
                        cho.comCh.Queue.InitScan();
                        while (true)
                        {
                            re = (ReqEntry)cho.comCh.Queue.DoScan();
                            if (re == null)
                                break;
                            if (re.channelId == channelId)
                            {
                                cho.comCh.Queue.NullEntry(re);
                            }
                        }
                        // When the line is idle, for example because Busy was just cleared above,
                        // another handle's next entry is sent now instead of waiting for a new
                        // request.
                        if (!cho.comCh.Busy)
                            StartFromQueue(cho.comCh);
                    }
                    // The last handle closes the line.
                    if (cho.comCh.InUseCount <= 0)
                    {
                        cho.comCh.Close();
                    }
                    lock (channelObjects)
                        channelObjects.Remove(cho);
                    break;
                }
            }
        }

        /// <summary>
        /// Gives this handle exclusive use of its shared line: while LockedFrom holds another
        /// handle, StartRequest marks that handle's requests with errChannelLocked. Returns true
        /// when the lock is taken or already held by this handle, and false for an unknown handle
        /// or a line locked by another.
        /// </summary>
        public bool LockChannel(int channelId)
        {
            IAldarioComChannel chp = GetComObject(channelId);
            if (chp == null)
                return false;

            if (chp.LockedFrom == 0)
            {
                chp.LockedFrom = channelId;
                return true;
            }
            if (chp.LockedFrom == channelId)
                return true;

            return false;
        }

        /// <summary>
        /// Only the lock holder can release; other and unknown handles get false.
        /// </summary>
        public bool UnlockChannel(int channelId)
        {
            IAldarioComChannel chp = GetComObject(channelId);
            if (chp == null)
                return false;

            if (chp.LockedFrom != channelId)
                return false;

            chp.LockedFrom = 0;
            return true;
        }

        /// <summary>
        /// Pattern of every request method below: encode one frame with a service number and
        /// parameter list, then return StartRequest's transaction id or -1. The result comes later
        /// through ServiceResponse in a ReqEntry carrying that transaction id and tag.
        /// </summary>
        public int ValueReadRequest(int channel, int node, short paraAddress, int tag)
        {
            sResult = sDinClass.EncodeRdServices(node, -1, new int[] { paraAddress });
            return StartRequest(channel, node, sResult, tag);
        }

        /// <summary>
        /// Same read with service 0 and the set number appended to the list.
        /// </summary>
        public int ValueReadRequest(int channel, int node, short paraAddress, byte paraSet, int tag)
        {
            sResult = sDinClass.EncodeRdServices(node, 0, new int[] { paraAddress, paraSet });
            return StartRequest(channel, node, sResult, tag);
        }

        public int CANopenValueReadRequest(int channel, int node, short paraAddress, byte subIndex, int tag)
        {
            sResult = sDinClass.EncodeRdServices(node, 14, new int[] { paraAddress, subIndex });
            return StartRequest(channel, node, sResult, tag);
        }

        /// <summary>
        /// The flag goes out as 1 or 0 in the last list position; service 1 is used either way.
        /// </summary>
        public int ValueReadRequest(int channel, int node, short paraAddress, bool indirectSet, int tag)
        {
            if (indirectSet)
                sResult = sDinClass.EncodeRdServices(node, 1, new int[] { paraAddress, 1});
            else
                sResult = sDinClass.EncodeRdServices(node, 1, new int[] { paraAddress, 0 });

            return StartRequest(channel, node, sResult, tag);
        }

        /// <summary>
        /// Write requests pass null as text and the address and value as the list; the 16-bit value
        /// widens to int.
        /// </summary>
        public int ValueWriteRequest(int channel, int node, short paraAddress, short paraValue, int tag)
        {
            sResult = sDinClass.EncodeWrServices(node, -1, null, new int[] { paraAddress, paraValue });
            return StartRequest(channel, node, sResult, tag);
        }

        public int ValueWriteRequest(int channel, int node, short paraAddress, int paraValue, byte paraSet, int tag)
        {
            sResult = sDinClass.EncodeWrServices(node, 0, null, new int[] { paraAddress, paraValue, paraSet });
            return StartRequest(channel, node, sResult, tag);
        }
        public int CANopenValueWriteRequest(int channel, int node, short paraAddress, int paraValue, byte subIndex, int tag)
        {
            sResult = sDinClass.EncodeWrServices(node, 14, null, new int[] { paraAddress, paraValue, subIndex });
            return StartRequest(channel, node, sResult, tag);
        }
        public int ValueWriteRequest(int channel, int node, short paraAddress, int paraValue, bool indirectSet, int tag)
        {
            if (indirectSet)
                sResult = sDinClass.EncodeWrServices(node, 1, null, new int[] { paraAddress, paraValue, 1 });
            else
                sResult = sDinClass.EncodeWrServices(node, 1, null, new int[] { paraAddress, paraValue, 0 });

            return StartRequest(channel, node, sResult, tag);
        }

        public int LimitsReadRequest(int channel, int node, short paraAddress, int tag)
        {
            sResult = sDinClass.EncodeRdServices(node, 2, new int[] { paraAddress });
            return StartRequest(channel, node, sResult, tag);
        }

        public int DefaultValReadRequest(int channel, int node, short paraAddress, int tag)
        {
            sResult = sDinClass.EncodeRdServices(node, 3, new int[] { paraAddress });
            return StartRequest(channel, node, sResult, tag);
        }

        public int ParaPropReadRequest(int channel, int node, short paraAddress, int tag)
        {
            sResult = sDinClass.EncodeRdServices(node, 4, new int[] { paraAddress });
            return StartRequest(channel, node, sResult, tag);
        }

        public int ScalingReadRequest(int channel, int node, short paraAddress, int tag)
        {
            sResult = sDinClass.EncodeRdServices(node, 5, new int[] { paraAddress });
            return StartRequest(channel, node, sResult, tag);
        }

        public int ParaNameReadRequest(int channel, int node, short paraAddress, byte language, int tag)
        {
            sResult = sDinClass.EncodeRdServices(node, 6, new int[] { paraAddress, language});
            return StartRequest(channel, node, sResult, tag);
        }

        public int PtIndexReadRequest(int channel, int node, short paraAddress, int tag)
        {
            sResult = sDinClass.EncodeRdServices(node, 7, new int[] { paraAddress });
            return StartRequest(channel, node, sResult, tag);
        }

        public int DisplayTextReadRequest(int channel, int node, short index, short subIndex, byte language, int tag)
        {
            sResult = sDinClass.EncodeRdServices(node, 8, new int[] { index, subIndex, language });
            return StartRequest(channel, node, sResult, tag);
        }

        public int CvTextReadRequest(int channel, int node, short index, short defIndex, short subIndex, byte language, int tag)
        {
            sResult = sDinClass.EncodeRdServices(node, 9, new int[] { index, defIndex, subIndex, language });
            return StartRequest(channel, node, sResult, tag);
        }

        public int GroupPropReadRequest(int channel, int node, short groupAddress, int tag)
        {
            sResult = sDinClass.EncodeRdServices(node, 10, new int[] { groupAddress });
            return StartRequest(channel, node, sResult, tag);
        }

        public int GroupNameReadRequest(int channel, int node, short groupAddress, byte language, int tag)
        {
            sResult = sDinClass.EncodeRdServices(node, 11, new int[] { groupAddress, language });
            return StartRequest(channel, node, sResult, tag);
        }

        public int PtDefReadRequest(int channel, int node, short index, short defIndex, byte language, int tag)
        {
            sResult = sDinClass.EncodeRdServices(node, 12, new int[] { index, defIndex, language });
            return StartRequest(channel, node, sResult, tag);
        }

        public int ProcessData21ReadRequest(int channel, int node, byte mode, short index, int tag)
        {
            sResult = sDinClass.EncodeRdServices(node, 21, new int[] { mode, index });
            return StartRequest(channel, node, sResult, tag);
        }

        public int TextValueReadRequest(int channel, int node, short index, byte subindex, int tag)
        {
            sResult = sDinClass.EncodeRdServices(node, 23, new int[] { index, subindex });
            return StartRequest(channel, node, sResult, tag);
        }
        /// <summary>
        /// The only request that passes a text to the encoder; the list holds just index and
        /// subindex.
        /// </summary>
        public int TextValueWriteRequest(int channel, int node, short index, byte subindex, string text, int tag)
        {
            sResult = sDinClass.EncodeWrServices(node, 23, text, new int[] { index, subindex });
            return StartRequest(channel, node, sResult, tag);
        }

        /// <summary>
        /// Uses the read encoder with service 32; DefaultValSetRequest uses the write encoder with
        /// the same number and list.
        /// </summary>
        public int DefaultValCheckRequest(int channel, int node, short paraAddress, byte paraSet, int tag)
        {
            sResult = sDinClass.EncodeRdServices(node, 32, new int[] { paraAddress, paraSet });
            return StartRequest(channel, node, sResult, tag);
        }

        public int DefaultValCheckRequest(int channel, int node, short paraAddress, bool indirectSet, int tag)
        {
            if (indirectSet)
                sResult = sDinClass.EncodeRdServices(node, 33, new int[] { paraAddress, 1 });
            else
                sResult = sDinClass.EncodeRdServices(node, 33, new int[] { paraAddress, 0 });

            return StartRequest(channel, node, sResult, tag);
        }

        public int DefaultValSetRequest(int channel, int node, short paraAddress, byte paraSet, int tag)
        {
            sResult = sDinClass.EncodeWrServices(node, 32, null, new int[] { paraAddress, paraSet });
            return StartRequest(channel, node, sResult, tag);
        }

        public int DefaultValSetRequest(int channel, int node, short paraAddress, bool indirectSet, int tag)
        {
            if (indirectSet)
                sResult = sDinClass.EncodeWrServices(node, 33, null, new int[] { paraAddress, 1 });
            else
                sResult = sDinClass.EncodeWrServices(node, 33, null, new int[] { paraAddress, 0 });

            return StartRequest(channel, node, sResult, tag);
        }

        /// <summary>
        /// The caller chooses the service, and the parameter list is empty.
        /// </summary>
        public int ProcessDataReadRequest(int channel, int node, int service, int tag)
        {
            sResult = sDinClass.EncodeRdServices(node, service, new int[] { });
            return StartRequest(channel, node, sResult, tag);
        }

        public int ProcessDataWriteRequest(int channel, int node, int service, int tag, params int[] data)
        {
            // The params values go unchanged to the encoder as the write list.
            sResult = sDinClass.EncodeWrServices(node, service, null, data);
            return StartRequest(channel, node, sResult, tag);
        }

        /// <summary>
        /// Maps a result code to a bracketed text; unlisted codes show their number, for example -5
        /// gives "(error code -5)".
        /// </summary>
        public string GetErrText(int errCode)
        {
            string errText = "";
            switch (errCode)
            {
                case ResultCode.errFUCode15: errText = "(retcode 15)"; break; // Code 15 
                case ResultCode.errFUFuncNotPossible: errText = "(function not possible)"; break; // Function not possible   
                case ResultCode.errFUInvalAddr: errText = "(invalid address)"; break; // Invalid address 
                case ResultCode.errFUInvalLng: errText = "(language selection invalid)"; break; // Language selection invalid 
                case ResultCode.errFUInvalSet: errText = "(set selection invalid)"; break; // Set selection invalid 
                case ResultCode.errFUInvalChar: errText = "(invalid character)"; break; // Invalid character 
                case ResultCode.errFUInvalFrame: errText = "(invalid frame)"; break; // Invalid frame 
                case ResultCode.errFUInvalPWord: errText = "(invalid password)"; break; // Invalid password 
                case ResultCode.errFUServUnavail: errText = "(service not available)"; break; // Service not available 
                case ResultCode.errFUBusy: errText = "(device busy)"; break; // Device busy 
                // This code has no wording of its own and shows only its number.
                case ResultCode.errFUBCC: errText = "(retcode 5)"; break;
                case ResultCode.errFUReadOnly: errText = "(parameter read only)"; break; // Parameter read only 
                case ResultCode.errFUInvalData: errText = "(invalid data)"; break; // Invalid data 
                case ResultCode.errFUInvalAddrPW: errText = "(invalid address or password)"; break; // Invalid address or password 
                case ResultCode.errFUNotReady: errText = "(device not ready)"; break; // Device not ready 
                case ResultCode.errNoErr: errText = "(ok)"; break; // Device can process commands 
                case ResultCode.errTimeout: errText = "(timeout)"; break;
                case ResultCode.errChClosed: errText = "(channel closed)"; break;
                case ResultCode.errInvalidResponse: errText = "(invalid response received)"; break;
                case ResultCode.errInvalidInvokeId: errText = "(invalid invoke id)"; break;
                case ResultCode.errInvalidServiceEnc: errText = "(service encoding unsupported)"; break;
                case ResultCode.errInvalidServiceDec: errText = "(service decoding unsupported)"; break;
                case ResultCode.errInvalidProtocol: errText = "(invalid protocol)"; break;
                case ResultCode.errInvalidBCC: errText = "(bcc error)"; break;
                case ResultCode.errChannelLocked: errText = "(channel locked)"; break;
                case ResultCode.errSendingFrame: errText = "(channel does not send)"; break;
                case ResultCode.errServiceParam: errText = "(invalid service parameter)"; break;
                case ResultCode.errException: errText = "(exception caught)"; break;
                default: errText = "(error code " + errCode.ToString() + ")"; break;
            }
            return errText;
        }

        /// <summary>
        /// Starts a new service. Any response will call ServiceResponse in the
        /// callback function
        /// </summary>
        /// <param name="channelId">Channel to be used</param>
        /// <param name="node">Line address of device</param>
        /// <param name="sr">Prepared service frame structure</param>
        /// <param name="tag">User data to refer to later</param>
        /// <returns>error or transaction id</returns>
        private int StartRequest(int channelId, int node, ServResult sr, int tag)
        {
            // Unknown handles and handles being closed get -1 without a queued entry.
            ChannelObject cho = GetChannelObject(channelId);
            if (cho == null)
                return -1;
            if (cho.closing)
                return -1;
            IAldarioComChannel chp = cho.comCh;

            ReqEntry rse = new ReqEntry();

            rse.iid = sr.reference;
            rse.service = sr.service;
            rse.write = sr.write;
            rse.channelId = channelId;
            rse.node = node;
            rse.tag = tag;
            // An encoder error stays as the result; StartFromQueue then leaves the entry pending
            // unsent, and TimerMethod reports it on its next pass.
            rse.result = sr.errCode;
            rse.resultText = sr.errText;
            rse.transactionId = System.Threading.Interlocked.Increment(ref transactionId);
            // On wrap the id restarts at 1, so ids stay positive and -1 keeps meaning failure.
            if (rse.transactionId < 0)
                rse.transactionId = transactionId = 1;
            rse.txbuf = sr.buf;
            rse.txlen = sr.bufLen;
            rse.channel = chp;

            // A request from a handle other than the lock holder is still queued and gets an id,
            // but its errChannelLocked result makes it reported through ServiceResponse without
            // being sent.
            if (chp.LockedFrom > 0)
            {
                if (chp.LockedFrom != channelId)
                    rse.result = ResultCode.errChannelLocked;
            }
            try
            {
                // The queue lock orders this with the StartFromQueue calls from TimerMethod,
                // OnResponseReceived and CloseChannel.
                lock (chp.Queue)
                {
                    if (chp.Busy)
                    {
                        // A full queue (100 entries on lines built by ComUDP) drops the request
                        // and returns -1; no callback follows.
                        if (chp.Queue.Write(rse) < 0)
                        {
                            return -1;
                        }
                   }
                    else
                    {
                        // Even when idle the entry goes through the queue, so an entry already
                        // waiting is read before this one.
                        chp.Queue.Write(rse);
                        StartFromQueue(chp);
                    }
                }
            }
            catch (Exception e)
            {
                // errException marks the text as exception text, which TimerMethod and
                // OnResponseReceived do not replace with GetErrText.
                rse.result = ResultCode.errException;
                rse.resultText = e.ToString();
            }
            return rse.transactionId;
        }

        /// <summary>
        /// Checks for requests in queue and starts processing a queue entry
        /// </summary>
        /// <param name="chp">Line whose queue is served</param>
        private void StartFromQueue(IAldarioComChannel chp)
        {
            // Callers hold the queue lock. Busy and PendRsp are cleared first, so an empty queue
            // leaves the line idle; entries of handles no longer listed are read and thrown away.
            ReqEntry rse;

            chp.Busy = false;
            chp.PendRsp = null;
            while (true)
            {
                rse = (ReqEntry)chp.Queue.Read();

                if (rse == null)
                {
                    return; // queue is empty
                }

                if (GetChannelObject(rse.channelId) == null)
                    continue;   // throw away no longer existing channel entry

                // The send time is stamped before any early return, so the timeout also runs for
                // entries that are not sent.
                rse.requestSendTick = Stopwatch.GetTimestamp();
                chp.Busy = true;
                chp.PendRsp = rse;
                // An entry that already has a result, such as errChannelLocked or an encoder
                // error, stays pending unsent; TimerMethod sees the non-zero result on its next
                // pass and reports it.
                if (chp.PendRsp.result != 0)
                {
                    return;
                }

                // clear reception queue
                chp.ClearRx();
                // SendBytes also starts the receive for the reply; a failure sets errSendingFrame,
                // which TimerMethod then reports like any other result.
                if (chp.SendBytes(rse.txbuf, rse.txlen) <= 0)
                {
                    chp.PendRsp.result = ResultCode.errSendingFrame;
                }
                return;
            }
        }

        /// <summary>
        /// Get a channel object
        /// </summary>
        public IAldarioComChannel GetComObject(int channelId)
        {
            // Returns the line behind a handle, or null for an unknown handle; several handles can
            // return the same line.
            ChannelObject cho = GetChannelObject(channelId);
            if (cho == null)
                return null;
            return cho.comCh;
        }

        /// <summary>
        /// Get internal channel data object
        /// </summary>
        private ChannelObject GetChannelObject(int channelId)
        {
            // Linear search under the list lock; handles marked closing are still found until
            // CloseChannel removes them.
            ChannelObject cho;
            lock (channelObjects)
            {
                for (int i = 0; i < channelObjects.Count; i++)
                {
                    cho = (ChannelObject)channelObjects[i];
                    if (cho.channelId == channelId)
                    {
                        return cho;
                    }
                }
            }
            return null;
        }

        #region TIMER
        private void TimerMethod()
        {
            // Reports pending entries that end without a reply: timeouts and entries whose result
            // was set before or at sending. Each line is checked under the same lock
            // OnResponseReceived holds, so a reply and a timeout for one entry are not both
            // processed; whichever runs second finds PendRsp changed.
            IAldarioComChannel chp;
            ReqEntry rse;
            ChannelObject cho;
            object[] chos;

            // The walk goes over a copy, as callers may open and close channels meanwhile.
            lock (channelObjects)
                chos = channelObjects.ToArray();
            for (int j = 0; j < chos.Length; j++)
            {
                cho = (ChannelObject)chos[j];

                if (cho.closing)
                    continue;
                chp = cho.comCh;
                lock (chp)
                {
                    if (chp.Busy)
                    {
                        rse = chp.PendRsp;
                        if (rse == null)
                            continue;
                        // A shared line is checked once per handle, but only the handle owning the
                        // pending entry reports it.
                        if (rse.channelId != cho.channelId)
                            continue;
                        // Example: at a Stopwatch frequency of 10,000,000 and a 500 ms timeout,
                        // TimeoutTicks is 5,000,000, so the entry times out once more than half a
                        // second has passed since StartFromQueue stamped it. A result set earlier
                        // is kept.
                        if (Stopwatch.GetTimestamp() - rse.requestSendTick > chp.TimeoutTicks)
                        {
                            if (rse.result == 0)
                            {
                                rse.result = ResultCode.errTimeout;
                            }
                        }
                        if (rse.result == 0)
                        {
                            continue;
                        }
                        // Exception text is kept; other results get their GetErrText wording.
                        if (rse.result != ResultCode.errException)
                        {
                            rse.resultText = GetErrText(rse.result);
                        }

                        lock (chp.Queue)
                        {
                            // The next entry starts before the callback, so the line is busy again
                            // while the application handles this result.
                            StartFromQueue(chp);
                        }

                        // Timer reports carry an empty text and no decoded data.
                        cho.callback.ServiceResponse(rse, "", null);
                    }
                }
            }
        }
        #endregion

        #region Response
        /// <summary>
        /// Called from the receive thread of the line. It checks the reply against the pending
        /// request, decodes read values, starts the next queued request and reports the result. It
        /// returns the count of leading bytes used, all of them when no request waits, or -1 when
        /// that count is not known.
        /// </summary>
        private int OnResponseReceived(CallbackResult sr)
        {
            int[] data = null;
            ChannelObject cho;
            string text = "";
            int result, usedLength = -1;
            ReqEntry rse;
            IAldarioComChannel chp;

            chp = sr.comCh;

            rse = chp.PendRsp;
            // With no pending request the whole frame counts as used, so ComSerial drops it.
            if (rse == null)
                return sr.bufLen;
            if (!chp.Busy)
                return sr.bufLen;

            // The handle comes from the pending entry, not from the line, since one line can serve
            // several handles.
            cho = GetChannelObject(rse.channelId);
            if (cho == null)
                return sr.bufLen; // channel was closed
            if (cho.closing)
                return sr.bufLen;

            // Same line lock as TimerMethod.
            lock (cho.comCh)
            {
                // The timer may have ended this request while the lock was waited for.
                if (chp.PendRsp != rse)
                    return sr.bufLen;
                if (rse.write)
                {
                    // A negative check result, such as a reference or service conflict, means this
                    // frame is not the reply: a zero-length SendBytes starts a new receive, since
                    // ComUDP does not restart one after delivering a frame, and the request stays
                    // pending until a reply or the timeout.
                    result = sDinClass.CheckWrResponse(ref sr.buf, sr.bufLen, rse.service, rse.iid, ref usedLength);
                    if (result < 0)
                    {
                        cho.comCh.SendBytes(new byte[0], 0);
                        return usedLength;
                    }
                }
                else
                {
                    result = sDinClass.CheckRdResponse(ref sr.buf, sr.bufLen, rse.service, rse.iid, ref usedLength);
                    if (result < 0)
                    {
                        cho.comCh.SendBytes(new byte[0], 0);
                        return usedLength;
                    }
                    // Values are decoded only for a 0 result; decoding can change the result and
                    // the text and sets how many bytes were used.
                    if (result == 0)
                    {
                        data = sDinClass.DecodeRdValues(sr.buf, sr.bufLen, rse.service, ref text, ref result, ref usedLength);
                    }
                }
                // Any result of 0 or above ends the request, including non-zero codes from the
                // check.
                rse.result = result;
                lock (cho.comCh.Queue)
                {
                    // The next entry starts before the callback, as in TimerMethod.
                    StartFromQueue(cho.comCh);
                }
                if (rse.result != ResultCode.errException)
                {
                    rse.resultText = GetErrText(rse.result);
                }
                // The callback runs on the receive thread with the line lock held, so TimerMethod
                // waits on this line until it returns.
                cho.callback.ServiceResponse(rse, text, data);
            }
            // Stays -1 if the Din66019II calls left it unchanged.
            return usedLength;
        }
        #endregion
    }
}
