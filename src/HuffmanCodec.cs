/*
 * Compresses and expands byte arrays with a fixed Huffman code built once in the constructor from
 * a 256-entry weight table, one weight per byte value. BuildTree merges the two lightest nodes 255
 * times into a tree held in root, and AssignCodes walks that tree to fill codes with each byte's
 * bit length and bits. Encode writes those codes into a bit buffer through SetBit and puts a
 * header byte in front. Decode reads the header, then walks the same tree bit by bit through
 * GetBit. The weight table is constant, so any two instances build the same tree, and output from
 * one decodes in another.
 */
using System;
using System.Collections;

public sealed class HuffmanCodec
{
	/// <summary>
	/// Every slot of codes, leaves and branches is allocated before BuildTree runs, because
	/// BuildTree reuses these node objects instead of creating new ones. A failed build is only
	/// written to the console, and the constructor still completes.
	/// </summary>
	public HuffmanCodec()
	{
		this.root = new ListNode();
		this.codes = new HuffmanCode[256];
		this.leaves = new ListNode[256];
		this.branches = new ListNode[256];
		for (int i = 0; i < 256; i++)
		{
			this.codes[i] = new HuffmanCode();
			this.leaves[i] = new ListNode();
			this.branches[i] = new ListNode();
		}
		if (!this.BuildTree())
		{
			Console.WriteLine(StringTable.Get(1795909995));
		}
	}

	/// <summary>
	/// Walks the tree depth-first, appending 0 on the way to next and 1 on the way to previous, so
	/// the first step from the root ends up as the code's highest bit. For example, the path next,
	/// previous, previous gives bits 0b011 with length 3. A node with a null next is a leaf.
	/// Returns false if a branch has no previous, or if a branch sits at depth 32 or more. That
	/// depth check caps code lengths at 32 bits, which fits the 4 bytes per input byte that Encode
	/// reserves.
	/// </summary>
	private bool AssignCodes(ListNode node, int depth, long code)
	{
		if (node == null)
		{
			Console.WriteLine(StringTable.Get(1795910015));
			return false;
		}
		if (node.next != null)
		{
			if (node.previous == null)
			{
				Console.WriteLine(StringTable.Get(1795910054));
				return false;
			}
			if (depth >= 32)
			{
				Console.WriteLine(StringTable.Get(1795910031));
				return false;
			}
			return this.AssignCodes(node.next, depth + 1, code << 1) && this.AssignCodes(node.previous, depth + 1, (code << 1) + 1L);
		}
		else
		{
			this.codes[node.symbol].CodeLength = depth;
			this.codes[node.symbol].CodeBits = code;
			return true;
		}
	}

	/// <summary>
	/// Position counts bits from the start of buffer: it selects byte position/8 and mask
	/// 1&lt;&lt;(position%8), so bits fill each byte from its lowest bit upward. For example,
	/// position 11 touches byte 1 with mask 8.
	/// </summary>
	private void SetBit(byte[] buffer, int position, long value)
	{
		if (value != 0L)
		{
			byte[] target = buffer;
			int index = position / 8;
			target[index] |= this.bitMasks[position % 8];
			return;
		}
		// To clear the bit, the complement of the mask is built by flipping each bit of a one-byte
		// BitArray and then ANDed in, so only the addressed bit changes.
		byte mask = this.bitMasks[position % 8];
		BitArray bitArray = new BitArray(new byte[]
		{
			mask
		});
		for (int i = 0; i < 8; i++)
		{
			if (bitArray.Get(i))
			{
				bitArray.Set(i, false);
			}
			else
			{
				bitArray.Set(i, true);
			}
		}
		byte[] inverted = new byte[1];
		bitArray.CopyTo(inverted, 0);
		byte[] cleared = buffer;
		int clearIndex = position / 8;
		cleared[clearIndex] &= inverted[0];
	}

	/// <summary>
	/// Uses the same bit layout as SetBit, so Decode reads bits in the order Encode wrote them.
	/// </summary>
	private bool GetBit(byte[] buffer, int position)
	{
		return (this.ToUnsigned(buffer[position / 8]) & this.bitMasks[position % 8]) != 0;
	}

