/*
 * Names the bit fields that the packetizers read from received words and write into sent words,
 * each a BitField32 built from an offset above bit 0 and a width. Several fields share bits, so
 * which one applies depends on where the word falls in a packet.
 */
using Intel.DAL.Common.BinaryUtilities;

namespace Intel.DAL.Services.Rdpi.Private.Common.Impl
{
    /// <summary>
    /// Word layouts of the RDPI protocol, as bit offset and size with bit 0 the least significant.
    /// </summary>
    public static class RDPIPrivateDefs
    {
        public static class Packetizers
        {
            /// <summary>
            /// In a job's first word the high half is the job id; the tests read the low half as a
            /// task id for a job already open and as pod selector and resource for a new job.
            /// </summary>
            public static class InputFields
            {
                public static readonly BitField32 JOBID = new BitField32(16, 16);
                public static readonly BitField32 JOB_TASKID = new BitField32(0, 16);
                public static readonly BitField32 JOB_POD_SELECTOR = new BitField32(8, 8);
                public static readonly BitField32 JOB_RSRC = new BitField32(0, 8);
                public static readonly BitField32 JOBPRID = new BitField32(16, 16);
                /// <summary>
                /// Holds one less than the number of words that follow, so 0x0001 means two words
                /// and 0x8000 means 0x8001.
                /// </summary>
                public static readonly BitField32 LENGTH = new BitField32(0, 16);
                public static readonly BitField32 TASKID = new BitField32(16, 16);
                public static readonly BitField32 TASK_POD_SELECTOR = new BitField32(8, 8);
                public static readonly BitField32 TASK_RSRC = new BitField32(0, 8);
                public static readonly BitField32 TSUBID = new BitField32(24, 4);
                public static readonly BitField32 TSUB_TYPE = new BitField32(16, 8);
            }

            public static class OutputFields
            {
                public static readonly BitField32 JOBID = new BitField32(16, 16);
                public static readonly BitField32 TASKID = new BitField32(0, 16);
                /// <summary>
                /// Shares bits 28 to 31 with COREID; the tests expect the packet's pod id here.
                /// </summary>
                public static readonly BitField32 TSUB_PODID = new BitField32(28, 4);
                public static readonly BitField32 TSUBID = new BitField32(24, 4);
                public static readonly BitField32 TSUB_TYPE = new BitField32(16, 8);
                public static readonly BitField32 LENGTH = new BitField32(0, 16);
                public static readonly BitField32 COREID = new BitField32(28, 4);
                public static readonly BitField32 VendorType = new BitField32(0, 8);
                public static readonly BitField32 PodType = new BitField32(8, 8);
                public static readonly BitField32 ZeroPadding_Last16 = new BitField32(16, 16);
            }
        }
    }
}
