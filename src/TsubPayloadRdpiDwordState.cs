/*
 * Takes the payload words of a TSUB whose header was parsed just before. It either adds that Tsub
 * to the packet with its own payload, or appends the words to the payload of a Tsub of the same
 * type already in the packet. The length and the Tsub come from the header state through the
 * factory, and the returned position skips the whole payload.
 */
using Intel.DAL.Common.BinaryUtilities;
using Intel.DAL.Services.Rdpi.Private.Common.Impl;
using System;

namespace Intel.DAL.Services.Rdpi.Private.Packetizers.Impl
{
    class TsubPayloadRdpiDwordState : RdpiDwordState
    {
        private ushort _tsubLength;
        private Tsub _tsub;

        /// <summary>
        /// This constructor always throws. Only the one that takes a length and a Tsub builds a
        /// usable state.
        /// </summary>
        internal TsubPayloadRdpiDwordState(ref uint[] buffer, ref RdpiPacket rdpiPacket) : base(ref buffer, ref rdpiPacket)
        {
            throw new NotImplementedException("TsubPayloadRdpiDwordState needs to use a different constructor");
        }
        internal TsubPayloadRdpiDwordState(ref uint[] buffer, ref RdpiPacket rdpiPacket, ushort tsubLength, Tsub tsub) : base(ref buffer, ref rdpiPacket)
        {
            _tsubLength = tsubLength;
            _tsub = tsub;
        }
        public override uint Parse(uint position)
        {
            // These are the words left from the current position on. A length of 0 passes the
            // check and leads to an empty payload.
            uint byteCodeLength = (uint)(_buffer.Length - position);

            if (_tsubLength > byteCodeLength)
            {
                throw new RdpiInputPacketizerException("TSUB Length is larger than Byte Code Array.");
            }

            // Search if there is an existing TSUB of the same type.  
            Tsub currentTsub = null;
            // When several Tsubs match, the loop keeps the last one, and each match is
            // type-checked before it is taken.
            foreach (var tsub in _rdpiPacket.Tsubs)
            {
                if (tsub.InputTsubType == _tsub.InputTsubType)
                {
                    // Only these six types may appear more than once and have their payloads
                    // joined. A repeat of any other type throws.
                    switch (_tsub.InputTsubType)
                    {
                        case eInputTsubType.DIRECT_MEMORY_ACCESS:
                        case eInputTsubType.INDIRECT_MEMORY_ACCESS:
                        case eInputTsubType.M2R:
                        case eInputTsubType.DMA_COPY:
                        case eInputTsubType.BC_BRANCH:
                        case eInputTsubType.BC_COPY:
                            break;
                        default:
                            throw new RdpiInputPacketizerException("Trying to append TSUB payload of invalid type.");
                    }
                    currentTsub = tsub;
                }
            }


            if (currentTsub == null)
            {
                // When the payload is the whole buffer, the buffer is used as the data rather than
                // a copy.
                if (position == 0 && byteCodeLength == _tsubLength)
                {
                    _tsub.TsubPayload = new BitData();
                    _tsub.TsubPayload.Data = _buffer;
                }
                else
                {
                    _tsub.TsubPayload = new BitData();
                    _tsub.TsubPayload.Data = new uint[_tsubLength];
                    Buffer.BlockCopy(_buffer, 4 * (Int32)position, _tsub.TsubPayload.Data, 0, 4 * _tsubLength);
                }
                _rdpiPacket.Tsubs.Add(_tsub);
            }
            else
            {
                // For example, an existing BitSize of 64 (2 words) and a length of 3 give a
                // capacity of 160, and 12 bytes are copied to byte offset 8, after which BitSize
                // becomes 160. In this case the new _tsub object is not added to the packet.
                currentTsub.TsubPayload.BitCapacity = currentTsub.TsubPayload.BitSize + _tsubLength * 32;
                Int32 destination = currentTsub.TsubPayload.BitSize / 8;
                Buffer.BlockCopy(_buffer, 4 * (Int32)position, currentTsub.TsubPayload.Data, destination, 4 * _tsubLength);
                currentTsub.TsubPayload.BitSize = currentTsub.TsubPayload.BitCapacity;
            }

            return position + _tsubLength;

        }
    }
}
