/*
 * Numbers the tsub types a received BCA may carry; the value sits in the TSUB_TYPE field of a tsub
 * header, bits 16 to 23.
 */
namespace Intel.DAL.Services.Rdpi.Private.Common.Impl
{
    /// <summary>
    /// Tsub types received from the traffic server.
    /// </summary>
    public enum eInputTsubType
    {
        DIRECT_MEMORY_ACCESS = 0x00,
        INDIRECT_MEMORY_ACCESS = 0x01,
        M2R = 0x02,
        DMA_COPY = 0x03,
        BC_BRANCH = 0x04,
        BC_COPY = 0x05,
        JtagScan_TAP0 = 0x06,
        JtagScan_TAP1 = 0x07,
        JtagScan_TAP2 = 0x08,
        DFXAppPreq = 0x09,
        TAPPreq = 0x0A,
        /// <summary>
        /// The input tests expect 0x0E, a value not named here, to be rejected as reserved.
        /// </summary>
        PSF_Configuration_WB = 0x10,
        PostSSC_WB = 0x11,
        JtagScan_WB = 0x12,
        BTBDump_WB = 0x13,
        Compare_WB = 0x14,
        Crash_WB = 0x15,
        PutsString_WB = 0x16,
        PutsNum_WB = 0x17,
        Coverage_WB = 0x18,
        HIssueCoverage_WB = 0x19,
        FWTrace_WB = 0x1A,
        HubCountersConfig_WB = 0x1B,
        HubCounters_WB = 0x1C,
        TestResults_WB = 0x1D,
        TestLog_WB = 0x1E,
        CoreldData_WB = 0x1F,
        PerfCounters_WB = 0x20,
        MemDump_WB = 0x21,
        /// <summary>
        /// The tests expect 0xD0 to 0xDF to count as hardware debug input types.
        /// </summary>
        Resync_HWD = 0xD0,
        JtagScanHD = 0xD8,
        NULL = 0xFF
    }
}
