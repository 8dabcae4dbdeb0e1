namespace Intel.DAL.Services.Rdpi.Private.Common.Impl
{
    /// <summary>
    /// Tsub types sent to the traffic server.
    /// </summary>
    public enum eOutputTsubType
    {
        Heartbeat = 1,
        PodDiscovery = 2,
        PodConnected = 3,
        PodDisconnected = 4,
        CoverageData = 5,
        HIssueCoverageData = 6
    }
}
