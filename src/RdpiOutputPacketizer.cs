/*
 * Turns queued output packets into lists of 32-bit words and hands each list to the traffic
 * server's SendNext. The constructor starts a background thread that runs ProcessRdpiOutQueue.
 * That thread blocks on a semaphore shared with the output queue, drains the queue and dispatches
 * by packet class. Discovery and signal packets are encoded and sent inline on that thread, while
 * write-back packets go to the DALCORE thread pool and are streamed by EncodeAndSendWBStream.
 * Headers are packed by the _Encode helpers, which check each value against its field's bit width
 * and throw RdpiOutputPacketizerException when it does not fit.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using log4net;
using System.Diagnostics;

using Intel.DAL.Services.Rdpi.Private.Common.Impl;
using Intel.DAL.Services.Rdpi.Private.TrafficServer.Impl;
using Intel.DAL.ResourcePools;

using Intel.DAL.Common.Utils;

namespace Intel.DAL.Services.Rdpi.Private.Packetizers.Impl {
    /// <summary>
    /// This class implements the top level functionality of the output manager.
    /// Creates the necessary packets and deliveres them to the client.
    /// </summary>
    public class RdpiOutputPacketizer {

        #region consts
        private static readonly ILog _logger = LogManager
            .GetLogger(typeof(RdpiOutputPacketizer));

        /// <summary>
        /// Single-word array appended as the last element of signal and write-back output; the same
        /// value is written literally as the last word of discovery packets. One shared instance
        /// goes into every list.
        /// </summary>
        private static readonly uint[] _finalizer = {0x29303329u};

        /// <summary>
        /// Each MAX_ value is the largest number its field can hold, 2^Size - 1; for example, a
        /// 16-bit field gives 65535 and a 4-bit field gives 15. The _Encode helpers compare against
        /// these limits before setting a field.
        /// </summary>
        private readonly int MAX_TSUB_LENGTH = (1 << RDPIPrivateDefs.Packetizers.OutputFields.LENGTH.Size)
                                             - 1;
        private readonly int MAX_COREID = (1 << RDPIPrivateDefs.Packetizers.OutputFields.COREID.Size) - 1;
        private readonly int MAX_TSUB_TYPE = (1 << RDPIPrivateDefs.Packetizers.OutputFields.TSUB_TYPE.Size) - 1;
        private readonly int MAX_TSUBID = (1 << RDPIPrivateDefs.Packetizers.OutputFields.TSUBID.Size) - 1;
        private readonly int MAX_TSUB_PODID = (1 << RDPIPrivateDefs.Packetizers.OutputFields.TSUB_PODID.Size) -
                                             1;
        private readonly int MAX_TASKID = (1 << RDPIPrivateDefs.Packetizers.OutputFields.TASKID.Size) - 1;
        private readonly int MAX_JOBID = (1 << RDPIPrivateDefs.Packetizers.OutputFields.JOBID.Size) - 1;

        /// <summary>
        /// Words of pod description after the tsub header: the vendor/pod-type word plus physical
        /// ID, link type, FPGA version, board IPN, driver version and server capabilities. It is
        /// also the fixed part of the discovery tsub length.
        /// </summary>
        private const int POD_INFO_LENGTH = 7;

        /// <summary>
        /// Named logger in the "PublicLogging" repository, used for job timing lines keyed by job
        /// and task in hex.
        /// </summary>
        private readonly ILog _publicJobPerfLogger = LogManager.GetLogger("PublicLogging",
                                                                         "Intel.DAL.JobPerformance");

        private readonly ILog _publicHangDebugLogger = LogManager.GetLogger("PublicLogging",
                                                                  "Intel.DAL.HangDebug");

        /// <summary>
        /// Written as the first word of every discovery, pod-connect and pod-disconnect packet, in
        /// place of the encoded job and task IDs.
        /// </summary>
        uint DiscoveryJobTask = 0xffff0000;
        #endregion

        #region members
        private readonly IRdpiTrafficServer _rdpiServer;

        /// <summary>
        /// Holds packets from SendOutputPacket until the queue thread takes them; it is constructed
        /// with _queueReady.
        /// </summary>
        private RdpiOutQueue _outputQueue;
        /// <summary>
        /// Starts at count 0, so the queue thread blocks until something releases it.
        /// </summary>
        private Semaphore _queueReady;

        /// <summary>
        /// Runs EncodeAndSendWBStream so a long write-back stream does not hold up the queue
        /// thread.
        /// </summary>
        private NamedThreadPool _coreThreadPool;        
        #endregion

        /// <summary>
        /// Starting the queue thread here means packets can be queued and processed as soon as
        /// construction returns. The thread loops forever, and because it is a background thread it
        /// does not keep the process alive.
        /// </summary>
        public RdpiOutputPacketizer(IRdpiTrafficServer server) {
            _rdpiServer = server;

            // Create semaphore with int.MaxValue as the possible concurrent access count
            // We will not be doing multiple releases, but according the the interface, this field is required,
            // and we don't want to cause an error that way.

            _queueReady = new Semaphore(0, Int32.MaxValue);

            // Create our queue. This is the queue that manages QA triggered traffic, and triggers for our rdpi client, e.g. 
            // DHW, DHD, etc.
            _outputQueue = new RdpiOutQueue(_queueReady);


            // Gets the shared pool by name and asks for at least four workers before any
            // write-back packet is queued to it.
            _coreThreadPool = ThreadManager.GetNamedThreadPool("DALCORE");
            _coreThreadPool.RequestMinCapacity(4);

            Thread outputQueueThread = new Thread(ProcessRdpiOutQueue) { Name = "ProcessRdpiOutQueue", IsBackground = true };
            outputQueueThread.Start();
        }

        /// <summary>
        /// Used to send a new Output Packet
        /// </summary>
        /// <param name="outputPacket"></param>
        public void SendOutputPacket( IOutputPacket outputPacket ) {
            // Returns once the packet is queued; encoding and sending happen later on the queue
            // thread, or on a pool thread for write-back packets.
            _outputQueue.Enqueue(outputPacket);
        }

        /// <summary>
        /// Is started as a new thread. Monitors the queue and encodes and sends the packets it receives.
        /// Uses a Semaphore to block until there is data in the queue.
        /// </summary>
        internal void ProcessRdpiOutQueue() {
            // Wakes once per semaphore signal, then empties the queue before waiting again. A
            // signal that arrives while items are being drained makes the next wait return at
            // once, and the inner loop then finds the queue empty.
            while (true) {
                // Blocks until _queueReady is released.
                _queueReady.WaitOne();

                // We have to mange the locking ourselves because the caller may have multiple items in the queue
                // and we don't want them falling out.
                while (RdpiOutQueue._packetQueue.Count > 0) {
                    // The try sits inside the drain loop, so a packet that throws is logged and
                    // skipped and the loop moves on to the next packet.
                    try {
                        // This call will block until the lock is acquired on the queue.
                        IOutputPacket packet = _outputQueue.Dequeue();

                        //determine if we got a status packet or a writeback packet
                        if (packet is DiscoveryOutputPacket) {
                            // Discovery packets are split by tsub type into the three discovery
                            // encoders; any other tsub type lands in the throw below and is only
                            // logged.
                            if (packet.TsubType == eOutputTsubType.PodConnected)
                            {
                                EncodeAndSendPodConnect((DiscoveryOutputPacket)packet);
                            }
                            else if (packet.TsubType == eOutputTsubType.PodDisconnected)
                            {
                                EncodeAndSendPodDisconnect((DiscoveryOutputPacket)packet);
                            }
                            else if (packet.TsubType == eOutputTsubType.PodDiscovery)
                            {
                                EncodeAndSendDiscoveryPacket((DiscoveryOutputPacket)packet);
                            }
                            else
                            {
                                throw new RdpiOutputPacketizerException("Unknown discovery type for Output Packet.");
                            }
                        } else if (packet is SignalOutputPacket) {
                            _logger.InfoFormat("Started encoding status output packet. Job {0} Task {1} Pod {2} Tsub Type {3}",
                                               packet.JobId, packet.TaskId, packet.PodId, packet.TsubType);
                            // Runs synchronously, so signal packets leave in queue order and a
                            // heartbeat's delay also holds back every later packet.
                            EncodeAndSendPayload((SignalOutputPacket) packet);
                        } else if (packet is WBOutputPacket) {
                            _logger.InfoFormat("Queueing ThreadPool to encode and send WB data. Job {0} Task {1} Pod {2} Tsub Type {3}",
                                                packet.JobId, packet.TaskId, packet.PodId, packet.TsubType);
                            _logger.InfoFormat("Queueing ThreadPool to encode and send WB data. Job {0} Task {1} Pod {2} Tsub Type {3}",
                                                packet.JobId, packet.TaskId, packet.PodId, packet.TsubType);
                            // Write-back encoding runs on a pool thread, so its SendNext calls can
                            // interleave with packets this loop processes afterwards.
                            _coreThreadPool.QueueUserWorkItem(EncodeAndSendWBStream, packet);
                        }
                    } catch (Exception ex) {
                        // Only the message is logged, not the stack trace or the packet's IDs.
                        _logger.Error("Exception caught in ProcessRdpiOutQueue thread: " + ex.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Builds one list of words: the two-word header, then the payload if there is one, then
        /// the finalizer. All of it goes out in a single SendNext call. Range errors from the
        /// encoders propagate to the queue loop's catch, and nothing is sent for that packet.
        /// </summary>
        internal void EncodeAndSendPayload( SignalOutputPacket outputPacket ) {
            uint podId = outputPacket.PodId;
            uint jobId = outputPacket.JobId;
            uint taskId = outputPacket.TaskId;
            eOutputTsubType outputTsubType = outputPacket.TsubType;
            uint[] payload = outputPacket.PayloadData;
            List<uint[]> outputList = new List<uint[]>();

            uint[] rawHeader = new uint[2]; // 2 dwords required to encode the header.

            // Encode the job info onto the first word.
            _EncodeJobId(jobId, ref rawHeader[0]);
            _EncodeTaskId(taskId, ref rawHeader[0]);

            // Encode the tsub header information onto the second word.
            byte tsubId = 0;
            // TLEN counts the words after the header minus one. A 4-word payload encodes 3, a
            // 1-word payload encodes 0, and a null payload encodes -1, meaning no words follow.
            int length = payload == null ? -1 : payload.Length - 1; // We subtract one because encoding 0 in TLEN means the tsub is 1 dword long.

            _EncodeTsubHeader(podId, tsubId, outputTsubType, length, ref rawHeader[1]);
            outputList.Add(rawHeader);
            
            // Only add the payload if it exists. Zero length payloads are allowed (e.g. end WB or heart beat --> currently different tsub type)
            if (payload != null) {
                outputList.Add(payload);              
            }

            // The finalizer closes the packet after the header and any payload; a 4-word payload
            // gives 2 + 4 + 1 = 7 words in all.
            outputList.Add(_finalizer);

            // Heartbeats wait 200 ms on the calling thread before they are sent.
            if (outputPacket.TsubType == eOutputTsubType.Heartbeat) {
                Thread.Sleep(200);
            }

            // Job 1 is left out of the performance log.
            if (outputPacket.JobId != 1) // Don't log for the initilization job.  Its never going to finish.
            {
                _publicJobPerfLogger.InfoFormat("{0:x4}_{1:x4}: {3} :RdpiOutputPacketizer: Sending {2} signal to RdpiClient",
                                            outputPacket.JobId, outputPacket.TaskId, outputPacket.TsubType, Stopwatch.GetTimestamp());
            }
            // The whole packet is handed over in one call, as a list of word arrays in order.
            _rdpiServer.SendNext(outputList);
            _logger.InfoFormat(
                "Sent {0} dwords of payload to RdpiServer. Plus a header and finalizer dwords. Job {1} Task {2} Pod {3} Output Tsub Type {4}", length, jobId, taskId, podId, outputTsubType);
        }

        /// <summary>
        /// Returns a new two-word header: word 0 carries the job and task IDs and word 1 the pod
        /// ID, tsub ID, tsub type and length. It throws if any value exceeds its field.
        /// </summary>
        internal uint[] GetHeader(uint jobId, uint taskId, uint podId, byte tsubId, eOutputTsubType outputTsubType, int length) {
            uint[] tsubHeader = new uint[2];

            // Encode the job info onto the first word.
            _EncodeJobId(jobId, ref tsubHeader[0]);
            _EncodeTaskId(taskId, ref tsubHeader[0]);

            // Encode the tsub header information onto the second word.

            _EncodeTsubHeader(podId, tsubId, outputTsubType, length, ref tsubHeader[1]);
            return tsubHeader;
        }

        /// <summary>
        /// Encodes a WB stream chunk by chunk and sends it to the RdpiServer.
        /// </summary>
        /// <param name="obj"></param>
        internal void EncodeAndSendWBStream(object obj) {
            // Runs on a DALCORE pool thread. It reads the stream until Read returns null or, for a
            // sized stream, until exactly MaxDataAvailableSize words have been read. Each read
            // becomes one or more header/data pairs sent by its own SendNext call, and a final
            // call carries the finalizer. Any exception ends the stream, is logged with the pod,
            // job and task, and leaves the finalizer unsent.
            WBOutputPacket outputPacket = (WBOutputPacket) obj;
            uint podId = outputPacket.PodId;
            uint jobId = outputPacket.JobId;
            uint taskId = outputPacket.TaskId;
            eOutputTsubType outputTsubType = outputPacket.TsubType;
            IDataStream DataStream = outputPacket.Stream;

            try {
                {
                    // A null MaxDataAvailableSize marks an unbounded stream, which ends only when
                    // Read returns null.
                    bool infiniteStream = (DataStream.MaxDataAvailableSize == null);
                    _logger.InfoFormat("Max Data Available for WB Stream is {0}. Job {1} Task {2} Pod {3} Output Tsub Type {4}",
                                       DataStream.MaxDataAvailableSize, jobId, taskId, podId, outputTsubType);

                    Nullable<long> maxDataAvailableSize = DataStream.MaxDataAvailableSize;
                    long accumulatedDwords = 0;
                    uint[] dataPayload = null;

                    byte tsubId = 0;
                    List<uint[]> outputList = new List<uint[]>();
                    // Get a list of the streams chunks. WB only cares about the data content, not any type of header.
                    // Note that this function could adapt per chunk, so this protocol might change.
                    while (true) {
                        // Each read yields one chunk of words; null means the stream has ended.
                        dataPayload = DataStream.Read();

                        // An end-of-stream header of length -1 goes into the list, which is still
                        // empty here after the previous Clear. It is then sent together with the
                        // finalizer after the loop.
                        if (dataPayload == null) {
                            // End of stream: the header carries length -1, as no words follow it.
                            outputList.Add(GetHeader(jobId, taskId, podId, tsubId, outputTsubType, -1));
                            _logger.InfoFormat(
                                "Reached end of {4} DataStream. Job: 0x{0:X} Task: 0x{1:X} Pod: {2} Output Tsub Type: {3}",
                                jobId,taskId,podId,outputTsubType,infiniteStream ? "infinite" : "finite");
                            break;
                        }

                        int dataLength = dataPayload.Length;
                        _publicHangDebugLogger.InfoFormat("{0:X4}_{1:X4}: RdpiServer: {2} dwords read from HI datastream",
                                                   jobId, taskId, dataLength);
                        _publicJobPerfLogger.InfoFormat(
                            "{0:x4}_{1:x4}: RdpiOutputPacketizer: Received writeback data from HI of {2} dwords",
                            outputPacket.JobId, outputPacket.TaskId, dataLength);
                        _logger.DebugFormat("DataStream writeback size is is {0}", dataLength);
                        // Reads longer than the length field allows are cut into chunks of at most
                        // MAX_TSUB_LENGTH words. With a limit of 65535 and 150000 words, the
                        // chunks are 65535, 65535 and 18930 words, with lengths 65534, 65534 and
                        // 18929 and tsub IDs 0, 1 and 2.
                        if (dataLength > MAX_TSUB_LENGTH)
                        {
                            int totalData = dataPayload.Length;
                            int jStart = 0;
                            int remainingUnsentData = totalData;
                            while (jStart < totalData)
                            {
                                int currentDataChunkCount = remainingUnsentData > MAX_TSUB_LENGTH ? MAX_TSUB_LENGTH : remainingUnsentData;
                                uint[] dataChunk = new uint[currentDataChunkCount];
                                Array.Copy(dataPayload, jStart, dataChunk, 0, currentDataChunkCount);
                                outputList.Add(GetHeader(jobId, taskId, podId, tsubId, outputTsubType, currentDataChunkCount - 1));
                                outputList.Add(dataChunk);
                                // tsubId advances only for split reads and carries over between
                                // reads. Once it passes MAX_TSUBID, the next GetHeader throws and
                                // the stream stops.
                                tsubId++;

                                remainingUnsentData = remainingUnsentData - currentDataChunkCount;
            
                                jStart+=currentDataChunkCount;
                            }
                        }
                        else
                        {
                            // A read of up to MAX_TSUB_LENGTH words goes out as one tsub with
                            // length dataLength - 1 under the current tsubId.
                            outputList.Add(GetHeader(jobId, taskId, podId, tsubId, outputTsubType, dataLength - 1));
                            outputList.Add(dataPayload);
                        }

                        // Compared against MaxDataAvailableSize, which is in words as well.
                        accumulatedDwords += dataLength;

                        _logger.InfoFormat("Read {0} DataStream. Job: 0x{1:X} Task: 0x{2:X} Pod: {3} Output Tsub Type: {4}", dataPayload.Length, jobId, taskId, podId, outputTsubType);
                        // A sized stream that returns more words than it declared is stopped with
                        // an exception, which the catch below logs.
                        if (!infiniteStream && accumulatedDwords > maxDataAvailableSize) {
                            throw (new RdpiOutputPacketizerException("IDataStream provides excess data"));
                        }
                        // On reaching exactly the declared size, the loop exits before this read
                        // is sent. The current data then goes out together with the finalizer in
                        // one call, and no -1 end header is added.
                        if (!infiniteStream && accumulatedDwords == maxDataAvailableSize) {
                            break;
                        }

                        _publicJobPerfLogger.InfoFormat("{0:x4}_{1:x4}: RdpiOutputPacketizer: Sending RdpiClient {2} writeback payloads",
                                                outputPacket.JobId, outputPacket.TaskId, outputList.Count);
                        _publicHangDebugLogger.InfoFormat("{0:X4}_{1:X4}: RdpiServer: {2} dwords of wb sent to JE, {3}. TotalAccumulatedForTask {4}",
                                                   jobId, taskId, dataPayload.Length, outputTsubType, accumulatedDwords);
                        // Sends this read's headers and data.
                        _rdpiServer.SendNext(outputList);
                        _logger.InfoFormat(
                            "Sent {0} WB dwords to RdpiServer. Job: 0x{1:X} Task: 0x{2:X} Pod: {3} Output Tsub Type: {4}", accumulatedDwords, jobId, taskId, podId, outputTsubType);
                        if (_logger.IsDebugEnabled) {
                            if (outputTsubType == eOutputTsubType.HIssueCoverageData || outputTsubType == eOutputTsubType.CoverageData) {
                                foreach (uint num in dataPayload)
                                {
                                    _logger.InfoFormat("0x{0:x8}", num);
                                }
                            }
                        }
                        // Emptied so each SendNext carries only one read's words, and so the final
                        // call after the loop holds only what was added after the last send.
                        outputList.Clear();
                    }
                    
                    // Finalize the packet.
                    outputList.Add(_finalizer);

                    // The count includes the finalizer array.
                    _publicJobPerfLogger.InfoFormat("{0:x4}_{1:x4}: RdpiOutputPacketizer: Sending RdpiClient {2} writeback payloads, one of which is the wb fence",
                                            outputPacket.JobId, outputPacket.TaskId, outputList.Count);
                    _rdpiServer.SendNext(outputList);
                    _logger.InfoFormat(
                        "Sent {0} WB dwords to RdpiServer.Job: 0x{1:X} Task: 0x{2:X} Pod: {3} Output Tsub Type: {4}", accumulatedDwords, jobId, taskId, podId, outputTsubType);
                    _publicHangDebugLogger.InfoFormat("{0:X4}_{1:X4}: RdpiServer: Total {2} WB dwords to JE", jobId, taskId, accumulatedDwords);
                    if (_logger.IsDebugEnabled) {
                        // dataPayload is null here when the stream ended through a null read, and
                        // holds the last read when it ended by reaching the declared size.
                        if (outputTsubType == eOutputTsubType.HIssueCoverageData && dataPayload!=null) {
                            foreach (uint num in dataPayload)
                            {
                                _logger.InfoFormat("0x{0:x}", num);
                            }  
                        }
                    }
                    
                    _logger.InfoFormat(
                        "Sent {0} WB dwords to RdpiServer. Plus a header and finalizer dwords. Job: {1} Task: {2} Pod: {3} Output Tsub Type: {4}", accumulatedDwords, jobId, taskId, podId, outputTsubType);
                }
            } catch (Exception e)
            {
                // The name is built only for the log line.
                String ThreadName = String.Format("EncodeAndSendWBStream_Pod:{0}_Job:{1}_Task:{2}", outputPacket.PodId, outputPacket.JobId, outputPacket.TaskId);
                _logger.ErrorFormat("Exception caught in {0} thread: " + e.Message, ThreadName);
            }
        }

        /// <summary>
        /// Builds one flat array with a record per pod and sends it in a single call. Each record
        /// is DiscoveryJobTask, a PodConnected tsub header, the pod description words and a copy of
        /// the builder capabilities, and the array ends with the finalizer. With no pods, it sends
        /// just DiscoveryJobTask followed by the finalizer.
        /// </summary>
        internal void EncodeAndSendDiscoveryPacket( DiscoveryOutputPacket outputPacket ) {
            if (outputPacket.BuilderCapabilities == null) {
                throw new RdpiOutputPacketizerException(
                    "Builder Capabilities array is null while trying to send a Pod Discovery message.");
            }

            List<uint[]> rawPacket = new List<uint[]>();
            uint[] builderCapabilities = outputPacket.BuilderCapabilities;

            int podLen = outputPacket.XdpaPods.Length;
            int noSimics;
            // noSimics acts as a flag: 1 when the pod list is empty, 0 otherwise.
            if (podLen == 0) {
                noSimics = 1;
            } else {
                noSimics = 0;
            }
            // Each pod takes 2 + POD_INFO_LENGTH + capability words, plus one finalizer word at
            // the end. For 2 pods with 3 capabilities, that is 2 * (9 + 3) + 1 = 25 words, and the
            // finalizer lands at index 24.
            uint[] simicsDiscoveryPacket = new uint[noSimics != 0 ? 2 : podLen + (podLen * POD_INFO_LENGTH) + podLen + (builderCapabilities.Length * podLen) + 1];
            
            if (noSimics != 0) {
                simicsDiscoveryPacket[0] = DiscoveryJobTask;
            } else {
                byte tsubId = 0;
                // The tsub covers the pod description and capabilities; with 3 capabilities, it
                // encodes 7 + 3 - 1 = 9.
                int length = POD_INFO_LENGTH + outputPacket.BuilderCapabilities.Length - 1; // We subtract one because encoding 0 in TLEN means the tsub is 1 dword long.

    
                int writeOffset = 0;
                foreach (RdpiPod pod in outputPacket.XdpaPods) {
                    simicsDiscoveryPacket[writeOffset] = DiscoveryJobTask;
                    writeOffset++;

                    // Tsub IDs count up per pod from 0. A pod list longer than MAX_TSUBID + 1
                    // throws here, and the exception reaches the queue loop's catch.
                    _EncodeTsubHeader(pod.LogicalId, tsubId, eOutputTsubType.PodConnected, length, ref simicsDiscoveryPacket[writeOffset]);
                    writeOffset++;

                    _EncodeVendorAndPodType(pod.PodType, pod.VendorID, ref simicsDiscoveryPacket[writeOffset]);
                    writeOffset++;

                    simicsDiscoveryPacket[writeOffset] = pod.PhysicalId;
                    writeOffset++;

                    simicsDiscoveryPacket[writeOffset] = pod.LinkType;
                    writeOffset++;

                    simicsDiscoveryPacket[writeOffset] = pod.FPGAVersion;
                    writeOffset++;

                    simicsDiscoveryPacket[writeOffset] = pod.BoardIpn;
                    writeOffset++;

                    //qa changed so driver version is expected after BoardIpn
                    simicsDiscoveryPacket[writeOffset] = pod.DriverVersion;
                    writeOffset++;

                    simicsDiscoveryPacket[writeOffset] = pod.ServerCapabilities;
                    writeOffset++;

                    // Finally encode the builder capabilities.

                    Array.Copy(outputPacket.BuilderCapabilities, 0, simicsDiscoveryPacket, writeOffset, outputPacket.BuilderCapabilities.Length);
                    // writeOffset now points at the next pod's DiscoveryJobTask word, or at the
                    // finalizer slot after the last pod.
                    writeOffset += outputPacket.BuilderCapabilities.Length;

                    tsubId++;
                }
            }
            
            // The last slot is the finalizer in both layouts.
            simicsDiscoveryPacket[simicsDiscoveryPacket.Length - 1] = 0x29303329u;

            rawPacket.Add(simicsDiscoveryPacket);
            _logger.DebugFormat("Discovery BCA sent to Client.  There are {0} pods", podLen);
            
            _rdpiServer.SendNext(rawPacket);            
        }

        /// <summary>
        /// Sends a single-pod record for the first entry of XdpaPods, laid out like one pod in a
        /// discovery packet but carrying the packet's own tsub type, followed by the finalizer. An
        /// empty pod list makes the [0] access throw, which the queue loop logs.
        /// </summary>
        internal void EncodeAndSendPodConnect( DiscoveryOutputPacket outputPacket ) {
            if (outputPacket.BuilderCapabilities == null) {
                throw new RdpiOutputPacketizerException(
                    "Builder Capabilities array is null while trying to send a Pod Discovery message.");
            }

            //first pod in discovery packets is the one changing state
            RdpiPod pod = outputPacket.XdpaPods[0];
            uint[] builderCapabilities = outputPacket.BuilderCapabilities;

            // Copied into locals so the word layout below reads in wire order.
            uint logicalPodId = pod.LogicalId;
            uint physicalPodId = pod.PhysicalId;
            uint linkType = pod.LinkType;
            uint podType = pod.PodType;
            uint fpgaVersion = pod.FPGAVersion;
            uint driverVersion = pod.DriverVersion;
            uint boardIpn = pod.BoardIpn;
            
            uint serverCapabilities = pod.ServerCapabilities;
            uint vendorId = pod.VendorID;
            
            eOutputTsubType tsubType = outputPacket.TsubType;

            List<uint[]> simicsDiscoveryPacket = new List<uint[]>();
            // Job/task word, tsub header, pod info, builder capabilities and the finalizer.
            uint[] podPacket = new uint[2 + POD_INFO_LENGTH + outputPacket.BuilderCapabilities.Length + 1];
            int index = 0;

            podPacket[index] = DiscoveryJobTask;
            index++;

            byte TsubId = 0;
            // Same length rule as discovery: with 3 capabilities, 7 + 3 - 1 = 9 words follow the
            // header.
            int length = (POD_INFO_LENGTH + outputPacket.BuilderCapabilities.Length) - 1; // We subtract one because encoding 0 in TLEN means the tsub is 1 dword long.
            _EncodeTsubHeader(logicalPodId, TsubId, tsubType, length, ref podPacket[index]);
            index++;

            _EncodeVendorAndPodType(podType, vendorId, ref podPacket[index]);
            index++;

            podPacket[index] = physicalPodId;
            index++;

            podPacket[index] = linkType;
            index++;

            podPacket[index] = fpgaVersion;
            index++;

            podPacket[index] = boardIpn;
            index++;

            //send driver version
            podPacket[index] = driverVersion;
            index++;

            podPacket[index] = serverCapabilities;
            index++;

            for (int i = 0; i < outputPacket.BuilderCapabilities.Length; i++)
            {
                podPacket[index] = outputPacket.BuilderCapabilities[i];
                index++;
            }
            
            // With 3 capabilities, the array holds 2 + 7 + 3 + 1 = 13 words, and the finalizer
            // goes at index 12.
            podPacket[podPacket.Length - 1] = 0x29303329u;

            simicsDiscoveryPacket.Add(podPacket);
            _logger.Debug("Pod Connected sent to Client");

            _rdpiServer.SendNext(simicsDiscoveryPacket);
        }

        /// <summary>
        /// Sends three words for the first pod in XdpaPods: DiscoveryJobTask, a tsub header with
        /// length -1 (no payload words follow) and the finalizer.
        /// </summary>
        internal void EncodeAndSendPodDisconnect( DiscoveryOutputPacket outputPacket ) {
            //first pod in discovery packets is the one changing state
            uint podId = outputPacket.XdpaPods[0].LogicalId;
            eOutputTsubType tsubType = outputPacket.TsubType;

            List<uint[]> simicsDiscoveryPacket = new List<uint[]>();
            byte TsubId = 0;
            // Fixed size: the job/task word, the header and the finalizer.
            uint[] podPacket = new uint[3];

            podPacket[0] = DiscoveryJobTask;

            // We subtract one because encoding 0 in TLEN means the tsub is 1 dword long.
            _EncodeTsubHeader(podId, TsubId, tsubType, -1, ref podPacket[1]);

            podPacket[2] = 0x29303329u;

            simicsDiscoveryPacket.Add(podPacket);
            _logger.Debug("Pod Disconnected sent to Client");

            _rdpiServer.SendNext(simicsDiscoveryPacket);
        }

        /// <summary>
        /// Packs the vendor ID and pod type into one word and sets the padding field to zero.
        /// </summary>
        private void _EncodeVendorAndPodType( uint podType, uint vendorId, ref uint dword) {
            RDPIPrivateDefs.Packetizers.OutputFields.VendorType.Set(ref dword, vendorId);
            RDPIPrivateDefs.Packetizers.OutputFields.PodType.Set(ref dword, podType);
            RDPIPrivateDefs.Packetizers.OutputFields.ZeroPadding_Last16.Set(ref dword, 0);
        }

        /// <summary>
        /// These encoders set a single field inside a word passed by ref, so several fields can be
        /// packed into the same word by successive calls.
        /// </summary>
        internal void _EncodeJobId( uint jobId, ref uint dword ) {
            if (jobId > MAX_JOBID) {
                throw new RdpiOutputPacketizerException("jobId is too large to be encoded into 16 bits.");
            }

            RDPIPrivateDefs.Packetizers.OutputFields.JOBID.Set(ref dword, jobId); // Encode the number into the DWORD.
        }

        internal void _EncodeTaskId( uint taskId, ref uint dword ) {
            if (taskId > MAX_TASKID) {
                throw new RdpiOutputPacketizerException("taskId is too large to be encoded into 16 bits.");
            }

            RDPIPrivateDefs.Packetizers.OutputFields.TASKID.Set(ref dword, taskId); // Encode the number into the DWORD.
        }

        /// <summary>
        /// Packs all four tsub fields into one word. It throws on the first value that exceeds its
        /// field, leaving the word partly written.
        /// </summary>
        internal void _EncodeTsubHeader( uint podId, byte tsubId, eOutputTsubType outputTsubType, int length, ref uint dword ) {
            _EncodeTsubPodId(podId, ref dword);
            _EncodeTsubId(tsubId, ref dword);
            _EncodeTsubType(outputTsubType, ref dword);
            _EncodeTsubLength(length, ref dword);
        }

        internal void _EncodeTsubPodId( uint podId, ref uint dword ) {
            if (podId > MAX_TSUB_PODID) {
                throw new RdpiOutputPacketizerException("podId value is too large to be encoded into 4 bits.");
            }
            RDPIPrivateDefs.Packetizers.OutputFields.TSUB_PODID.Set(ref dword, podId);
        }

        /// <summary>
        /// byte input, so values above 255 cannot reach the check at all.
        /// </summary>
        internal void _EncodeTsubId( byte tsubId, ref uint dword ) {
            if (tsubId > MAX_TSUBID) {
                throw new RdpiOutputPacketizerException("tsubId value is too large to be encoded into 4 bits.");
            }

            RDPIPrivateDefs.Packetizers.OutputFields.TSUBID.Set(ref dword, tsubId);
        }

        /// <summary>
        /// Compares the enum's underlying int value with the field's maximum.
        /// </summary>
        internal void _EncodeTsubType( eOutputTsubType outputTsubType, ref uint dword) {
            int value = (int)outputTsubType;
            if (value > MAX_TSUB_TYPE) {
                throw new RdpiOutputPacketizerException("tsubType is too large to be encoded into 8 bits.");
            }

            RDPIPrivateDefs.Packetizers.OutputFields.TSUB_TYPE.Set(ref dword, (uint) value);
        }

        /// <summary>
        /// Only the upper bound is checked; -1 is passed for tsubs with no payload words.
        /// </summary>
        internal void _EncodeTsubLength( int tsubLength, ref uint dword) {
            if (tsubLength > MAX_TSUB_LENGTH) {
                throw new RdpiOutputPacketizerException("tsubLength is too large to be encoded into 16 bits.");
            }

            RDPIPrivateDefs.Packetizers.OutputFields.LENGTH.Set(ref dword, (uint) tsubLength);
        }

        /// <summary>
        /// Same check-then-set pattern, for the core ID field.
        /// </summary>
        private void _EncodeCoreId( uint coreId, ref uint dword ) {
            if (coreId > MAX_COREID) {
                throw new RdpiOutputPacketizerException("coreId is too large to be encoded in 4 bits.");
            }

            RDPIPrivateDefs.Packetizers.OutputFields.COREID.Set(ref dword, coreId);
        }
    }


    /// <summary>
    /// Raised by the encoders for out-of-range fields and unknown discovery types. The constructors
    /// pass their arguments straight to RdpiBaseException.
    /// </summary>
    internal class RdpiOutputPacketizerException : RdpiBaseException {
        public RdpiOutputPacketizerException(string message) : base(message) {}
        public RdpiOutputPacketizerException(string message, bool log) : base(message, log) {}
        public RdpiOutputPacketizerException(string message, Type classType) : base(message, classType) {}
    }
}
