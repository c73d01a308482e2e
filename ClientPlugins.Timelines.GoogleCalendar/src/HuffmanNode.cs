/// <summary>
/// Tree node: a leaf holds Symbol; inner nodes branch Left on 0 and Right on 1.
/// </summary>
internal sealed class HuffmanNode
{
    internal bool IsLeaf;
    internal ushort Symbol;
    internal HuffmanNode Left;
    internal HuffmanNode Right;
}
