/*
 * Holds one tsub's ID, input type and payload, and classifies it by type through predicates that
 * compare InputTsubType against named members or raw integer values.
 */
using Intel.DAL.Common;
using Intel.DAL.Common.BinaryUtilities;
using Intel.DAL.Services.Rdpi.Private.Common.Impl;


namespace Intel.DAL.Services.Rdpi.Private.Packetizers.Impl {
    /// <summary>
    /// A new instance has no payload and the NULL input type until its properties are set.
    /// </summary>
    public class Tsub  {
        
        #region members
        public ushort TsubId { get; set; }
        public eInputTsubType InputTsubType { get; set; }
        public BitData TsubPayload { get; set; }

        public Tsub() {
            TsubPayload = null;
            InputTsubType = eInputTsubType.NULL;
        }
        #endregion

        /// <summary>
        /// True only for the three JtagScan_TAP types.
        /// </summary>
        public bool IsJtagType() {
            bool jtagType = false;
            if (InputTsubType == eInputTsubType.JtagScan_TAP0 || InputTsubType == eInputTsubType.JtagScan_TAP1 || InputTsubType == eInputTsubType.JtagScan_TAP2  ) {
                jtagType = true;
            }
            return jtagType;
        }

        /// <summary>
        /// True for the DFXAppPreq and TAPPreq types.
        /// </summary>
        public bool IsPreqType() {
            bool preqType = false;
            if (InputTsubType == eInputTsubType.DFXAppPreq || InputTsubType == eInputTsubType.TAPPreq) {
                preqType = true;
            }
            return preqType;
        }

        /// <summary>
        /// True for the listed write-back types and for any type IsHwDebugWbType accepts, so
        /// extending that range also extends this check.
        /// </summary>
        public bool IsWriteBackType() {
            bool wbType = false;
            if (InputTsubType == eInputTsubType.PSF_Configuration_WB || 
                InputTsubType == eInputTsubType.PostSSC_WB ||
                InputTsubType == eInputTsubType.JtagScan_WB ||
                InputTsubType == eInputTsubType.BTBDump_WB ||
                InputTsubType == eInputTsubType.Compare_WB ||
                InputTsubType == eInputTsubType.Crash_WB ||
                InputTsubType == eInputTsubType.PutsString_WB ||
                InputTsubType == eInputTsubType.PutsNum_WB ||
                InputTsubType == eInputTsubType.Coverage_WB ||
                InputTsubType == eInputTsubType.HIssueCoverage_WB ||
                InputTsubType == eInputTsubType.FWTrace_WB ||
                IsHwDebugWbType() ||
                InputTsubType == eInputTsubType.HubCountersConfig_WB ||
                InputTsubType == eInputTsubType.HubCounters_WB ||
                InputTsubType == eInputTsubType.TestResults_WB ||
                InputTsubType == eInputTsubType.TestLog_WB ||
                InputTsubType == eInputTsubType.CoreldData_WB ||
                InputTsubType == eInputTsubType.PerfCounters_WB ||
                InputTsubType == eInputTsubType.MemDump_WB)
            {
                wbType = true;
            }
            return wbType;
        }

        /// <summary>
        /// Matches Resync_HWD, JtagScanHD and the underlying values 209–215 and 217–223 by
        /// comparing the enum cast to int.
        /// </summary>
        public bool IsHwDebugInType() {
            bool hwDebugInType = false;
            if (this.InputTsubType == eInputTsubType.Resync_HWD ||
                (int)this.InputTsubType == 209 ||
                (int)this.InputTsubType == 210 ||
                (int)this.InputTsubType == 211 ||
                (int)this.InputTsubType == 212 ||
                (int)this.InputTsubType == 213 ||
                (int)this.InputTsubType == 214 ||
                (int)this.InputTsubType == 215 ||
                this.InputTsubType == eInputTsubType.JtagScanHD     ||
                (int)this.InputTsubType == 217 ||
                (int)this.InputTsubType == 218 ||
                (int)this.InputTsubType == 219 ||
                (int)this.InputTsubType == 220 ||
                (int)this.InputTsubType == 221 ||
                (int)this.InputTsubType == 222 ||
                (int)this.InputTsubType == 223)
            {
                hwDebugInType = true;
            }
            return hwDebugInType;
        }

        /// <summary>
        /// True when the underlying value is in 224–239 inclusive, sixteen values; for example 230
        /// gives true and 240 gives false.
        /// </summary>
        public bool IsHwDebugWbType()
        {
            bool hwDebugWbType = false;
            if ((int)this.InputTsubType == 224 ||
                (int)this.InputTsubType == 225 ||
                (int)this.InputTsubType == 226 ||
                (int)this.InputTsubType == 227 ||
                (int)this.InputTsubType == 228 ||
                (int)this.InputTsubType == 229 ||
                (int)this.InputTsubType == 230 ||
                (int)this.InputTsubType == 231 ||
                (int)this.InputTsubType == 232 ||
                (int)this.InputTsubType == 233 ||
                (int)this.InputTsubType == 234 ||
                (int)this.InputTsubType == 235 ||
                (int)this.InputTsubType == 236 ||
                (int)this.InputTsubType == 237 ||
                (int)this.InputTsubType == 238 ||
                (int)this.InputTsubType == 239
               ) {
                hwDebugWbType = true;
            }
            return hwDebugWbType;
        }
    }
}
