/*
 * Declares shared enumerations for logic levels, signal edges, edge sides, bit shift order, parity
 * modes and value display formats.
 */
namespace Logic
{
    public enum Binary
    {
        High,
        Low
    }

    public enum Edge
    {
        Posedge,
        Negedge,
        None
    }

    public enum EdgeSide
    {
        Leading,
        Trailing
    }

    public enum ShiftOrder
    {
        MsbFirst,
        LsbFirst
    }

    public enum Parity
    {
        None,
        Even,
        Odd
    }

    public enum DisplayBase
    {
        Octal,
        Decimal,
        Hexadecimal,
        ASCII,
        Signed,
        Unsigned
    }
}
