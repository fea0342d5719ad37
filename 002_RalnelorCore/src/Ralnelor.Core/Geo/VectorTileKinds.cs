/*
 * Byte-sized enums with fixed codes that tag a vector feature's geometry kind and an attribute
 * value's type.
 */
using System.Buffers.Binary;
using System.Text.Json;

namespace Ralnelor.Core.Geo;

public enum VectorGeometryKind : byte
{
    Unknown = 0,
    Point = 1,
    Line = 2,
    Polygon = 3
}

public enum VectorValueKind : byte
{
    Text = 0,
    Number = 1,
    Integer = 2,
    Boolean = 3
}
