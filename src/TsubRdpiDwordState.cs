/*
 * Parses a TSUB header dword into a new Tsub with an id and a type, plus a payload length, and
 * consumes only the header. The length and the Tsub stay in internal fields so the factory can
 * hand them to the payload state it builds next.
 */
using Intel.DAL.Common.BinaryUtilities;
using Intel.DAL.Services.Rdpi.Private.Common.Impl;
using static Intel.DAL.Services.Rdpi.Private.Common.Impl.RDPIPrivateDefs.Packetizers;

namespace Intel.DAL.Services.Rdpi.Private.Packetizers.Impl
{
    class TsubRdpiDwordState : RdpiDwordState
    {
        internal ushort TsubLength;
        internal Tsub Tsub;

        public TsubRdpiDwordState(ref uint[] buffer, ref RdpiPacket rdpiPacket) : base(ref buffer, ref rdpiPacket)
        {
        }
        public override uint Parse(uint position)
        {
            Tsub = new Tsub();

            uint raw = _buffer[position];
            Tsub.TsubId = (ushort)_tsubIDField.Get(raw);
            Tsub.InputTsubType = _determineTsubType(_tsubTypeField.Get(raw));
            TsubLength = (ushort)_tsubLenField.Get(raw);
            // The length field counts words minus one: field 0 gives 1 word, field 5 gives 6, and
            // 0xFFFF gives 0.
            TsubLength = (short)TsubLength == -1 ? (ushort)0 : (ushort)(TsubLength + 1);
            position++;
            _logger.DebugFormat("Parsing Tsub Dword state of type {0} and length {1}", Tsub.InputTsubType, TsubLength);
            return position;
        }

        private eInputTsubType _determineTsubType(uint value)
        {
            // Values in 0xE–0xF, 0x31–0xCF and 0xF0–0xFD are rejected. Any other value, such as
            // 0x20, is cast to the enum unchanged.
            if (((value >= 0xE) && (value <= 0xF)) ||
                ((value >= 0x31) && (value <= 0xCF)) ||
                ((value >= 0xF0) && (value <= 0xFD)))
            {
                throw new RdpiInputPacketizerException($"TSUB value {value} is a reserved type.");
            }
            return (eInputTsubType)value;
        }
        private static readonly BitField32 _tsubIDField = InputFields.TSUBID;
        private static readonly BitField32 _tsubTypeField = InputFields.TSUB_TYPE;
        private static readonly BitField32 _tsubLenField = InputFields.LENGTH;
    }
}
