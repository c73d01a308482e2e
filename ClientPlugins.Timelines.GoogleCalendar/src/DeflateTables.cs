/*
 * Holds the DEFLATE constant tables and the Huffman helpers built on them. The static constructor
 * fills the length and distance tables and the fixed codes, then builds the fixed decoding trees
 * from those codes. Code lengths become canonical codes in AssignCodes and bit-by-bit trees in
 * BuildTree, while ComputeLengths derives length-limited lengths from frequencies by
 * package-merge. RunLengthEncode packs a code-length sequence using the repeat symbols 16, 17 and
 * 18.
 */
using System;

internal sealed class DeflateTables
{
    /// <summary>
    /// Indexed by symbol; each Code is read from the highest of its Length bits down.
    /// </summary>
    internal static HuffmanSymbol[] FixedLiteralCodes;
    internal static HuffmanSymbol[] FixedDistanceCodes;
    internal static HuffmanTrees FixedTrees;
    internal static readonly int[] CodeLengthOrder;
    internal static readonly int[] LengthBases;
    internal static readonly int[] LengthExtraBits;
    internal static readonly int[] DistanceBases;
    internal static readonly int[] DistanceExtraBits;

    static DeflateTables()
    {
        FixedLiteralCodes = new HuffmanSymbol[288];
        FixedDistanceCodes = new HuffmanSymbol[32];

        CodeLengthOrder = new int[] { 16, 17, 18, 0, 8, 7, 9, 6, 10, 5, 11, 4, 12, 3, 13, 2, 14, 1, 15 };

        // Indexed by length symbol minus 257; 258 is the last entry and gets no extra bits.
        LengthBases = new int[]
        {
            3, 4, 5, 6, 7, 8, 9, 10, 11, 13, 15, 17, 19, 23, 27, 31,
            35, 43, 51, 59, 67, 83, 99, 115, 131, 163, 195, 227, 258
        };

        LengthExtraBits = new int[29];
        // Indices 8 to 27 gain one extra bit every four entries: index 9, base 13, gets 1 bit and
        // covers 13 and 14.
        int lengthExtra = 0;
        for (int i = 8; i < 28; i++)
        {
            if (i % 4 == 0)
                lengthExtra++;
            LengthExtraBits[i] = lengthExtra;
        }

        DistanceBases = new int[]
        {
            1, 2, 3, 4, 5, 7, 9, 13, 17, 25, 33, 49, 65, 97, 129, 193,
            257, 385, 513, 769, 1025, 1537, 2049, 3073, 4097, 6145,
            8193, 12289, 16385, 24577
        };

        DistanceExtraBits = new int[30];
        // From index 4 the count grows by one every two entries: index 13, base 97, gets 5 bits
        // and covers 97 to 128.
        int distanceExtra = 0;
        for (int i = 4; i < 30; i++)
        {
            if (i % 2 == 0)
                distanceExtra++;
            DistanceExtraBits[i] = distanceExtra;
        }

        // The ranges form one prefix code: the 7-bit codes 0 to 23 sit below the 8-bit codes 48 to
        // 199 shifted down a bit, and the 9-bit codes start at 400, past those.
        for (int i = 0; i <= 143; i++)
        {
            FixedLiteralCodes[i].Code = 48 + i;
            FixedLiteralCodes[i].Length = 8;
        }
        for (int i = 144; i <= 255; i++)
        {
            FixedLiteralCodes[i].Code = 400 + i - 144;
            FixedLiteralCodes[i].Length = 9;
        }
        for (int i = 256; i <= 279; i++)
        {
            FixedLiteralCodes[i].Code = i - 256;
            FixedLiteralCodes[i].Length = 7;
        }
        for (int i = 280; i <= 287; i++)
        {
            FixedLiteralCodes[i].Code = 192 + i - 280;
            FixedLiteralCodes[i].Length = 8;
        }
        for (int i = 0; i <= 31; i++)
        {
            FixedDistanceCodes[i].Code = i;
            FixedDistanceCodes[i].Length = 5;
        }

        // Must come last, as BuildTrees reads the codes filled in above.
        FixedTrees = BuildTrees(FixedLiteralCodes, FixedDistanceCodes);
    }

