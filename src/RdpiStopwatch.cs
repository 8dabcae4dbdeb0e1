using System.Diagnostics;
using log4net;

namespace Intel.DAL.Services.Rdpi.Private.Common.Impl
{
    /// <summary>
    /// Times a piece of work and logs the elapsed time at debug level.
    /// </summary>
    public class RdpiStopwatch
    {
        private readonly ILog _logger;
        private readonly Stopwatch _stopwatch = new Stopwatch();

        public RdpiStopwatch(ILog logger)
        {
            _logger = logger;
        }

        public void Start()
        {
            _stopwatch.Restart();
        }

        public void Stop(string label)
        {
            _stopwatch.Stop();
            _logger.DebugFormat("{0}: {1} ms", label, _stopwatch.Elapsed.TotalMilliseconds);
        }
    }
}
