/*
 * Decodes a new-job dword into the packet's job id, job pod selector and job resource fields. It
 * reads exactly one dword and returns the next position.
 */
using Intel.DAL.Common.BinaryUtilities;
using static Intel.DAL.Services.Rdpi.Private.Common.Impl.RDPIPrivateDefs.Packetizers;

namespace Intel.DAL.Services.Rdpi.Private.Packetizers.Impl
{
    public class NewJobRdpiDwordState : RdpiDwordState
    {
        public NewJobRdpiDwordState(ref uint[] buffer, ref RdpiPacket rdpiPacket) : base(ref buffer, ref rdpiPacket)
        {
        }
        public override uint Parse(uint position)
        {
            uint raw = _buffer[position];
            // Each field is taken out of the same raw dword by its own bit field and narrowed to
            // 16 bits before it is stored.
            _rdpiPacket.JobId = (ushort)_jobIDField.Get(raw);

            _rdpiPacket.JobPodSelector = (ushort)_jobPodIDField.Get(raw);
            _rdpiPacket.JobRsrc = (ushort)_jobRsrcField.Get(raw);

            return ++position;
        }
        private void _CheckJobRsrc(uint value) 
        {
        }
        private static readonly BitField32 _jobIDField = InputFields.JOBID;
        private static readonly BitField32 _jobPodIDField = InputFields.JOB_POD_SELECTOR;
        private static readonly BitField32 _jobRsrcField = InputFields.JOB_RSRC;
    }

}