	/// <summary>
	/// Each round scans all non-null slots for the lightest and second-lightest weights. The
	/// comparisons are strict, so ties go to the lower index and the tree comes out the same on
	/// every run. The merged node takes the lightest node's slot and the other slot is emptied.
	/// After 255 rounds only the last branch remains, and it becomes root; only branches 0 to 254
	/// are ever used.
	/// </summary>
	private bool BuildTree()
	{
		double lowest = 1E+30;
		double secondLowest = 1E+30;
		int upperBound = this.leaves.GetUpperBound(0);
		ListNode[] nodes = new ListNode[upperBound + 1];
		ListNode node = new ListNode();
		for (int i = 0; i <= upperBound; i++)
		{
			nodes[i] = this.leaves[i];
			// Leaf symbols are the byte values 0 to 255 stored as chars, which Decode later turns
			// back into bytes.
			nodes[i].symbol = (char)i;
			nodes[i].weight = this.frequencies[i];
			nodes[i].next = null;
			nodes[i].previous = null;
			this.codes[i].CodeLength = 0;
		}
		for (int i = 0; i < 255; i++)
		{
			int lowestIndex = -1;
			int secondIndex = -1;
			lowest = 1E+30;
			secondLowest = 1E+30;
			for (int j = 0; j <= upperBound; j++)
			{
				if (nodes[j] != null)
				{
					if (nodes[j].weight < lowest)
					{
						secondIndex = lowestIndex;
						secondLowest = lowest;
						lowestIndex = j;
						lowest = nodes[j].weight;
					}
					else if (nodes[j].weight < secondLowest)
					{
						secondIndex = j;
						secondLowest = nodes[j].weight;
					}
				}
			}
			// Returns false, after printing the index it found, when fewer than two live nodes are
			// left for a round.
			if (lowestIndex < 0)
			{
				Console.WriteLine(StringTable.Get(1795910128) + lowestIndex.ToString());
				return false;
			}
			if (secondIndex < 0)
			{
				Console.WriteLine(StringTable.Get(1795910111) + secondIndex.ToString());
				return false;
			}
			node = this.branches[i];
			node.next = nodes[secondIndex];
			node.previous = nodes[lowestIndex];
			node.weight = nodes[secondIndex].weight + nodes[lowestIndex].weight;
			// Branches carry a placeholder symbol. They are told apart from leaves by a non-null
			// next, not by this value.
			node.symbol = 'ÿ';
			nodes[lowestIndex] = node;
			nodes[secondIndex] = null;
		}
		this.root = node;
		return this.AssignCodes(this.root, 0, 0L);
	}

	/// <summary>
	/// Copies the range from start up to, but not including, end into a new array; end must not be
	/// below start.
	/// </summary>
	private byte[] Slice(byte[] source, int start, int end)
	{
		int length = end - start;
		byte[] result = new byte[length];
		Array.Copy(source, start, result, 0, length);
		return result;
	}

	/// <summary>
	/// The first byte is a header. A value of 255 means the rest is stored bytes, returned as they
	/// are; any other value is the number of unused bits at the end of the last byte. For example,
	/// 3 bytes with header 3 give (3-1)*8-3 = 13 code bits. data must hold at least the header
	/// byte.
	/// </summary>
	public byte[] Decode(byte[] data)
	{
		string decoded = string.Empty;
		if (this.ToUnsigned(data[0]) == 255)
		{
			return this.Slice(data, 1, data.Length);
		}
		int bitCount = (data.Length - 1) * 8 - this.ToUnsigned(data[0]);
		int position = 0;
		data = this.Slice(data, 1, data.Length);
		while (position < bitCount)
		{
			// Each symbol starts at root and follows one bit per step, 1 to previous and 0 to
			// next, until it reaches a leaf.
			ListNode node = this.root;
			do
			{
				if (this.GetBit(data, position))
				{
					node = node.previous;
				}
				else
				{
					node = node.next;
				}
				position++;
			}
			while (node.next != null);
			decoded += new string(new char[]
			{
				node.symbol
			});
		}
		// Code page 28591 (ISO-8859-1) maps chars 0 to 255 to the same byte values, which turns
		// the leaf symbols back into the original bytes.
		return System.Text.Encoding.GetEncoding(28591).GetBytes(decoded);
	}

