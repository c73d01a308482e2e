/*
 * Growable list of ints that starts with room for 16 and doubles when full; ToArray copies out
 * only the added values.
 */
using System;

internal class IntList
{
    private int[] items;
    private int count;

    public int Count
    {
        get { return count; }
    }

    public int this[int index]
    {
        get { return items[index]; }
    }

    public IntList()
    {
        items = new int[16];
    }

    /// <summary>
    /// Returns the index the value was stored at.
    /// </summary>
    public int Add(int value)
    {
        if (count == items.Length)
        {
            int[] grown = new int[count * 2];
            Array.Copy(items, 0, grown, 0, count);
            items = grown;
        }
        items[count] = value;
        return count++;
    }

    public int[] ToArray()
    {
        int[] result = new int[count];
        Array.Copy(items, 0, result, 0, count);
        return result;
    }
}
