// A node of HuffmanCodec's code tree: a leaf holds a byte value, a branch its two children.
public sealed class ListNode
{
    public ListNode next;
    public ListNode previous;
    public char symbol;
    public double weight;
}

// HuffmanCodec's code for one byte value: its length in bits and the bits themselves.
public sealed class HuffmanCode
{
    public int CodeLength;
    public long CodeBits;
}
