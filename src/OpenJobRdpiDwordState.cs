/*
 * Decodes an open-job dword into the packet's job id and task id and consumes one dword. The bit
 * layout is the same one the SCPU and TCPU job states read.
 */
using Intel.DAL.Common.BinaryUtilities;
using static Intel.DAL.Services.Rdpi.Private.Common.Impl.RDPIPrivateDefs.Packetizers;

namespace Intel.DAL.Services.Rdpi.Private.Packetizers.Impl
{
    public class OpenJobRdpiDwordState : RdpiDwordState
    {
        public OpenJobRdpiDwordState(ref uint[] buffer, ref RdpiPacket rdpiPacket) : base(ref buffer, ref rdpiPacket)
        {
        }
        public override uint Parse(uint position)
        {
            // The position must index an existing dword, otherwise the array access throws.
            uint raw = _buffer[position];
            _rdpiPacket.JobId = (ushort)_jobIDField.Get(raw);
            _rdpiPacket.TaskId = (ushort)_taskIDField.Get(raw);

            return ++position;
        }
        private static readonly BitField32 _jobIDField = InputFields.JOBID;
        private static readonly BitField32 _taskIDField = InputFields.JOB_TASKID;

    }

}
