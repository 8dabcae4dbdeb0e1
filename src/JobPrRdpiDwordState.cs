/*
 * Reads a job-prerequisite header dword, then copies the prerequisite words that follow it into
 * the packet and returns the position after them. The header holds an id and a length, and an
 * all-ones length means no words follow.
 */
using Intel.DAL.Common.BinaryUtilities;
using System;
using static Intel.DAL.Services.Rdpi.Private.Common.Impl.RDPIPrivateDefs.Packetizers;

namespace Intel.DAL.Services.Rdpi.Private.Packetizers.Impl
{
    public class JobPrRdpiDwordState : RdpiDwordState
    {
        public JobPrRdpiDwordState(ref uint[] buffer, ref RdpiPacket rdpiPacket) : base(ref buffer, ref rdpiPacket)
        {
        }
        public override uint Parse(uint position)
        {
            uint raw = _buffer[position];
            _rdpiPacket.JobPrId = (ushort)_jobPrIDField.Get(raw);
            short jobPrId = (short)_rdpiPacket.JobPrId;
            ushort length = (ushort)_jobPrLenField.Get(raw);
            // An id of -1 (0xFFFF) is accepted only with a length of -1, which means an empty
            // prerequisite. Any other length throws.
            if ((jobPrId == -1) && ((short)length != -1))
            {
                throw new RdpiInputPacketizerException("Job Prerequisite in Job {0} has a id of -1 but length is not -1;");

            }
            // The length field counts words minus one: field 3 gives 4 words, field 0 gives 1, and
            // 0xFFFF gives 0.
            length = (short)length == -1 ? (ushort)0 : (ushort)(length + 1);
            position++;

            // This is the room left after the header. If the header was the last dword, it is 0,
            // so any non-empty prerequisite fails the check.
            uint byteCodeLength = (uint)(_buffer.Length - position);
            if (length > byteCodeLength)
            {
                throw new RdpiInputPacketizerException("Job Prerequisite Length is larger than Byte Code Array.");
            }
            // With length 0, JobPrerequisites is left as it was and only the header is consumed.
            if (length > 0)
            {
                _rdpiPacket.JobPrerequisites = new BitData();
                _rdpiPacket.JobPrerequisites.Data = new uint[length];
                Array.Copy(_buffer, position, _rdpiPacket.JobPrerequisites.Data, 0, length);
            }
            return position + length;
        }
        private static readonly BitField32 _jobPrIDField = InputFields.JOBPRID;
        private static readonly BitField32 _jobPrLenField = InputFields.LENGTH;
    }
}
