/*
 * Checks the single-value cells against two's-complement results. Enum cells convert through the
 * enum's underlying number, char and short cells widen to a 32-bit numeric cell, and Accessor
 * wraps a ushort into narrower types. Each CloneValue is shown to copy the value, so a later
 * SetObject leaves the clone unchanged. Normalize is checked for the tag it puts on a narrowed
 * result.
 */
using System;
using Xunit;

public partial class NumericValues
{
    public class CellTests
    {
        /// <summary>
        /// These enums declare no members, but a cast still gives them any value of their
        /// underlying type, which is all the tests need.
        /// </summary>
        private enum SByteEnum : sbyte
        {
        }
        
        private enum ByteEnum : byte
        {
        }
        
        private enum UInt32Enum : uint
        {
        }
        
        private enum Int64Enum : long
        {
        }
        
        private enum UInt64Enum : ulong
        {
        }
        
        [Fact]
        public void EnumValueConvertsThroughItsNumber()
        {
            EnumValue small = new EnumValue((SByteEnum)(-3));
            Assert.Equal((SByteEnum)(-3), small.GetObject());
            Assert.Equal(typeof(SByteEnum), small.GetValueType());
            Assert.Equal(-3, small.ToInt16());
            // -3 read as an unsigned 16-bit value wraps to 65536 - 3 = 65533.
            Assert.Equal(65533, small.ToUInt16());
            Assert.Equal(-3, small.ToNInt());
            
            EnumValue unsigned = new EnumValue((ByteEnum)200);
            // 200 does not fit in a signed byte and wraps to 200 - 256 = -56.
            Assert.Equal(-56, unsigned.ToSByte());
            Assert.Equal(200u, unsigned.ToNUInt());
        }
        
        [Fact]
        public void EnumValueKeepsTheBitsOfWideEnums()
        {
            EnumValue unsigned = new EnumValue((UInt32Enum)0xFFFFFFF0);
            Assert.Equal(4294967280u, unsigned.ToUInt32());
            Assert.Equal(4294967280ul, unsigned.ToUInt64());
            
            EnumValue negative = new EnumValue((Int64Enum)(-(1L << 40)));
            // The negative 64-bit value keeps its bits when read unsigned, so the expected result
            // is the unchecked cast.
            Assert.Equal(unchecked((ulong)-(1L << 40)), negative.ToUInt64());
            Assert.Equal(-(1L << 40), negative.ToNInt());
            
            Assert.Equal(ulong.MaxValue, new EnumValue((UInt64Enum)ulong.MaxValue).ToUInt64());
        }
        
        [Fact]
        public void EnumValueRejectsNullAndNonEnumsAndClonesItsValue()
        {
            EnumValue cell = new EnumValue((ByteEnum)7);
            StackValue clone = cell.CloneValue();
            // A null throws ArgumentException and a boxed int that is not an enum throws
            // InvalidCastException, and the next check shows that neither call changed the stored
            // 7.
            Assert.Throws<ArgumentException>(() => cell.SetObject(null));
            Assert.Throws<InvalidCastException>(() => cell.SetObject(5));
            Assert.Equal(7u, cell.ToUInt32());
            
            cell.SetObject((ByteEnum)9);
            Assert.Equal(9, cell.ToByte());
            Assert.Equal((ByteEnum)7, clone.GetObject());
        }
        
        [Fact]
        public void CharValueWidensToInt32()
        {
            CharValue cell = new CharValue('A');
            Assert.Equal(65, cell.ToNumeric().GetObject());
            StackValue clone = cell.CloneValue();
            cell.SetObject('B');
            Assert.Equal('B', cell.GetObject());
            Assert.Equal('A', clone.GetObject());
        }
        
        [Fact]
        public void AccessorWrapsNarrowConversions()
        {
            // 300 keeps only its low byte, 300 - 256 = 44, and 65535 read as a signed 16-bit value
            // is -1.
            Assert.Equal(44, new Accessor(300).ToSByte());
            Assert.Equal(-1, new Accessor(65535).ToInt16());
            Accessor cell = new Accessor(1);
            StackValue clone = cell.CloneValue();
            cell.SetObject(2);
            Assert.Equal(2, cell.ToNumeric().GetObject());
            Assert.Equal((ushort)1, clone.GetObject());
        }
        
        [Fact]
        public void NormalizeFlagsOverflowByTheSourceSign()
        {
            StackValue tagged = new Int32Value(70000);
            tagged.SetTag(1);
            StackValue result = Accessor.Normalize(tagged);
            // 70000 loses its bit 16, so 70000 - 65536 = 4464, and the result carries tag 4.
            Assert.Equal(4464, result.GetObject());
            Assert.Equal(4, result.GetTag());
            
            StackValue signed = new Int32Value(40000);
            // 40000 gets tag 4 when untagged but 0 after SetTag(1), so the source's tag changes
            // the range the result is checked against.
            Assert.Equal(4, Accessor.Normalize(signed).GetTag());
            signed.SetTag(1);
            Assert.Equal(0, Accessor.Normalize(signed).GetTag());
        }
        
        [Fact]
        public void Int16ValueSignExtends()
        {
            Int16Value cell = new Int16Value(-1);
            // -1 sign-extends to all 32 bits set, 4294967295, when read as unsigned.
            Assert.Equal(4294967295u, cell.ToUInt32());
            Assert.Equal(-1, cell.ToNumeric().GetObject());
            StackValue clone = cell.CloneValue();
            cell.SetObject(5);
            Assert.Equal((short)5, cell.GetObject());
            Assert.Equal((short)-1, clone.GetObject());
        }
    }
}