	public byte[] Encode(byte[] data)
	{
		// Four bytes per input byte, plus one, are reserved because no code is longer than 32
		// bits.
		byte[] bits = new byte[data.Length * 4 + 1];
		int bitCount = 0;
		for (int i = 0; i < data.Length; i++)
		{
			long code = this.codes[this.ToUnsigned(data[i])].CodeBits;
			for (int j = 0; j < this.codes[this.ToUnsigned(data[i])].CodeLength; j++)
			{
				// Bits are written from the code's lowest bit into the last slot of its span,
				// working backwards, so the highest bit lands first in the stream. For example,
				// length 3 with bits 0b101 sets bitCount+2, clears bitCount+1 and sets bitCount.
				this.SetBit(bits, bitCount + this.codes[this.ToUnsigned(data[i])].CodeLength - j - 1, code & 1L);
				code >>= 1;
			}
			bitCount += this.codes[this.ToUnsigned(data[i])].CodeLength;
		}
		// The size is one header byte plus the bytes needed for bitCount, rounded up. padding
		// counts the unused bits of the last byte, from 0 to 7, so it cannot collide with the raw
		// marker 255. For example, 13 bits give 3 bytes and padding 3.
		int byteCount = 1 + (bitCount + 7) / 8;
		int padding = 8 * (byteCount - 1) - bitCount;
		// When packing would not be shorter than the input plus its header, the input is stored
		// raw after a 255 header. Empty input always takes this path and yields the single byte
		// 255.
		if (byteCount >= data.Length + 1)
		{
			byte[] raw = new byte[data.Length + 1];
			raw[0] = byte.MaxValue;
			for (int k = 0; k < data.Length; k++)
			{
				raw[k + 1] = data[k];
			}
			return raw;
		}
		byte[] packed = new byte[byteCount];
		packed[0] = (byte)padding;
		for (int l = 0; l < byteCount - 1; l++)
		{
			packed[l + 1] = bits[l];
		}
		return packed;
	}

	/// <summary>
	/// Returns the byte as an int from 0 to 255, used to index codes.
	/// </summary>
	public int ToUnsigned(byte value)
	{
		if (value >= 0)
		{
			return value;
		}
		return 256 + value;
	}

	private ListNode root;

	/// <summary>
	/// Holds the code length and bits for each byte value, filled by AssignCodes.
	/// </summary>
	private HuffmanCode[] codes;

	/// <summary>
	/// Holds one reusable leaf node per byte value; branches supplies the reusable internal nodes
	/// for BuildTree.
	/// </summary>
	private ListNode[] leaves;

	private ListNode[] branches;

	private byte[] bitMasks = new byte[]
	{
		1,
		2,
		4,
		8,
		16,
		32,
		64,
		128
	};

