/// <summary>
/// Pairs the literal/length decoding tree with the distance tree.
/// </summary>
internal sealed class HuffmanTrees
{
    internal HuffmanNode LiteralTree;
    internal HuffmanNode DistanceTree;
}
