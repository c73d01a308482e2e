/// <summary>
/// A symbol's canonical code and its length in bits; length 0 means the symbol has no code.
/// </summary>
internal struct HuffmanSymbol
{
    internal int Code;
    internal int Length;
}
