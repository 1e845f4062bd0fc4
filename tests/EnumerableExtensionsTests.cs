/*
 * Checks that ToDataTable turns a sequence of objects into a DataTable with one column per public
 * property and one row per item. The facts cover names excluded by an argument, the
 * DataTableIgnore attribute, enums of any underlying type stored as int, and nullables stored as
 * their underlying type, with null read back as DBNull.
 */
using System;
using System.Data;

using CysaRio.Helpers.Data.Attributes;
using CysaRio.Helpers.Data.Extensions;
using Xunit;

namespace CysaRio.Helpers.Data.Tests;

public class EnumerableExtensionsTests
{
    public enum Colour
    {
        Red = 1,
        Green = 2,
    }

    /// <summary>
    /// A byte-based enum checks that enum columns become int whatever the underlying type, so Large
    /// = 9 is read back as int 9.
    /// </summary>
    public enum Size : byte
    {
        Small = 1,
        Large = 9,
    }

    public class Item
    {
        public string Name { get; set; }

        public Colour Colour { get; set; }

        public int? Count { get; set; }

        public Colour? Spare { get; set; }

        [DataTableIgnore]
        public string Hidden { get; set; }

        public string Note { get; set; }
    }

    public class Sized
    {
        public Size Size { get; set; }
    }

    /// <summary>
    /// The first item sets every property, while the second leaves Count and Spare null, which
    /// gives the DBNull cases.
    /// </summary>
    private static readonly Item[] Items =
    {
        new Item { Name = "first", Colour = Colour.Green, Count = 3, Spare = Colour.Red, Hidden = "h", Note = "n" },
        new Item { Name = "second", Colour = Colour.Red },
    };

    [Fact]
    public void ToDataTableMakesAColumnPerPropertyAndARowPerItem()
    {
        // Note is dropped by the exclusion list and Hidden by its DataTableIgnore attribute, so
        // four columns remain, and row 0 reads Green as 2 and Red as 1.
        var table = Items.ToDataTable("items", new[] { "Note" });

        Assert.Equal("items", table.TableName);
        Assert.Equal(new[] { "Name", "Colour", "Count", "Spare" }, ColumnNames(table));
        Assert.Equal(2, table.Rows.Count);
        Assert.Equal(new object[] { "first", 2, 3, 1 }, table.Rows[0].ItemArray);
    }

    [Fact]
    public void ToDataTableStoresEnumsAsIntAndNullablesAsTheirUnderlyingType()
    {
        var table = Items.ToDataTable();

        Assert.Equal(typeof(int), table.Columns["Colour"].DataType);
        Assert.Equal(typeof(int), table.Columns["Count"].DataType);
        Assert.Equal(typeof(int), table.Columns["Spare"].DataType);
        Assert.Equal(1, table.Rows[1]["Colour"]);
        Assert.Equal(DBNull.Value, table.Rows[1]["Count"]);
        Assert.Equal(DBNull.Value, table.Rows[1]["Spare"]);
    }

    [Fact]
    public void ToDataTableStoresAnEnumOfAnotherUnderlyingTypeAsInt()
    {
        var table = new[] { new Sized { Size = Size.Large }, new Sized { Size = Size.Small } }.ToDataTable();

        Assert.Equal(typeof(int), table.Columns["Size"].DataType);
        Assert.Equal(9, table.Rows[0]["Size"]);
    }

    private static string[] ColumnNames(DataTable table)
    {
        var names = new string[table.Columns.Count];
        for (var i = 0; i < names.Length; i++)
        {
            names[i] = table.Columns[i].ColumnName;
        }
        return names;
    }
}
