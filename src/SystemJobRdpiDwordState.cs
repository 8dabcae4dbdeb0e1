/*
 * Decodes a system job dword into the packet's job id and task id, as the SCPU and TCPU states do,
 * and also marks the packet as a special job.
 */
using Intel.DAL.Common.BinaryUtilities;
using static Intel.DAL.Services.Rdpi.Private.Common.Impl.RDPIPrivateDefs.Packetizers;

namespace Intel.DAL.Services.Rdpi.Private.Packetizers.Impl
{
    public class SystemJobRdpiDwordState : RdpiDwordState
    {
        public SystemJobRdpiDwordState(ref uint[] buffer, ref RdpiPacket rdpiPacket) : base(ref buffer, ref rdpiPacket)
        {
        }
        public override uint Parse(uint position)
        {
            uint raw = _buffer[position];
            _rdpiPacket.JobId = (ushort)_jobIDField.Get(raw);
            _rdpiPacket.TaskId = (ushort)_taskIDField.Get(raw);

            // Setting this flag is the only difference from the SCPU and TCPU job states.
            _rdpiPacket.SpecialJob = true;
            return ++position;
        }
        private static readonly BitField32 _jobIDField = InputFields.JOBID;
        private static readonly BitField32 _taskIDField = InputFields.JOB_TASKID;
    }
}