    internal static int DotProduct(int[] left, int[] right)
    {
        int sum = 0;
        for (int i = 0; i < left.Length; i++)
            sum += left[i] * right[i];
        return sum;
    }

    /// <summary>
    /// Counts the bits for the coded symbols under the fixed codes, without extra bits; the arrays
    /// may hold at most 288 and 32 entries.
    /// </summary>
    internal static int GetEncodedBitCount(int[] literalFrequencies, int[] distanceFrequencies)
    {
        int bits = 0;
        for (int i = 0; i < literalFrequencies.Length; i++)
            bits += literalFrequencies[i] * FixedLiteralCodes[i].Length;
        for (int i = 0; i < distanceFrequencies.Length; i++)
            bits += distanceFrequencies[i] * FixedDistanceCodes[i].Length;
        return bits;
    }

    internal static HuffmanSymbol[] CreateSymbols(int[] lengths)
    {
        HuffmanSymbol[] symbols = new HuffmanSymbol[lengths.Length];
        for (int i = 0; i < lengths.Length; i++)
            symbols[i].Length = lengths[i];
        AssignCodes(symbols);
        return symbols;
    }

    /// <summary>
    /// Shorter codes come first, and codes of equal length go in symbol order. Lengths {2, 1, 3, 3}
    /// give first codes 0, 2 and 6 per length, so the symbols get 10, 0, 110 and 111. Needs at
    /// least one symbol.
    /// </summary>
    internal static void AssignCodes(HuffmanSymbol[] symbols)
    {
        int maxLength = symbols[0].Length;
        for (int i = 1; i < symbols.Length; i++)
        {
            if (maxLength < symbols[i].Length)
                maxLength = symbols[i].Length;
        }

        int[] lengthCounts = new int[maxLength + 1];
        for (int i = 0; i < symbols.Length; i++)
            lengthCounts[symbols[i].Length]++;

        int[] nextCodes = new int[maxLength + 1];
        int code = 0;
        // Unused symbols must not take code space.
        lengthCounts[0] = 0;
        for (int bits = 1; bits <= maxLength; bits++)
        {
            code = (code + lengthCounts[bits - 1]) << 1;
            nextCodes[bits] = code;
        }

        for (int i = 0; i < symbols.Length; i++)
        {
            int length = symbols[i].Length;
            if (length != 0)
            {
                symbols[i].Code = nextCodes[length];
                nextCodes[length]++;
            }
        }
    }

    internal static HuffmanTrees BuildTrees(HuffmanSymbol[] literalSymbols, HuffmanSymbol[] distanceSymbols)
    {
        return new HuffmanTrees
        {
            LiteralTree = BuildTree(literalSymbols),
            DistanceTree = BuildTree(distanceSymbols)
        };
    }

    /// <summary>
    /// Root-to-leaf paths spell the codes, left for 0 and right for 1; symbols of length 0 are left
    /// out.
    /// </summary>
    internal static HuffmanNode BuildTree(HuffmanSymbol[] symbols)
    {
        LeafEntry[] entries = new LeafEntry[symbols.Length];
        int count = 0;
        for (int i = 0; i < symbols.Length; i++)
        {
            if (symbols[i].Length > 0)
            {
                LeafEntry entry = default(LeafEntry);
                entry.Node = symbols[i];
                entry.Index = (ushort)i;
                entries[count++] = entry;
            }
        }
        return BuildSubtree(entries, count, 0, 0);
    }

