/*
 * Splits each dword buffer received from an IRdpiTrafficServer into RdpiPacket objects by running
 * a state machine over the dwords. GetNext pulls a new buffer only when its packet queue is empty.
 * It picks the starting state from the top 16 bits of the first dword and runs _Parse, where a
 * factory-built state object reads each item, then bookkeeping runs and the next state is chosen
 * from the dword that follows. Three fence words and the end of the buffer steer the transitions
 * and decide when a packet is queued. Open job ids and per-job task id lists persist across
 * buffers, so a job opened in one buffer can continue in later ones, and IsBcaSyntaxCorrect runs
 * the same parse as a dry check and restores that shared state afterwards.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Intel.DAL.Services.Rdpi.Private.Common.Impl;
using Intel.DAL.Services.Rdpi.Private.TrafficServer.Impl;
using log4net;

namespace Intel.DAL.Services.Rdpi.Private.Packetizers.Impl
{
    /// <summary>
    /// Keeps all parse state in fields, so one instance parses one buffer at a time; GetNext and
    /// IsBcaSyntaxCorrect both overwrite the same buffer, position, state and current packet
    /// fields.
    /// </summary>
    public class RdpiInputPacketizer : IErrorSubject
    {
        #region Private Variables
        private static readonly ILog _logger = LogManager.GetLogger(typeof(RdpiInputPacketizer));
        /// <summary>
        /// Times each receive-and-parse in GetNext between its Start and Stop calls.
        /// </summary>
        private RdpiStopwatch _stopwatch = new RdpiStopwatch(_logger);
        private readonly ILog _publicJobPerfLogger = LogManager.GetLogger("PublicLogging", "Intel.DAL.JobPerformance");
        /// <summary>
        /// Ids of jobs currently open; starts with the system job id 0xFFFF from Init. GetNext,
        /// CloseJob and _RemoveOpenJobId lock on this list.
        /// </summary>
        private readonly List<UInt32> _openJobIds;
        /// <summary>
        /// Maps each job id to the task ids parsed for it; a parsed job fence removes the entry
        /// together with the open id, and _Parse locks on this dictionary.
        /// </summary>
        private readonly Dictionary<UInt32, List<UInt32>> _jobTaskIds;
        /// <summary>
        /// Values that end an item early; _IsFence checks the dword after each parsed item against
        /// them.
        /// </summary>
        private List<uint?> _fences;
        private readonly IRdpiTrafficServer _rdpiServer;
        private RdpiPacket _prevPacket = new RdpiPacket();
        /// <summary>
        /// Packet being filled; the dword state objects receive it by ref, and bookkeeping queues
        /// it and swaps in a fresh one when a packet ends.
        /// </summary>
        private RdpiPacket _currRdpiPacket;
        /// <summary>
        /// Current buffer, its length, and the position where the item being parsed starts.
        /// </summary>
        private UInt32[] _buffer;
        private UInt32 _bufferSize;
        private UInt32 _currPos;
        /// <summary>
        /// State used to build the next dword state object in _Parse.
        /// </summary>
        private eInputDwordState _currState;
        /// <summary>
        /// Kind of job header that opened the current section; set by every _DetermineJobState call
        /// and read later by the task fence check and task bookkeeping.
        /// </summary>
        private eInputDwordState _currBcaJob;
        /// <summary>
        /// Job id of the current section; null until a job header is parsed, so a prerequisite item
        /// before any header throws.
        /// </summary>
        private UInt16? _currJobId;
        /// <summary>
        /// Dword at the position returned by the last Parse, or null past the end;
        /// _DetermineNextType chooses the next state from it.
        /// </summary>
        private UInt32? _nextDword;
        private Int16 _openJobTaskId;
        /// <summary>
        /// Loop flag for _Parse, cleared only when the next item is the end of the buffer.
        /// </summary>
        private bool _expectingMoreToParse;
        /// <summary>
        /// Whole header dword a system job must equal when a task fence follows it directly; its
        /// top 16 bits, 0xFFFF, are the system job id.
        /// </summary>
        private UInt32 DiscoveryJobTask = 0xFFFF0000;
        private IErrorObserver _errorObserver;
        /// <summary>
        /// Chooses where look-ahead past a fence reads from: _nextDword when true, the buffer at
        /// _currPos + 1 or + 2 when false.
        /// </summary>
        private bool _headerPayloadSeparate;
        /// <summary>
        /// Packets finished but not yet handed out; GetNext drains it before receiving another
        /// buffer.
        /// </summary>
        private Queue<RdpiPacket> _packetQueue;

        #endregion
        #region Public Properties       
        /// <summary>
        /// Returns the live list, not a copy, so callers see and can change the ids the parser
        /// checks against.
        /// </summary>
        public List<UInt32> OpenJobIds { get { return _openJobIds; } }
        #endregion
        
        #region Constructor
        /// <summary>
        /// Logs the stopwatch frequency and whether it is high resolution, builds the empty
        /// collections and seeds them through Init.
        /// </summary>
        public RdpiInputPacketizer(IRdpiTrafficServer server)
        {
            _publicJobPerfLogger.InfoFormat("Stopwatch frequency is {0} and HighRes: {1}", Stopwatch.Frequency, Stopwatch.IsHighResolution);
            _rdpiServer = server;
            _openJobIds = new List<uint>();
            _jobTaskIds = new Dictionary<UInt32, List<UInt32>>();
            _fences = new List<uint?>();
            _packetQueue = new Queue<RdpiPacket>();
            _headerPayloadSeparate = false;
            Init();
        }

        #endregion

        #region Public Methods
        public void Start() { }

        /// <summary>
        /// Seeds the system job id as already open and registers the fence words.
        /// </summary>
        private void Init()
        {
            _openJobIds.Add(0xFFFF);
            _fences.Add(0x29333029);
            _fences.Add(0x29333129);
            _fences.Add(0x29333229);
            // Null stands for "no dword", which _GetIndex returns past the end, so running out of
            // data is handled as one more fence that _HandleNextIsFence maps to EOF.
            _fences.Add(null);
        }

        /// <summary>
        /// Hands out one packet per call. A buffer can yield several packets; they wait in the
        /// queue, and a new buffer is received only once it is empty. Returns null when RecvNext
        /// gives null, and the received buffer must hold at least one dword because the first is
        /// read before parsing.
        /// </summary>
        public virtual RdpiPacket GetNext()
        {
            try
            {
                RdpiPacket packet = null;
                if (_packetQueue.Count == 0)
                {
                    _stopwatch.Start();
                    _buffer = _rdpiServer.RecvNext();
                    if (_buffer != null)
                    {
                        _logger.InfoFormat("Recieved a BCA of size {0} from RdpiClient to parse.", _buffer.Length);
                        _publicJobPerfLogger.InfoFormat("         : Rdpi InputPacketizer recieved {0} dw BCA from RdpiClient", _buffer.Length);
                        if (_logger.IsDebugEnabled)
                        {
                            foreach (uint dword in _buffer)
                                _logger.DebugFormat("0x{0:X8}", dword);
                        }

                        // Holds the open job list lock for the whole parse so CloseJob cannot
                        // change it midway; _RemoveOpenJobId re-enters the same lock on this
                        // thread.
                        lock (_openJobIds)
                        {
                            // Resets the job, task id and packet fields, so an unfinished packet
                            // from the previous buffer is dropped; the open job ids and task lists
                            // are kept.
                            _bufferSize = (uint)_buffer.Length;
                            _currPos = 0;
                            _currJobId = null; //Reset job id
                            _openJobTaskId = -1;  //reset job TaskID
                            _currRdpiPacket = new RdpiPacket(); //Reset the packet
                            // First determine the state of the job.
                            uint tempJobId = _buffer[_currPos] >> 16;
                            // The top 16 bits of the first dword hold the job id; e.g. 0x00050000
                            // >> 16 = 5, which becomes NewJob unless 5 is already open.
                            _currState = _DetermineJobState(tempJobId);
                            _expectingMoreToParse = true;

                            _Parse();
                            // A buffer may end before anything queued a packet, after a task word
                            // say; the packet parsed so far is then given.
                            packet = _packetQueue.Count > 0 ? _packetQueue.Dequeue() : _currRdpiPacket;
                        }
                    }
                    // Also runs when RecvNext returned null, so the timing then covers the receive
                    // alone.
                    _stopwatch.Stop("GetNext with PacketQueue.Count == 0");
                }
                else
                {
                    packet = _packetQueue.Dequeue();
                }

                return packet;
            }
            catch(RdpiInputPacketizerException e)
            {
                _logger.Error(e.Message);
                throw e;
            }
        }
        // call this before adding vectors
        // It parses against copies of the open jobs, their task ids and the packet queue, and puts
        // them back after, so GetNext sees none of it.
        public bool IsBcaSyntaxCorrect(uint[] buffer)
        {
            List<UInt32> openJobIds = new List<UInt32>(_openJobIds);
            // Copies each task id list as well as the dictionary, since parsing adds task ids to
            // the lists in place.
            Dictionary<UInt32, List<UInt32>> jobTaskIds = _jobTaskIds.ToDictionary(pair => pair.Key, pair => new List<UInt32>(pair.Value));
            // The live queue is set aside so packets queued during the check go to a throwaway
            // queue.
            Queue<RdpiPacket> packetQueue = _packetQueue;
            _packetQueue = new Queue<RdpiPacket>();
            try
            {
                // Buffer, position, state and current packet fields are overwritten here and not
                // restored; GetNext resets them before its next parse.
                _buffer = buffer;
                _bufferSize = (uint)_buffer.Length;
                _currPos = 0;
                _currJobId = null; //Reset job id
                _openJobTaskId = -1;  //reset job TaskID
                _expectingMoreToParse = true;

                // First determine the state of the job.
                uint tempJobId = _buffer[_currPos] >> 16;
                _currState = _DetermineJobState(tempJobId);
                _currRdpiPacket = new RdpiPacket(); //Reset the packet
                _Parse();
            }
            catch(Exception)
            {
                // Any exception counts as a syntax error; e.g. an empty buffer fails at the first
                // index and a null buffer at Length, both giving false.
                return false;    
            }
            finally
            {
                // Restores open ids, task lists and the queue whether the parse passed or failed;
                // the readonly list and dictionary are refilled in place rather than replaced, so
                // OpenJobIds callers keep the same list.
                _openJobIds.Clear();
                _openJobIds.AddRange(openJobIds);
                _jobTaskIds.Clear();
                foreach (var pair in jobTaskIds)
                    _jobTaskIds.Add(pair.Key, pair.Value);
                _packetQueue = packetQueue;
            }
            return true;
        }
        /// <summary>
        /// Drops a job id from the open list under its lock, warning instead of throwing when it is
        /// absent; unlike a parsed job fence it leaves the job's task id list in place.
        /// </summary>
        public void CloseJob(uint jobId)
        {
            lock (_openJobIds)
            {
                if (!_openJobIds.Contains(jobId))
                {
                    _logger.WarnFormat("Job id {0} was not found in the list of open jobs.", jobId);
                    return;
                }
                else
                {
                    _openJobIds.Remove(jobId);
                }
            } 
        }

        /// <summary>
        /// Only stores the observer.
        /// </summary>
        public void SetErrorObserver(IErrorObserver errorObserver)
        {
            _errorObserver = errorObserver;
        }

        #endregion

        #region Private Methods
        /// <summary>
        /// Maps a 16-bit job id to the state for its header: 0xFFFF system, 0 Scpu, 1 Tcpu,
        /// otherwise OpenJob if already listed and NewJob if not. The result is also recorded in
        /// _currBcaJob. 0xFFFF is in the open list from Init but is tested first, so it never
        /// counts as OpenJob.
        /// </summary>
        private eInputDwordState _DetermineJobState(uint jobId)
        {
            eInputDwordState eState;

            if (jobId == 0xFFFF)
            {
                eState = eInputDwordState.SystemJob;
                _currBcaJob = eState;
            }
            else if (jobId == 0x0)
            {
                eState = eInputDwordState.ScpuJob;
                _currBcaJob = eState;
            }
            else if (jobId == 0x1)
            {
                eState = eInputDwordState.TcpuJob;
                _currBcaJob = eState;
            }
            else
            {
                eState = _openJobIds.Contains(jobId) ? eInputDwordState.OpenJob : eInputDwordState.NewJob;
                _currBcaJob = eState;
            }

            return eState;
        }
        
        /// <summary>
        /// Drives the state machine: each pass builds a state object for _currState, lets it parse
        /// from _currPos, and records the dword at the returned position as look-ahead.
        /// </summary>
        private void _Parse()
        {
          
            lock (_jobTaskIds)
            {

                RdpiDwordState rdpiDwordState = null;
                while (_currPos < _bufferSize && _expectingMoreToParse)
                {
                    // The previous state object goes to the factory as well; buffer and packet are
                    // passed by ref, so the state fills _currRdpiPacket itself.
                    rdpiDwordState = RdpiDwordFactory.CreateRdpiDword(_currState, ref _buffer, ref _currRdpiPacket, rdpiDwordState);
                    var nextPos = rdpiDwordState.Parse(_currPos);
                    _nextDword = _GetIndex(nextPos);
                    // Bookkeeping and next-state selection run while _currPos still points at the
                    // item just parsed, since both read _currPos + 1 or + 2 to look past it; only
                    // then does the position advance.
                    _JustParsedBookKeeping(rdpiDwordState);
                    _currState = _DetermineNextType(_currState);
                    _currPos = nextPos;
                }
            }
            

        }

        /// <summary>
        /// Picks the state for the next item from the one just parsed. A fence or the end of the
        /// buffer next goes to the fence handlers; otherwise the order is job header, a
        /// prerequisite for new jobs only, task, then tsub id and payload pairs, and after a fence
        /// the next dword's top 16 bits pick a new job header.
        /// </summary>
        private eInputDwordState _DetermineNextType(eInputDwordState currState)
        {
            eInputDwordState nextState;
            if (_IsFence(_nextDword)) //Check to see if the next is a fence
                nextState = _HandleNextIsFence(currState);
            else
            {
                _expectingMoreToParse = true;
                switch (currState)
                {
                    case eInputDwordState.SystemJob:
                        nextState = eInputDwordState.Task;
                        break;
                    case eInputDwordState.ScpuJob:
                        nextState = eInputDwordState.Task;
                        break;
                    case eInputDwordState.TcpuJob:
                        nextState = eInputDwordState.Task;
                        break;
                    case eInputDwordState.NewJob:
                        nextState = eInputDwordState.JobPrereqId;
                        break;
                    case eInputDwordState.OpenJob:
                        nextState = eInputDwordState.Task;
                        break;
                    case eInputDwordState.JobPrereqId:
                        nextState = eInputDwordState.Task;
                        break;
                    case eInputDwordState.Task:
                        nextState = eInputDwordState.TsubId;
                        break;
                    case eInputDwordState.TsubId:
                        nextState = eInputDwordState.TsubPayload;
                        break;
                    // Tsubs alternate id then payload until a fence or the end appears.
                    case eInputDwordState.TsubPayload:
                        nextState = eInputDwordState.TsubId;
                        break;
                    case eInputDwordState.CloseTaskFence:
                    {
                        // The non-fence dword after a task fence is a job header; with _currPos at
                        // the fence, _currPos + 1 is that header, e.g. 0x00070003 gives job id 7.
                        uint tempJobId = _headerPayloadSeparate ? (_nextDword.Value >> 16) : (_buffer[_currPos + 1] >> 16);
                        nextState = _DetermineJobState(tempJobId);
                        break;
                    }
                    // A job or chunk fence is followed by the next job's header the same way.
                    case eInputDwordState.CloseJobFence:
                    case eInputDwordState.ChunkFence:
                    {
                        uint tempJobId = _headerPayloadSeparate ? (_nextDword.Value >> 16) : (_buffer[_currPos + 1] >> 16);
                        nextState = _DetermineJobState(tempJobId);
                        break;
                    }
                    // EOF lands here, but it never arrives because the loop stops once EOF is
                    // returned.
                    default:
                        throw new RdpiInputPacketizerException("Unhandled eInputDwordState.");
                }
            }
            return nextState;

        }

        /// <summary>
        /// Dispatches on which fence the next dword is; null means the buffer ended.
        /// </summary>
        private eInputDwordState _HandleNextIsFence(eInputDwordState currState)
        {
            eInputDwordState nextState;

            if (_nextDword == 0x29333029)
                nextState = _NextIsCloseTaskFence(currState);
            else if (_nextDword == 0x29333129)
                nextState = _NextIsCloseJobFence(currState);
            else if (_nextDword == 0x29333229)
                nextState = _NextIsChunkFence(currState);
            else if (_nextDword == null)
                nextState = _NextIsEOF(currState);
            else
                throw new RdpiInputPacketizerException("Unhandled Fence while parsing."); //Unhandled ERROR

            return nextState;        }

        /// <summary>
        /// Decides whether a task fence may follow the item just parsed: tsub items, a bare task,
        /// or a system header equal to DiscoveryJobTask are accepted; new or open job headers, a
        /// prerequisite, or any fence throw. ScpuJob and TcpuJob reach the default and throw.
        /// </summary>
        private eInputDwordState _NextIsCloseTaskFence(eInputDwordState currState)
        {

            switch (currState)
            {
                case eInputDwordState.SystemJob:
                    // _currPos is still the header's own position, so the whole header word is
                    // compared, low half included.
                    if (_buffer[_currPos] != DiscoveryJobTask)
                        throw new RdpiInputPacketizerException("Malformed System Job Packet.");
                    goto case eInputDwordState.TsubId;
                case eInputDwordState.NewJob:
                case eInputDwordState.OpenJob:
                case eInputDwordState.JobPrereqId:
                    throw new RdpiInputPacketizerException("Malformed Job Packet.");
                case eInputDwordState.Task:
                {
                    // For any job that was not new, a task followed straight by a task fence needs
                    // a job fence right after: _currPos is the task, + 1 the task fence, + 2 the
                    // job fence. With separate header and payload the check passes.
                    uint? idxTwoAway = _headerPayloadSeparate ? 0x29333129 : _GetIndex(_currPos + 2);
                    if(_currBcaJob != eInputDwordState.NewJob)
                    {
                        if (idxTwoAway != 0x29333129)
                            throw new RdpiInputPacketizerException("Malformed Open Job Packet.");
                    }
                    goto case eInputDwordState.TsubId;
                }
                case eInputDwordState.TsubId:
                case eInputDwordState.TsubPayload:
                    _expectingMoreToParse = true;
                    return eInputDwordState.CloseTaskFence;
                case eInputDwordState.CloseJobFence:
                    throw new RdpiInputPacketizerException("Malformed Job Packet.");//ERROR Shouldn't be here
                case eInputDwordState.CloseTaskFence:
                    throw new RdpiInputPacketizerException("Malformed Task Packet.");//ERROR Shouldn't be here
                case eInputDwordState.ChunkFence:
                    throw new RdpiInputPacketizerException("Malformed Packet.");//ERROR Shouldn't be here
                default:
                    throw new RdpiInputPacketizerException("Unhandled eInputDwordState.");
            }

        }

        /// <summary>
        /// A job fence may follow a new job header, a prerequisite, tsub items or a task fence. It
        /// throws after a system or open job header, a bare task, or another job or chunk fence;
        /// ScpuJob and TcpuJob reach the default and throw.
        /// </summary>
        private eInputDwordState _NextIsCloseJobFence(eInputDwordState currState)
        {

            switch (currState)
            {
                case eInputDwordState.SystemJob:
                    throw new RdpiInputPacketizerException("Malformed System Job Packet.");
                case eInputDwordState.NewJob:
                case eInputDwordState.JobPrereqId:
                case eInputDwordState.TsubId:
                case eInputDwordState.TsubPayload:
                case eInputDwordState.CloseTaskFence:
                    _expectingMoreToParse = true;
                    return eInputDwordState.CloseJobFence;
                case eInputDwordState.OpenJob:
                    throw new RdpiInputPacketizerException("Malformed Job Packet.");
                case eInputDwordState.Task:
                    throw new RdpiInputPacketizerException("Malformed Task Packet.");
                case eInputDwordState.CloseJobFence:
                    throw new RdpiInputPacketizerException("Malformed Job Packet.");
                case eInputDwordState.ChunkFence:
                    throw new RdpiInputPacketizerException("Malformed Packet.");
                default:
                    throw new RdpiInputPacketizerException("Unhandled eInputDwordState.");
            }

        }

        /// <summary>
        /// A chunk fence may follow any listed item except another chunk fence. ScpuJob, TcpuJob
        /// and EOF reach the default, which throws ArgumentOutOfRangeException rather than the
        /// packetizer exception, so GetNext's catch does not log it.
        /// </summary>
        private eInputDwordState _NextIsChunkFence(eInputDwordState currState)
        {

            switch (currState)
            {
                case eInputDwordState.SystemJob:
                case eInputDwordState.NewJob:
                case eInputDwordState.OpenJob:
                case eInputDwordState.JobPrereqId:
                case eInputDwordState.Task:
                case eInputDwordState.TsubId:
                case eInputDwordState.TsubPayload:
                case eInputDwordState.CloseTaskFence:
                case eInputDwordState.CloseJobFence:
                    _expectingMoreToParse = true;
                    return eInputDwordState.ChunkFence;
                case eInputDwordState.ChunkFence:
                    throw new RdpiInputPacketizerException("Malformed Job Packet.");//ERROR Shouldn't be here
                default:
                    throw new ArgumentOutOfRangeException("Unhandled eInputDwordState.");
            }

        }

        /// <summary>
        /// End of buffer is accepted after any listed state and stops the loop by clearing
        /// _expectingMoreToParse; ScpuJob and TcpuJob headers reach the default and throw.
        /// </summary>
        private eInputDwordState _NextIsEOF(eInputDwordState currState)
        {

            switch (currState)
            {
                case eInputDwordState.SystemJob:
                case eInputDwordState.NewJob:
                case eInputDwordState.OpenJob:
                case eInputDwordState.JobPrereqId:
                case eInputDwordState.Task:
                case eInputDwordState.TsubId:
                case eInputDwordState.TsubPayload:
                case eInputDwordState.CloseTaskFence:
                case eInputDwordState.CloseJobFence:
                case eInputDwordState.ChunkFence:
                    _expectingMoreToParse = false;
                    return eInputDwordState.EOF;
                default:
                    throw new RdpiInputPacketizerException("Unhandled eInputDwordState.");
            }

        }

        /// <summary>
        /// Chooses its action by the concrete type of the state object: job headers update the
        /// current job and open ids, tasks record task ids, and payloads and fences decide when
        /// _currRdpiPacket is queued and replaced.
        /// </summary>
        private void _JustParsedBookKeeping(RdpiDwordState rdpiDwordState)
        {
            /*This function is responsible for bookeeping once a packet has been parsed.
             * 1. Start/End of an operation
             * 2. Others
             * */
            
            if (rdpiDwordState is NewJobRdpiDwordState)
            {
                // The id the header state put into the packet is checked against the open list, so
                // a duplicate throws.
                if( _openJobIds.Contains(_currRdpiPacket.JobId))// ERROR job id's must be unique
                    throw new RdpiInputPacketizerException(string.Format("Job ID {0} is alread open.", _currRdpiPacket.JobId));
                else
                {
                    _currJobId = _currRdpiPacket.JobId;
                    _openJobIds.Add(_currRdpiPacket.JobId);
                    // Its task id list starts here, so a job fence straight after the header finds it.
                    _jobTaskIds.TryAdd(_currRdpiPacket.JobId, new List<UInt32>());
                }
            }
            else if(rdpiDwordState is SystemJobRdpiDwordState)
            {
                _currJobId = _currRdpiPacket.JobId;
                 _openJobTaskId =(Int16) _currRdpiPacket.TaskId;
                //Discovery is a special case, so we don't touch the open job id's.
            }
            else if (rdpiDwordState is ScpuJobRdpiDwordState)
            {
                // Scpu and Tcpu jobs join the open list the first time they appear and are
                // accepted again later without error.
                if (!_openJobIds.Contains(_currRdpiPacket.JobId))
                    _openJobIds.Add(_currRdpiPacket.JobId);
                _currJobId = _currRdpiPacket.JobId;
                _openJobTaskId = (Int16)_currRdpiPacket.TaskId;
            }
            else if (rdpiDwordState is TcpuJobRdpiDwordState)
            {
                if (!_openJobIds.Contains(_currRdpiPacket.JobId))
                    _openJobIds.Add(_currRdpiPacket.JobId);
                _currJobId = _currRdpiPacket.JobId;
                _openJobTaskId = (Int16)_currRdpiPacket.TaskId;
            }
            else if (rdpiDwordState is OpenJobRdpiDwordState)
            {
                _currJobId = _currRdpiPacket.JobId;
                _openJobTaskId = (Int16)_currRdpiPacket.TaskId;
                //Don't touch the Open Job Id's. The job was already inserted. 

            }
            else if (rdpiDwordState is JobPrRdpiDwordState)
            {
                if (!_currJobId.HasValue)
                    throw new RdpiInputPacketizerException(string.Format("Parsing exception. Job id is null.", _currRdpiPacket.JobPrId, _currRdpiPacket.TaskId, _currRdpiPacket.JobId));
                else
                {
                    // Parsed prerequisites leave as a packet of their own; the new packet keeps
                    // the job id, job pod selector and prerequisite id so the tasks that follow
                    // still carry them.
                    if (_currRdpiPacket.JobPrerequisites != null)
                    {
                        RdpiPacket temp = _currRdpiPacket;
                        _packetQueue.Enqueue(_currRdpiPacket);
                        _currRdpiPacket = new RdpiPacket();
                        _currRdpiPacket.JobId = _currJobId.Value;
                        _currRdpiPacket.JobPodSelector = temp.JobPodSelector;
                        _currRdpiPacket.JobPrId = temp.JobPrId;
                    }
                }
            }
            else if (rdpiDwordState is TaskRdpiDwordState)
            {
                
                // Within a new job a task may not share the prerequisite id; e.g. JobPrId 3 with
                // TaskId 3 throws, while 3 with 4 passes.
                if (_currBcaJob == eInputDwordState.NewJob && _currRdpiPacket.JobPrId == _currRdpiPacket.TaskId)
                    throw new RdpiInputPacketizerException(string.Format("Job Prequesite ID {0} and Task ID {1} in Job {2} cannot be the same value.", _currRdpiPacket.JobPrId, _currRdpiPacket.TaskId, _currRdpiPacket.JobId));
                else
                {
                    List<uint> taskIds;
                    // Creates the job's list when none exists, e.g. for the first task of an Scpu
                    // or Tcpu job.
                    _jobTaskIds.TryGetValue(_currRdpiPacket.JobId, out taskIds);
                    if (taskIds == null)
                    {
                        List<uint> newTaskIds = new List<uint>();
                        newTaskIds.Add(_currRdpiPacket.TaskId);
                        _jobTaskIds.Add(_currRdpiPacket.JobId, newTaskIds);
                    }

                    else
                    {
                        _jobTaskIds[_currRdpiPacket.JobId].Add(_currRdpiPacket.TaskId);
                    }
                }

                // For system, Scpu and Tcpu jobs the job pod selector is taken from the task.
                if (_currBcaJob != eInputDwordState.NewJob && _currBcaJob != eInputDwordState.OpenJob)
                {
                    _currRdpiPacket.JobPodSelector = _currRdpiPacket.TaskPodSelector;
                    
                }
                
            }
            else if (rdpiDwordState is TsubRdpiDwordState){} //Nothing to verify really... Already parsed.
            else if (rdpiDwordState is TsubPayloadRdpiDwordState)
            {
                // Without separate header and payload, a payload that ends the buffer finishes the
                // packet, so GetNext finds it queued.
                if (!_headerPayloadSeparate)
                {
                    if (!_nextDword.HasValue)
                    {
                        _packetQueue.Enqueue(_currRdpiPacket);
                        _currRdpiPacket = new RdpiPacket();
                    }
                }
            }
            else if (rdpiDwordState is ChunkFenceRdpiDwordState)
            {
                // After a chunk fence the packet stays open when a job or task fence follows, so
                // that fence's bookkeeping queues it; otherwise the chunk fence ends it.
                bool isNextJobFence = false;
                if (_GetIndex(_currPos + 1) == 0x29333129 && !_headerPayloadSeparate || (_headerPayloadSeparate && _nextDword == 0x29333129))
                    isNextJobFence = true;

                bool isNextTaskFence = false;
                if (_GetIndex(_currPos + 1) == 0x29333029 && !_headerPayloadSeparate || (_headerPayloadSeparate && _nextDword == 0x29333029))
                    isNextTaskFence = true;

                if (!isNextTaskFence && !isNextJobFence)
                {
                    _packetQueue.Enqueue(_currRdpiPacket);
                    _currRdpiPacket = new RdpiPacket();
                }
            }
            else if (rdpiDwordState is CloseTaskRdpiDwordState)
            {
                // _currPos is still the task fence's position, so _currPos + 1 is the dword after
                // it; a job fence there leaves the packet for the job fence to queue, so one
                // packet covers both fences.
                bool isNextJobFence = false;
                if (_GetIndex(_currPos + 1) == 0x29333129 && !_headerPayloadSeparate || (_headerPayloadSeparate && _nextDword == 0x29333129))
                    isNextJobFence = true;

                if (!isNextJobFence)
                {
                    _packetQueue.Enqueue(_currRdpiPacket);
                    _prevPacket = _currRdpiPacket;
                    _currRdpiPacket = new RdpiPacket();
                }
            }
            else if (rdpiDwordState is CloseJobRdpiDwordState)
            {
                // Special jobs are left in the open list. For other jobs, removal throws if the
                // job was never opened.
                if (!_currRdpiPacket.SpecialJob)
                    _RemoveOpenJobId(_currRdpiPacket.JobId);
                // The job fence ends the packet whether or not the job was special.
                _packetQueue.Enqueue(_currRdpiPacket);
                _currRdpiPacket = new RdpiPacket();
            }

        }

        private void _AddOpenJobId(uint jobId, eInputDwordState jobType)
        {
            lock (_openJobIds)
            {
                if (_openJobIds.Contains(jobId))
                {
                    if (jobType == eInputDwordState.NewJob)
                        throw new RdpiInputPacketizerException(string.Format("Job ID {0} is alread open.", jobId)); // ERROR
                }
                else
                {
                    _openJobIds.Add(jobId);
                }
            }
        }

        /// <summary>
        /// Removes a job id and its task id list together, throwing if either is missing; when the
        /// task list check throws, the id is already gone from the open list.
        /// </summary>
        private void _RemoveOpenJobId(uint jobId)
        {
            lock (_openJobIds)
            {
                if (!_openJobIds.Contains(jobId))
                    throw new RdpiInputPacketizerException(string.Format("Job id {0} was not found in the list of open jobs.", jobId));
                _openJobIds.Remove(jobId);

                List<UInt32> jobIdTaskIds;
                if (!_jobTaskIds.TryGetValue(jobId, out jobIdTaskIds))
                    throw new RdpiInputPacketizerException(string.Format("Could not find list of task ids to clear after Job Fence for Job id {0}.", jobId));
                _jobTaskIds.Remove(jobId);
            } 
        }

        private void EnqueueAndCreateNewPacket()
        {
            // Empty packet... 
            if (_currRdpiPacket.JobPrerequisites != null || _currRdpiPacket.Tsubs != null)
            {
                _packetQueue.Enqueue(_currRdpiPacket);
            }
            _currRdpiPacket = new RdpiPacket();
        }

        /// <summary>
        /// List lookup; null matches the null entry added by Init.
        /// </summary>
        private bool _IsFence(uint? dword)
        {
            return _fences.Contains(dword);
        }

        private UInt32? _PeekBuffer()
        {
            if (_currPos < _buffer.Length - 1)
                return _buffer[_currPos + 1];
            
            return null;
        }

        /// <summary>
        /// Returns the dword at index, or null past the end; with 4 dwords, index 3 gives the last
        /// and index 4 gives null. The uint and int operands are compared as long, so for an empty
        /// buffer Length - 1 is -1 and every index gives null.
        /// </summary>
        private UInt32? _GetIndex(UInt32 index)
        {
            if (index <= _buffer.Length - 1)
                return _buffer[index];

            return null;
        }

        private bool _HasMoreToParse()
        {
            return !(_currPos >= (_buffer.Length -1));
        }

        #endregion
    }
}
