/*
 * Exception raised when input dwords cannot be parsed. Its three constructors pass the message,
 * and optionally a log flag or a class type, straight to RdpiBaseException.
 */
using Intel.DAL.Services.Rdpi.Private.Common.Impl;
using System;

namespace Intel.DAL.Services.Rdpi.Private.Packetizers.Impl
{
    public class RdpiInputPacketizerException : RdpiBaseException
    {
        public RdpiInputPacketizerException(string message) : base(message)
        {
        }
        public RdpiInputPacketizerException(string message, bool log) : base(message, log)
        {
        }
        public RdpiInputPacketizerException(string message, Type classType) : base(message, classType)
        {
        }
    }
}
