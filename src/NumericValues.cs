/*
 * Models typed values as cells that share one abstract base: each cell holds a boxed value behind
 * GetObject and SetObject, can clone itself, and converts to integral, floating, char, boolean or
 * native-sized types, by default by passing the held object to System.Convert. ValueBase narrows
 * by truncating its 64-bit value, and Int32Value and Int64Value are the plain numeric cells. The
 * char, ushort and short cells widen to an Int32Value through ToNumeric, while an enum cell hands
 * most conversions to an inner numeric cell. Each cell carries an int tag; Normalize and
 * FromNumeric read its lowest bit, and they and CastTo return Int32Value results that carry flag
 * bits. A byte reader decodes 1-, 2- or 4-byte unsigned integers, and EntryList groups byte
 * operands under an offset and count with an ordering between lists.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Collections.Generic;

public partial class NumericValues
{
    private sealed partial class EnumValue : ValueBase
    {
        /// <summary>
        /// Null is rejected with ArgumentException, and a non-enum fails the cast with
        /// InvalidCastException. The enum is kept for GetObject and GetValueType, and its number is
        /// cached in inner for the conversions below. Both fields are replaced together, so they
        /// describe the same value.
        /// </summary>
        public override void SetObject(object value)
        {
            if (value == null)
            {
                throw new ArgumentException();
            }
            this.enumValue = (Enum)value;
            this.inner = FromEnum(this.enumValue);
        }
        
        public override uint ToUInt32()
        {
            return this.inner.ToUInt32();
        }
        
        public override double ToDouble()
        {
            return this.inner.ToDouble();
        }
        
        /// <summary>
        /// IntPtr.Size is 8 in a 64-bit process, where the full 64-bit value is used. A 32-bit
        /// process takes ToUInt32, so an enum over ulong keeps only its low 32 bits there.
        /// </summary>
        public override nuint ToNUInt()
        {
            if (IntPtr.Size != 4)
            {
                return new UIntPtr(this.ToUInt64());
            }
            return new UIntPtr(this.ToUInt32());
        }
        
        public override object GetObject()
        {
            return this.enumValue;
        }
        
        public override short ToInt16()
        {
            return this.inner.ToInt16();
        }
        
        public override sbyte ToSByte()
        {
            return this.inner.ToSByte();
        }
        
        public override ushort ToUInt16()
        {
            return this.inner.ToUInt16();
        }
        
        /// <summary>
        /// Reports the enum's own type, not its underlying integral type.
        /// </summary>
        public override Type GetValueType()
        {
            return this.enumValue.GetType();
        }
        
        /// <summary>
        /// Goes through the constructor, so the clone builds its own inner cell instead of sharing
        /// this one.
        /// </summary>
        public override StackValue CloneValue()
        {
            return new EnumValue(this.enumValue);
        }
        
        /// <summary>
        /// ToInt64 and ToInt32 are not overridden here, so they use the base Convert path on the
        /// enum itself. That path checks range: an enum over ulong above long.MaxValue makes it
        /// throw OverflowException.
        /// </summary>
        public override nint ToNInt()
        {
            if (IntPtr.Size != 4)
            {
                return new IntPtr(this.ToInt64());
            }
            else
            {
                return new IntPtr(this.ToInt32());
            }
        }
        
        public override ulong ToUInt64()
        {
            return this.inner.ToUInt64();
        }
        
        public override byte ToByte()
        {
            return this.inner.ToByte();
        }
    }

    private sealed partial class EnumValue
    {
        private Enum enumValue;
        /// <summary>
        /// Numeric form built by FromEnum. The narrowing conversions read it, so it must be rebuilt
        /// whenever enumValue changes.
        /// </summary>
        private ValueBase inner;
        
        public EnumValue(Enum value)
        {
            this.SetObject(value);
        }
    }

    /// <summary>
    /// Holds one char. ToNumeric widens it to an Int32Value of its code, so 'A' gives 65.
    /// </summary>
    private sealed class CharValue : StackValue
    {
        private char character;
        
        public override void SetObject(object value)
        {
            // Convert.ToChar accepts a char, a one-character string or an integer in 0 to 65535,
            // and null gives '\0'. Other integers throw OverflowException.
            this.character = Convert.ToChar(value);
        }
        
        public override object GetObject()
        {
            return this.character;
        }
        
        public override short ToInt16()
        {
            return (short)this.character;
        }
        
        public override Type GetValueType()
        {
            return typeof(char);
        }
        
        public override ValueBase ToNumeric()
        {
            return new Int32Value(this.ToInt32());
        }
        
        public override uint ToUInt32()
        {
            return this.character;
        }
        
        /// <summary>
        /// Keeps only the low 8 bits, so code 321 gives 65.
        /// </summary>
        public override byte ToByte()
        {
            return (byte)this.character;
        }
        
        public override int ToInt32()
        {
            return this.character;
        }
        
        public override StackValue CloneValue()
        {
            return new CharValue(this.character);
        }
        
        public override sbyte ToSByte()
        {
            return (sbyte)this.character;
        }
        
        public override ushort ToUInt16()
        {
            return this.character;
        }
        
        public CharValue(char value)
        {
            this.character = value;
        }
    }

    private sealed partial class Accessor : StackValue
    {
        /// <summary>
        /// The held ushort. GetValueType reports ushort, and the widening conversions zero-extend
        /// it.
        /// </summary>
        private ushort number;
        
        public override Type GetValueType()
        {
            return typeof(ushort);
        }
        
        public override ValueBase ToNumeric()
        {
            return new Int32Value(this.ToInt32());
        }
        
        public override object GetObject()
        {
            return this.number;
        }
        
        public override int ToInt32()
        {
            return this.number;
        }
        
        /// <summary>
        /// Convert.ToUInt16 range-checks, so a negative value or one above 65535 throws
        /// OverflowException.
        /// </summary>
        public override void SetObject(object value)
        {
            this.number = Convert.ToUInt16(value);
        }
        
        public override ushort ToUInt16()
        {
            return this.number;
        }
        
        public override StackValue CloneValue()
        {
            return new Accessor(this.number);
        }
        
        public override byte ToByte()
        {
            return (byte)this.number;
        }
        
        public override sbyte ToSByte()
        {
            return (sbyte)this.number;
        }
        
        public override uint ToUInt32()
        {
            return this.number;
        }
        
        /// <summary>
        /// Unchecked by default, so 40000 comes back as -25536.
        /// </summary>
        public override short ToInt16()
        {
            return (short)this.number;
        }
        
        /// <summary>
        /// Bit 1 of the source tag picks the unsigned limit 65535, and otherwise the signed limit
        /// 32767 applies. Going past the chosen limit sets flag 4 on the result's tag. A negative
        /// ValueBase source reads as a huge ulong, so it is flagged under either limit.
        /// </summary>
        public static StackValue Normalize(StackValue source)
        {
            ulong value = source.ToUInt64();
            int flags = 0;
            if ((source.GetTag() & 1) != 0)
            {
                if (value > ushort.MaxValue)
                {
                    flags |= 4;
                }
            }
            else if (value > (ulong)short.MaxValue)
            {
                flags |= 4;
            }
            // Always the low 16 bits, zero-extended. For example, 70000 with bit 1 set gives flag
            // 4 and value 4464, and 40000 without it gives flag 4 and value 40000.
            StackValue result = new Int32Value((ushort)value);
            result.SetTag(flags);
            return result;
        }
    }

    private sealed partial class Accessor
    {
        public Accessor(ushort value)
        {
            this.number = value;
        }
    }

    /// <summary>
    /// Base cell. The default conversions hand GetObject's result to System.Convert, which
    /// range-checks and can throw OverflowException or InvalidCastException. Subclasses replace
    /// some of them with plain casts.
    /// </summary>
    private abstract class StackValue
    {
        /// <summary>
        /// Flag bits stored by SetTag. Normalize and FromNumeric read bit 1 to choose an unsigned
        /// limit or a single-precision reading.
        /// </summary>
        private int tag;
        
        public abstract object GetObject();
        public abstract void SetObject(object value);
        public abstract StackValue CloneValue();
        
        public virtual void SetTag(int value)
        {
            this.tag = value;
        }
        
        public virtual char ToChar()
        {
            return Convert.ToChar(this.GetObject());
        }
        
        public virtual nuint ToNUInt()
        {
            object obj = this.GetObject();
            Type type = (obj == null) ? null : obj.GetType();
            // Only a held nuint is accepted. Any other type, and null, throws
            // InvalidOperationException.
            if (type == typeof(nuint))
            {
                return (nuint)obj;
            }
            throw new InvalidOperationException();
        }
        
        public virtual ushort ToUInt16()
        {
            return Convert.ToUInt16(this.GetObject());
        }
        
        public virtual byte ToByte()
        {
            return Convert.ToByte(this.GetObject());
        }
        
        /// <summary>
        /// When the field belongs to a struct and the held value is a primitive, that primitive is
        /// taken as the struct's address. ToNInt must yield it; the base version does so only for a
        /// held nint and otherwise throws. The struct is copied out of memory before the field is
        /// read. In every other case the field is read straight from the held object, and a null
        /// object only works for a static field.
        /// </summary>
        public virtual object GetFieldValue(FieldInfo field)
        {
            object obj = this.GetObject();
            if (obj != null && field.DeclaringType.IsValueType && obj.GetType().IsPrimitive)
            {
                obj = Marshal.PtrToStructure(this.ToNInt(), field.DeclaringType);
            }
            return field.GetValue(obj);
        }
        
        /// <summary>
        /// Returns 4 as an Int32Value when the source is NaN or infinite, and 0 otherwise. The flag
        /// is the value itself, and the result's tag stays 0. Bit 1 of the source tag makes the
        /// test read the value as float; otherwise it is read as double.
        /// </summary>
        public static StackValue FromNumeric(StackValue source)
        {
            int flags = 0;
            if ((source.GetTag() & 1) != 0)
            {
                float single = source.ToSingle();
                if (float.IsNaN(single) || float.IsInfinity(single))
                {
                    flags |= 4;
                }
            }
            else
            {
                double number = source.ToDouble();
                if (double.IsNaN(number) || double.IsInfinity(number))
                {
                    flags |= 4;
                }
            }
            return new Int32Value(flags);
        }
        
        public virtual nint ToNInt()
        {
            object obj = this.GetObject();
            Type type = (obj == null) ? null : obj.GetType();
            // Only a held nint passes. Cells that don't override this throw
            // InvalidOperationException for any other content.
            if (type == typeof(nint))
            {
                return (nint)obj;
            }
            throw new InvalidOperationException();
        }
        
        public virtual ulong ToUInt64()
        {
            return Convert.ToUInt64(this.GetObject());
        }
        
        public virtual float ToSingle()
        {
            return Convert.ToSingle(this.GetObject());
        }
        
        public virtual int GetTag()
        {
            return this.tag;
        }
        
        public virtual uint ToUInt32()
        {
            return Convert.ToUInt32(this.GetObject());
        }
        
        public virtual short ToInt16()
        {
            return Convert.ToInt16(this.GetObject());
        }
        
        /// <summary>
        /// Writes a field of the held value and keeps the cell holding the changed value.
        /// </summary>
        public virtual void SetFieldValue(FieldInfo field, object value)
        {
            object obj = this.GetObject();
            if (obj != null && field.DeclaringType.IsValueType && obj.GetType().IsPrimitive)
            {
                // A struct read from the cell's address is written back there once changed.
                obj = Marshal.PtrToStructure(this.ToNInt(), field.DeclaringType);
                field.SetValue(obj, value);
                // With fDeleteOld false, the bytes at the address are overwritten without first
                // freeing what they pointed to.
                Marshal.StructureToPtr(obj, this.ToNInt(), false);
                return;
            }
            // FieldInfo.SetValue on a boxed struct changes that box, and SetObject stores the box
            // back so later GetObject calls see the new field. A reference object is changed in
            // place, so it needs no store.
            field.SetValue(obj, value);
            if (!(obj is ValueType))
            {
                return;
            }
            this.SetObject(obj);
        }
        
        public virtual long ToInt64()
        {
            return Convert.ToInt64(this.GetObject());
        }
        
        public virtual int ToInt32()
        {
            return Convert.ToInt32(this.GetObject());
        }
        
        public virtual Type GetValueType()
        {
            throw new InvalidOperationException();
        }
        
        public virtual double ToDouble()
        {
            return Convert.ToDouble(this.GetObject());
        }
        
        public virtual sbyte ToSByte()
        {
            return Convert.ToSByte(this.GetObject());
        }
        
        /// <summary>
        /// Only the char, ushort and short cells override this. For every other cell it throws.
        /// </summary>
        public virtual ValueBase ToNumeric()
        {
            throw new InvalidOperationException();
        }
        
        public virtual bool IsEmpty()
        {
            return false;
        }
        
        public virtual bool ToBoolean()
        {
            return Convert.ToBoolean(this.GetObject());
        }
        
        /// <summary>
        /// Returns 2 as an Int32Value when the held object is null or its runtime type can be
        /// assigned to targetType, and 0 otherwise. For example, a boxed int gives 2 for
        /// typeof(object) and 0 for typeof(long).
        /// </summary>
        public static StackValue CastTo(StackValue source, Type targetType)
        {
            object obj = source.GetObject();
            int result = 0;
            if (obj == null)
            {
                result |= 2;
            }
            else
            {
                Type type = obj.GetType();
                if (type == targetType || targetType.IsAssignableFrom(type))
                {
                    result |= 2;
                }
            }
            return new Int32Value(result);
        }
    }

    /// <summary>
    /// Numeric cell base whose narrowing conversions truncate ToInt64 with unchecked casts instead
    /// of range-checking. For example, 300 gives 44 as a byte and -1 gives 4294967295 as a uint.
    /// ToInt32 still goes through Convert, so an Int64Value of 5000000000 throws there but
    /// truncates in ToUInt32.
    /// </summary>
    private abstract class ValueBase : StackValue
    {
        /// <summary>
        /// The enum's own number: an Int32Value for enums over int or narrower, an Int64Value
        /// for uint, long and ulong, where a ulong keeps its bits.
        /// </summary>
        public static ValueBase FromEnum(Enum value)
        {
            switch (value.GetTypeCode())
            {
                // An Int64Value is needed because uint values above int.MaxValue don't fit an
                // Int32Value.
                case TypeCode.UInt32:
                    return new Int64Value(Convert.ToUInt32(value));
                case TypeCode.Int64:
                    return new Int64Value(Convert.ToInt64(value));
                case TypeCode.UInt64:
                    // The cast reinterprets the bits, so ulong.MaxValue is stored as -1 and
                    // ToUInt64 turns it back into 18446744073709551615.
                    return new Int64Value((long)Convert.ToUInt64(value));
                default:
                    return new Int32Value(Convert.ToInt32(value));
            }
        }
        
        public override byte ToByte()
        {
            return (byte)this.ToInt64();
        }
        
        public override sbyte ToSByte()
        {
            return (sbyte)this.ToInt64();
        }
        
        public override short ToInt16()
        {
            return (short)this.ToInt64();
        }
        
        public override ushort ToUInt16()
        {
            return (ushort)this.ToInt64();
        }
        
        public override uint ToUInt32()
        {
            return (uint)this.ToInt64();
        }
        
        public override ulong ToUInt64()
        {
            return (ulong)this.ToInt64();
        }
    }

    private sealed class Int32Value : ValueBase
    {
        private int intValue;
        
        public Int32Value(int value)
        {
            this.intValue = value;
        }
        
        public override object GetObject()
        {
            return this.intValue;
        }
        
        /// <summary>
        /// Convert.ToInt32 range-checks and rounds halves to even, so 5000000000L throws
        /// OverflowException, 2.5 gives 2, and null gives 0.
        /// </summary>
        public override void SetObject(object value)
        {
            this.intValue = Convert.ToInt32(value);
        }
        
        public override StackValue CloneValue()
        {
            return new Int32Value(this.intValue);
        }
        
        public override Type GetValueType()
        {
            return typeof(int);
        }
    }

    private sealed class Int64Value : ValueBase
    {
        private long longValue;
        
        public Int64Value(long value)
        {
            this.longValue = value;
        }
        
        public override object GetObject()
        {
            return this.longValue;
        }
        
        /// <summary>
        /// Same rules as Int32Value.SetObject at 64-bit width: null gives 0, a double is rounded,
        /// and an out-of-range ulong throws OverflowException.
        /// </summary>
        public override void SetObject(object value)
        {
            this.longValue = Convert.ToInt64(value);
        }
        
        public override StackValue CloneValue()
        {
            return new Int64Value(this.longValue);
        }
        
        public override Type GetValueType()
        {
            return typeof(long);
        }
    }

    /// <summary>
    /// Abstract index holder; each subclass decides how SetIndex stores the position and GetIndex
    /// reports it.
    /// </summary>
    private abstract class CursorBase
    {
        public abstract void SetIndex(int index);
        public abstract int GetIndex();
        
        protected CursorBase()
        {
        }
    }

    /// <summary>
    /// Groups Operands under an offset and a count. The count is stored as given, whatever number
    /// of entries is added later.
    /// </summary>
    private sealed class EntryList
    {
        private int count;
        private List<Operand> entries;
        private int offset;
        
        public EntryList(int offset, int count)
        {
            this.offset = offset;
            this.count = count;
            this.entries = new List<Operand>();
        }
        
        /// <summary>
        /// Returns the live list, so a caller's changes affect this EntryList.
        /// </summary>
        public List<Operand> GetEntries()
        {
            return this.entries;
        }
        
        /// <summary>
        /// Orders by offset ascending, then by count descending, and ranks any list above null. For
        /// example, (10, 5) against (10, 3) compares 3 with 5 and returns -1, so the larger count
        /// sorts first.
        /// </summary>
        public int CompareWith(EntryList other)
        {
            if (other == null)
            {
                return 1;
            }
            int result = this.offset.CompareTo(other.GetOffset());
            if (result != 0)
            {
                return result;
            }
            return other.GetCount().CompareTo(this.count);
        }
        
        public int GetOffset()
        {
            return this.offset;
        }
        
        public int GetCount()
        {
            return this.count;
        }
        
        public void AddEntry(byte value, int position, int length)
        {
            this.entries.Add(new Operand(value, position, length));
        }
    }

    /// <summary>
    /// Immutable byte value with a position and a length, created by EntryList.AddEntry.
    /// </summary>
    private sealed class Operand
    {
        private byte value;
        private int position;
        private int length;
        
        public Operand(byte value, int position, int length)
        {
            this.value = value;
            this.position = position;
            this.length = length;
        }
        
        public byte GetValue()
        {
            return this.value;
        }
        
        public int GetPosition()
        {
            return this.position;
        }
        
        public int GetLength()
        {
            return this.length;
        }
    }

    /// <summary>
    /// Reads forward from the start of buffer and never moves back. Reading past the end throws
    /// IndexOutOfRangeException.
    /// </summary>
    private sealed class ByteReader
    {
        private int position;
        private byte[] buffer;
        
        public ByteReader(byte[] buffer)
        {
            this.buffer = buffer;
        }
        
        public byte ReadByte()
        {
            return this.buffer[this.position++];
        }
        
        /// <summary>
        /// Big-endian and variable length. A clear high bit means one byte holding 7 bits (0 to
        /// 127), and leading bits 10 mean two bytes holding 14 bits (up to 16383). For example,
        /// 0x81 0x02 reads as (1 &lt;&lt; 8) + 2 = 258 and advances 2.
        /// </summary>
        public uint ReadVarUInt()
        {
            byte first = this.buffer[this.position];
            uint result;
            if ((first & 128U) == 0U)
            {
                result = this.buffer[this.position] & 127U;
                this.position = this.position + 1;
            }
            else if ((first & 64U) == 0U)
            {
                result = ((this.buffer[this.position] & 63U) << 8) + this.buffer[this.position + 1];
                this.position = this.position + 2;
            }
            else
            {
                // Any other lead byte takes four bytes and keeps only its low 5 bits, giving a
                // 29-bit value, so 0xC0 and 0xE0 lead bytes decode alike.
                result = (uint)(((this.buffer[this.position] & 31) << 24)
                    + (this.buffer[this.position + 1] << 16)
                    + (this.buffer[this.position + 2] << 8)
                    + this.buffer[this.position + 3]);
                this.position = this.position + 4;
            }
            return result;
        }

        /// <summary>
        /// Each member's name spells its own value.
        /// </summary>
        internal enum BitIndex
        {
            Four = 4,
            Seven = 7,
            TwentyFour = 24,
            Seventeen = 17,
            Thirteen = 13,
            Thirty = 30,
            TwentyNine = 29,
            Fifteen = 15,
            TwentyFive = 25,
            Fourteen = 14,
            Eighteen = 18,
            TwentyOne = 21,
            TwentyEight = 28,
            SixtyFive = 65,
            SixtyNine = 69,
            TwentyThree = 23,
            Two = 2,
            Nineteen = 19,
            TwentyTwo = 22,
            Eleven = 11,
            TwentySix = 26,
            ThirtyOne = 31,
            TwentySeven = 27,
            Six = 6,
            Zero = 0,
            ThirtyTwo = 32,
            Twelve = 12,
            One = 1,
            Nine = 9,
            Eight = 8,
            Sixteen = 16,
            Three = 3,
            Five = 5,
            Ten = 10,
            Twenty = 20,
        }
    }

    private sealed partial class Int16Value : StackValue
    {
        private short shortValue;
        
        /// <summary>
        /// Sign-extends in the default unchecked context, so -1 gives 4294967295.
        /// </summary>
        public override uint ToUInt32()
        {
            return (uint)this.shortValue;
        }
        
        /// <summary>
        /// Widens through Convert.ToInt32, which can't fail for a short.
        /// </summary>
        public override ValueBase ToNumeric()
        {
            return new Int32Value(this.ToInt32());
        }
        
        public override Type GetValueType()
        {
            return typeof(short);
        }
        
        public override object GetObject()
        {
            return this.shortValue;
        }
    }

    private sealed partial class Int16Value
    {
        public Int16Value(short value)
        {
            this.shortValue = value;
        }
        
        /// <summary>
        /// Convert.ToInt16 range-checks, so 40000 throws OverflowException.
        /// </summary>
        public override void SetObject(object value)
        {
            this.shortValue = Convert.ToInt16(value);
        }
        
        public override StackValue CloneValue()
        {
            return new Int16Value(this.shortValue);
        }
    }
}
