/*
 * Decodes an SCPU job dword into the packet's job id and task id and consumes one dword. The TCPU
 * and open-job states read the same fields with the same layout.
 */
using Intel.DAL.Common.BinaryUtilities;
using static Intel.DAL.Services.Rdpi.Private.Common.Impl.RDPIPrivateDefs.Packetizers;

namespace Intel.DAL.Services.Rdpi.Private.Packetizers.Impl
{
    public class ScpuJobRdpiDwordState : RdpiDwordState
    {
        public ScpuJobRdpiDwordState(ref uint[] buffer, ref RdpiPacket rdpiPacket) : base(ref buffer, ref rdpiPacket)
        {
        }
        public override uint Parse(uint position)
        {
            uint raw = _buffer[position];
            _rdpiPacket.JobId = (ushort)_jobIDField.Get(raw);
            // Any job id and task id already in the packet are overwritten.
            _rdpiPacket.TaskId = (ushort)_taskIDField.Get(raw);

            return ++position;
        }
        private static readonly BitField32 _jobIDField = InputFields.JOBID;
        private static readonly BitField32 _taskIDField = InputFields.JOB_TASKID;
    }
}
