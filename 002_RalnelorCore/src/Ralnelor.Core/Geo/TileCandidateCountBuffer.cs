/*
 * A struct holding 256 ints inline, with no separate heap array.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Runtime.CompilerServices;

namespace Ralnelor.Core.Geo;

[InlineArray(256)]
internal struct TileCandidateCountBuffer
{
    private int _value;
}
