/*
 * Tests the shared StackValue helpers through a TestCell that can hold any type. FromNumeric and
 * CastTo return an Int32 cell whose number reports the outcome. GetFieldValue and SetFieldValue
 * reach a field either in a held struct or in a struct at a held nint address.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using Xunit;

public partial class NumericValues
{
    public class StackValueTests
    {
        private struct Point
        {
            public int X;
            public int Y;
        }
        
        /// <summary>
        /// A cell for values that no cell of the project holds. It keeps a T, so a struct comes
        /// out as a new box on every GetObject.
        /// </summary>
        private sealed class TestCell<T> : StackValue
        {
            private T value;
            
            public TestCell(T value)
            {
                this.value = value;
            }
            
            public override object GetObject()
            {
                return this.value;
            }
            
            public override void SetObject(object value)
            {
                this.value = (T)value;
            }
            
            public override StackValue CloneValue()
            {
                return new TestCell<T>(this.value);
            }
        }
        
        [Fact]
        public void FromNumericFlagsWhatIsNotFinite()
        {
            Assert.Equal(0, StackValue.FromNumeric(new Int32Value(12)).GetObject());
            // NaN gives 4 at once, while 1e300 gives 0 untagged and 4 after SetTag(1), so the
            // source's tag takes part in the check.
            Assert.Equal(4, StackValue.FromNumeric(new TestCell<double>(double.NaN)).GetObject());
            StackValue large = new TestCell<double>(1e300);
            Assert.Equal(0, StackValue.FromNumeric(large).GetObject());
            large.SetTag(1);
            Assert.Equal(4, StackValue.FromNumeric(large).GetObject());
        }
        
        [Fact]
        public void CastToAcceptsCompatibleTypesAndNull()
        {
            // 2 marks a value assignable to the target, including through an interface, and 0 one
            // that is not; a null value gives 2 for the reference type string.
            Assert.Equal(2, StackValue.CastTo(new Int32Value(1), typeof(int)).GetObject());
            Assert.Equal(2, StackValue.CastTo(new Int32Value(1), typeof(IComparable)).GetObject());
            Assert.Equal(0, StackValue.CastTo(new Int32Value(1), typeof(string)).GetObject());
            Assert.Equal(2, StackValue.CastTo(new TestCell<object>(null), typeof(string)).GetObject());
        }
        
        [Fact]
        public void SetFieldValueStoresTheBoxBack()
        {
            FieldInfo field = typeof(Point).GetField("Y");
            TestCell<Point> cell = new TestCell<Point>(new Point { X = 1, Y = 2 });
            cell.SetFieldValue(field, 5);
            Assert.Equal(5, cell.GetFieldValue(field));
            // GetObject boxes the struct anew on each call, so reading 5 back with X still 1 shows
            // the changed struct was stored into the cell.
            Assert.Equal(1, ((Point)cell.GetObject()).X);
        }
        
        [Fact]
        public void FieldAccessReachesAStructAtAnAddress()
        {
            FieldInfo field = typeof(Point).GetField("Y");
            // The struct lives in unmanaged memory, which is freed in finally so it is released
            // even when an assertion throws.
            IntPtr address = Marshal.AllocHGlobal(Marshal.SizeOf<Point>());
            try
            {
                Marshal.StructureToPtr(new Point { X = 3, Y = 4 }, address, false);
                TestCell<nint> cell = new TestCell<nint>(address);
                Assert.Equal(4, cell.GetFieldValue(field));
                cell.SetFieldValue(field, 7);
                // The write went through the address: the cell still holds the same pointer, and
                // the memory now reads Y = 7.
                Assert.Equal(address, cell.GetObject());
                Assert.Equal(7, Marshal.PtrToStructure<Point>(address).Y);
                // The same address held as a long throws, so here only a nint cell is treated as
                // an address.
                Assert.Throws<InvalidOperationException>(() => new TestCell<long>(address).GetFieldValue(field));
            }
            finally
            {
                Marshal.FreeHGlobal(address);
            }
        }
    }
}
