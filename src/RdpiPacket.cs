/*
 * Holds the fields of one job/task packet and its list of tsubs, with defaults set so a new packet
 * has no completion flags, no prerequisites and an empty tsub list.
 */
using System.Collections.Generic;

using Intel.DAL.Common.BinaryUtilities;
using Intel.DAL.Services.Rdpi.Private.Common.Impl;

namespace Intel.DAL.Services.Rdpi.Private.Packetizers.Impl {
    /// <summary>
    /// Represents the data being sent from the labcat and being received by the bfm, or vice versa.
    /// </summary>
    public class RdpiPacket  {

        public ushort JobId { get; set; }
        public ushort JobPodSelector { get; set; }
        public ushort JobRsrc { get; set; }
        public ushort JobPrId { get; set; }
        public BitData JobPrerequisites { get; set; }

        public ushort PodJobId { get; set; }
        public ushort PodNumber { get; set; }
        public ushort PodResource { get; set; }

        public ushort TaskId { get; set; }
        public ushort TaskPodSelector { get; set; }
        public ushort TaskRsrc { get; set; }

        public List<Tsub> Tsubs { get; set; }

        public bool TaskCompleteFlag { get; set; }
        public bool JobCompleteFlag { get; set; }
        public bool SpecialJob {get; set;}

        /// <summary>
        /// Tsubs starts as an empty list, so tsubs can be added without a null check;
        /// JobPrerequisites stays null until assigned.
        /// </summary>
        public RdpiPacket() {
            TaskCompleteFlag = false;
            JobCompleteFlag = false;
            JobPrerequisites = null;
            SpecialJob = false;
            Tsubs = new List<Tsub>();
        }
    }
}