    /// <summary>
    /// An entry whose whole code equals prefix makes this node a leaf; the others split on their
    /// next bit, highest first. With no entries the node is an inner node without children.
    /// </summary>
    private static HuffmanNode BuildSubtree(LeafEntry[] entries, int count, int prefix, int depth)
    {
        LeafEntry[] zeroBranch = new LeafEntry[count];
        LeafEntry[] oneBranch = new LeafEntry[count];
        HuffmanNode node = new HuffmanNode();
        node.IsLeaf = false;
        int oneCount = 0, zeroCount = 0;

        for (int i = 0; i < count; i++)
        {
            LeafEntry entry = entries[i];
            if (entry.Node.Length == depth && entry.Node.Code == prefix)
            {
                node.IsLeaf = true;
                node.Symbol = entry.Index;
                continue;
            }

            if (((entry.Node.Code >> (entry.Node.Length - depth - 1)) & 1) != 0)
                oneBranch[oneCount++] = entry;
            else
                zeroBranch[zeroCount++] = entry;
        }

        if (!node.IsLeaf)
        {
            if (zeroCount > 0)
                node.Left = BuildSubtree(zeroBranch, zeroCount, prefix << 1, depth + 1);
            if (oneCount > 0)
                node.Right = BuildSubtree(oneBranch, oneCount, (prefix << 1) | 1, depth + 1);
        }
        return node;
    }

    internal static void LookupLength(int code, out int baseLength, out int extraBits)
    {
        baseLength = LengthBases[code - 257];
        extraBits = LengthExtraBits[code - 257];
    }

    /// <summary>
    /// Takes lengths 3 to 258. A search miss gives the complement of the next larger base, so one
    /// step back picks the largest base not above length: 14 misses at index 10, steps to 9 (base
    /// 13), and gives symbol 266 with extra value 1 in 1 bit.
    /// </summary>
    internal static void FindLengthCode(int length, out int code, out int extraValue, out int extraBits)
    {
        int index = Array.BinarySearch(LengthBases, length);
        if (index < 0)
            index = ~index - 1;
        code = index + 257;
        extraValue = length - LengthBases[index];
        extraBits = LengthExtraBits[index];
    }

    /// <summary>
    /// Distance 100 falls to index 13 (base 97), which gives symbol 13 with extra value 3 in 5
    /// bits.
    /// </summary>
    internal static void FindDistanceCode(int distance, out int code, out int extraValue, out int extraBits)
    {
        int index = Array.BinarySearch(DistanceBases, distance);
        if (index < 0)
            index = ~index - 1;
        code = index;
        extraValue = distance - DistanceBases[index];
        extraBits = DistanceExtraBits[index];
    }

    internal static int[] ComputeLimitedLengths(int[] frequencies, int maxBits)
    {
        return HuffmanLengths.ComputeLengths(frequencies, maxBits);
    }

    internal static int[] ComputeDefaultLengths(int[] frequencies)
    {
        return HuffmanLengths.ComputeLengths(frequencies, 15);
    }

    /// <summary>
    /// The counts match RunLengthEncode: 16 repeats a length 3 to 6 times, while 17 and 18 repeat
    /// zero 3 to 10 and 11 to 138 times.
    /// </summary>
    internal static int GetRepeatExtraBits(int symbol)
    {
        switch (symbol)
        {
            case 16:
                return 2;
            case 17:
                return 3;
            case 18:
                return 7;
            default:
                return 0;
        }
    }

    /// <summary>
    /// Each 16, 17 or 18 in the output is followed by its extra value as a separate entry; plain
    /// lengths stand alone.
    /// </summary>
    internal static int[] RunLengthEncode(int[] lengths, int offset, int count)
    {
        IntList output = new IntList();
        int i = 0;
        while (i < count)
        {
            if (lengths[offset + i] == 0)
            {
                int run = 0;
                do
                {
                    run++;
                }
                while (i + run < count && run < 138 && lengths[offset + i + run] == 0);

                // One or two zeros stay plain; the 138 cap keeps run - 11 within 7 bits.
                if (run < 3)
                {
                    if (run >= 1)
                        output.Add(0);
                    if (run >= 2)
                        output.Add(0);
                }
                else if (run < 11)
                {
                    output.Add(17);
                    output.Add(run - 3);
                }
                else
                {
                    output.Add(18);
                    output.Add(run - 11);
                }
                i += run;
            }
            else
            {
                // For 5,5,5,5,5 the output is 5, 16, 1; with fewer than 3 copies nothing more is
                // taken, and later passes write them one by one.
                int value = lengths[offset + i++];
                output.Add(value);

                int repeat = 0;
                while (i + repeat < count && repeat < 6 && lengths[offset + i + repeat] == value)
                    repeat++;

                if (repeat >= 3)
                {
                    output.Add(16);
                    output.Add(repeat - 3);
                    i += repeat;
                }
            }
        }
        return output.ToArray();
    }

