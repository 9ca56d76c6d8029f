/*
 * Runs a console demo of the numeric cells: narrowing conversions, overflow tagging by Normalize,
 * char and enum widening, compressed integer reading and EntryList ordering.
 */
using System;
using System.Collections.Generic;

public partial class NumericValues
{
    public static void Main()
    {
        Console.WriteLine("ushort 300 as sbyte: " + new Accessor(300).ToSByte());
        
        StackValue wide = new Int32Value(70000);
        wide.SetTag(1);
        StackValue narrowed = Accessor.Normalize(wide);
        Console.WriteLine("70000 normalized: " + narrowed.GetObject() + ", flag " + narrowed.GetTag());
        
        Console.WriteLine("'A' as a number: " + new CharValue('A').ToNumeric().GetObject());
        Console.WriteLine("DayOfWeek.Friday as a number: " + new EnumValue(DayOfWeek.Friday).ToUInt32());
        
        ByteReader reader = new ByteReader(new byte[] { 0x81, 0x02 });
        // 0x81 starts the two-byte form, and its low six bits become the high byte, so 0x0102
        // gives 258.
        Console.WriteLine("81 02 read as a compressed integer: " + reader.ReadVarUInt());
        
        List<EntryList> lists = new List<EntryList> { new EntryList(4, 3), new EntryList(1, 9), new EntryList(4, 5) };
        // CompareWith puts offset 1 first, then count 5 before count 3 at offset 4.
        lists.Sort((a, b) => a.CompareWith(b));
        foreach (EntryList list in lists)
        {
            Console.WriteLine("entry list at offset " + list.GetOffset() + ", count " + list.GetCount());
        }
    }
}