	/// <summary>
	/// Fixed weights, indexed by byte value, that BuildTree uses to shape the tree. Changing any
	/// entry changes the codes, so data encoded before the change will not decode after it.
	/// </summary>
	private double[] frequencies = new double[]
	{
		0.14473691,
		0.01147017,
		0.00167522,
		0.03831121,
		0.00356579,
		0.03811315,
		0.00178254,
		0.00199644,
		0.00183511,
		0.00225716,
		0.0021124,
		0.00308829,
		0.00172852,
		0.00186608,
		0.00215921,
		0.00168891,
		0.00168603,
		0.00218586,
		0.00284414,
		0.00161833,
		0.00196043,
		0.00151029,
		0.00173932,
		0.0021837,
		0.00934121,
		0.0022053,
		0.00381211,
		0.00185456,
		0.00194675,
		0.00161977,
		0.0018668,
		0.00182071,
		0.06421956,
		0.00537786,
		0.00514019,
		0.00487155,
		0.00493925,
		0.00503143,
		0.00514019,
		0.0045352,
		0.00454241,
		0.00485642,
		0.00422407,
		0.00593387,
		0.0045813,
		0.00343687,
		0.00342823,
		0.00531592,
		0.0032489,
		0.00333388,
		0.00308613,
		0.00293776,
		0.00258918,
		0.00259278,
		0.00377105,
		0.00267488,
		0.00227516,
		0.00415997,
		0.00248763,
		0.00301555,
		0.00220962,
		0.0020699,
		0.00270369,
		0.00231694,
		0.00273826,
		0.00450928,
		0.0038438,
		0.00504728,
		0.00221251,
		0.00376961,
		0.0023299,
		0.00312574,
		0.00291688,
		0.00280236,
		0.00252436,
		0.00229461,
		0.00294353,
		0.00241201,
		0.0036659,
		0.0019986,
		0.00257838,
		0.0022586,
		0.00260646,
		0.00187256,
		0.00266552,
		0.00242641,
		0.0021945,
		0.00192082,
		0.00182071,
		0.0218593,
		0.00157439,
		0.00164353,
		0.00161401,
		0.00187544,
		0.00186248,
		0.03338637,
		0.00186968,
		0.00172132,
		0.00148509,
		0.00177749,
		0.0014462,
		0.00192442,
		0.00169683,
		0.00209439,
		0.00209439,
		0.00259062,
		0.00194531,
		0.00182359,
		0.00159096,
		0.00145196,
		0.00128199,
		0.00158376,
		0.00171412,
		0.00243433,
		0.00345704,
		0.00156359,
		0.001457,
		0.00157007,
		0.00232342,
		0.00154198,
		0.0014073,
		0.00288807,
		0.0015283,
		0.00151246,
		0.00250203,
		0.0022442,
		0.00161761,
		0.00714383,
		0.08188576,
		0.00802537,
		0.00119484,
		0.00123805,
		0.05632671,
		0.00305156,
		0.00105584,
		0.00105368,
		0.00099246,
		0.00090459,
		0.00109473,
		0.00115379,
		0.00261223,
		0.00105656,
		0.00124381,
		0.00100326,
		0.0012755,
		0.00089739,
		0.00162481,
		0.0010083,
		0.00097229,
		0.00078864,
		0.0010724,
		0.00084409,
		0.0026576,
		0.00116891,
		0.00073102,
		0.00075695,
		0.00093916,
		0.0010688,
		0.00086786,
		0.001856,
		0.00608367,
		0.001336,
		0.00075695,
		0.00122077,
		0.00566955,
		0.00108249,
		0.00259638,
		0.00077063,
		0.00166586,
		0.00090387,
		0.00087074,
		0.00084914,
		0.00130935,
		0.00162409,
		0.00085922,
		0.0009334,
		0.00093844,
		0.00087722,
		0.00108249,
		0.00098598,
		0.00095933,
		0.00427593,
		0.00496661,
		0.00102775,
		0.00159312,
		0.00118404,
		0.00114947,
		0.00104936,
		0.00154342,
		0.00140082,
		0.00115883,
		0.00110769,
		0.00161112,
		0.00169107,
		0.00107816,
		0.00142747,
		0.00279804,
		0.00085922,
		0.00116315,
		0.00119484,
		0.00128559,
		0.00146204,
		0.00130215,
		0.00101551,
		0.00091756,
		0.00161184,
		0.00236375,
		0.00131872,
		0.0021412,
		0.00088875,
		0.0013857,
		0.0021196,
		0.0009406,
		0.00088083,
		0.00094564,
		0.00090243,
		0.0010616,
		0.00088659,
		0.00114514,
		0.00095861,
		0.00108753,
		0.00124165,
		0.00427016,
		0.00159384,
		0.00170547,
		0.00104431,
		0.00091395,
		0.00095789,
		0.00134681,
		0.00095213,
		0.00105944,
		0.00094132,
		0.00141883,
		0.00102127,
		0.00101911,
		0.00082105,
		0.00158448,
		0.00102631,
		0.00087938,
		0.0013929,
		0.00114658,
		0.00095501,
		0.00161329,
		0.00126542,
		0.00113218,
		0.00123661,
		0.00101695,
		0.0011293,
		0.00317976,
		0.00085346,
		0.0010119,
		0.00189849,
		0.00105728,
		0.00186824,
		0.00092908,
		0.00160896
	};
}
