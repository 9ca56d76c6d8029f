/*
 * Checks that each EntryList keeps its own entry operands and that CompareWith orders by ascending
 * offset, then by descending count, with null ranked below any list. It also checks that
 * ByteReader decodes each length of compressed unsigned integer.
 */
using System;
using System.Collections.Generic;
using Xunit;

public partial class NumericValues
{
    public class EntryListTests
    {
        [Fact]
        public void EntryListKeepsItsOwnOperands()
        {
            EntryList list = new EntryList(4, 5);
            EntryList other = new EntryList(4, 5);
            Assert.Equal(4, list.GetOffset());
            Assert.Equal(5, list.GetCount());
            Assert.Empty(list.GetEntries());
            
            list.AddEntry(0x2A, 4, 2);
            list.AddEntry(0xFF, 6, 1);
            List<Operand> entries = list.GetEntries();
            Assert.Equal(new[] { 42, 4, 2 }, new int[] { entries[0].GetValue(), entries[0].GetPosition(), entries[0].GetLength() });
            Assert.Equal(new[] { 255, 6, 1 }, new int[] { entries[1].GetValue(), entries[1].GetPosition(), entries[1].GetLength() });
            // A second list built with the same offset and count stays empty, so entries are not
            // shared between instances.
            Assert.Empty(other.GetEntries());
        }
        
        [Fact]
        public void CompareWithOrdersByOffsetThenDescendingCount()
        {
            List<EntryList> lists = new List<EntryList> { new EntryList(4, 3), new EntryList(4, 5), new EntryList(1, 9) };
            lists.Sort((a, b) => a.CompareWith(b));
            Assert.Equal(new[] { "1,9", "4,5", "4,3" }, lists.ConvertAll(l => l.GetOffset() + "," + l.GetCount()));
            Assert.Equal(1, lists[0].CompareWith(null));
        }
        
        [Fact]
        public void ByteReaderReadsEachCompressedForm()
        {
            // 0x05 is 5. 0x81 0x02 is (0x01 << 8) | 0x02 = 258. 0xC0 starts four bytes, giving
            // 0x010203 = 66051. 0xDF FF FF FF gives 0x1FFFFFFF = 536870911.
            ByteReader reader = new ByteReader(new byte[] { 0x05, 0x81, 0x02, 0xC0, 0x01, 0x02, 0x03, 0xDF, 0xFF, 0xFF, 0xFF, 0x7F });
            Assert.Equal(5u, reader.ReadVarUInt());
            Assert.Equal(258u, reader.ReadVarUInt());
            Assert.Equal(66051u, reader.ReadVarUInt());
            Assert.Equal(536870911u, reader.ReadVarUInt());
            Assert.Equal(0x7F, reader.ReadByte());
            // Reading past the last byte throws, and so does a two-byte lead byte with nothing
            // after it.
            Assert.Throws<IndexOutOfRangeException>(() => reader.ReadByte());
            Assert.Throws<IndexOutOfRangeException>(() => new ByteReader(new byte[] { 0x81 }).ReadVarUInt());
        }
    }
}
