using System;
using log4net;

namespace Intel.DAL.Services.Rdpi.Private.Common.Impl
{
    /// <summary>
    /// Base for the RDPI exceptions; the message can be logged when the exception is made.
    /// </summary>
    public class RdpiBaseException : Exception
    {
        public RdpiBaseException(string message) : base(message)
        {
        }
        public RdpiBaseException(string message, bool log) : base(message)
        {
            if (log)
            {
                LogManager.GetLogger(typeof(RdpiBaseException)).Error(message);
            }
        }
        public RdpiBaseException(string message, Type classType) : base(message)
        {
            LogManager.GetLogger(classType).Error(message);
        }
    }
}