    private sealed class HuffmanLengths
    {
        /// <summary>
        /// Sorts symbols by frequency with their indices carried along; zero frequencies get length
        /// 0, a single used symbol gets 1, and the lengths go back to the original positions.
        /// </summary>
        internal static int[] ComputeLengths(int[] frequencies, int maxBits)
        {
            int[] indices = new int[frequencies.Length];
            int[] sorted = new int[frequencies.Length];
            for (int i = 0; i < indices.Length; i++)
                indices[i] = i;

            Array.Copy(frequencies, sorted, frequencies.Length);
            Array.Sort(sorted, indices);

            int firstNonZero = 0;
            while (firstNonZero < sorted.Length && sorted[firstNonZero] == 0)
                firstNonZero++;

            int[] weights = new int[sorted.Length - firstNonZero];
            Array.Copy(sorted, firstNonZero, weights, 0, weights.Length);

            int[] lengths;
            if (weights.Length == 0)
                lengths = new int[0];
            else if (weights.Length == 1)
                lengths = new int[] { 1 };
            else
                lengths = PackageMerge(weights, maxBits);

            int[] result = new int[frequencies.Length];
            for (int i = 0; i < lengths.Length; i++)
                result[indices[i + firstNonZero]] = lengths[i];
            return result;
        }

        /// <summary>
        /// A symbol's length is the number of levels at which it is chosen. For weights 1, 1, 2
        /// with maxBits 2, level 1 is 1, 1, 2, 2 and all four are taken. That gives each symbol 1
        /// plus one package, which takes both 1s at level 0, so the lengths are 2, 2, 1.
        /// </summary>
        private static int[] PackageMerge(int[] weights, int maxBits)
        {
            int symbolCount = weights.Length;
            int[][] levels = new int[maxBits][];
            levels[0] = weights;

            int[] packages = new int[weights.Length / 2];
            for (int i = 0; i < packages.Length; i++)
                packages[i] = weights[i * 2] + weights[i * 2 + 1];

            for (int level = 1; level < maxBits; level++)
            {
                int[] merged = Merge(packages, weights);
                levels[level] = merged;
                packages = new int[merged.Length / 2];
                for (int i = 0; i < packages.Length; i++)
                    packages[i] = merged[i * 2] + merged[i * 2 + 1];
            }

            int[] lengths = new int[symbolCount];
            // 2(n - 1) items are taken at the top; each package stands for two items one level
            // down.
            int take = symbolCount - 1;
            for (int level = maxBits - 1; level >= 0; level--)
            {
                int[] row = levels[level];
                int packageCount = 0;
                int symbol = 0;
                for (int j = 0; j < take * 2; j++)
                {
                    // Weights are told apart from packages by value, which works because Merge
                    // puts a weight before an equal package.
                    if (symbol < weights.Length && weights[symbol] == row[j])
                    {
                        lengths[symbol]++;
                        symbol++;
                    }
                    else
                    {
                        packageCount++;
                    }
                }
                take = packageCount;
            }
            return lengths;
        }

        /// <summary>
        /// On equal values the item from second comes first.
        /// </summary>
        private static int[] Merge(int[] first, int[] second)
        {
            int[] merged = new int[first.Length + second.Length];
            int i = 0, j = 0, k = 0;
            while (i < first.Length && j < second.Length)
            {
                if (first[i] < second[j])
                    merged[k++] = first[i++];
                else
                    merged[k++] = second[j++];
            }
            while (i < first.Length)
                merged[k++] = first[i++];
            while (j < second.Length)
                merged[k++] = second[j++];
            return merged;
        }
    }

    private struct LeafEntry
    {
        internal HuffmanSymbol Node;
        internal ushort Index;
    }
}
