/*
 * Checks the DataTable and DataRow extension methods with xUnit facts; each fact builds its table
 * through TableWithRows, whose first row holds DBNull in its one string column, so the null-value
 * cases need no extra setup.
 */
using System;
using System.Data;

using Xunit;

namespace CysaRio.Helpers.Data.Tests;

public class DataTableExtensionsTests
{
    private static DataTable TableWithRows(int rows)
    {
        var table = new DataTable();
        table.Columns.Add("name", typeof(string));
        for (var i = 0; i < rows; i++)
        {
            // Row 0 gets DBNull and later rows get "row 1", "row 2" and so on, so rows 0 and 1
            // give the null and non-null cases.
            table.Rows.Add(i == 0 ? DBNull.Value : "row " + i);
        }
        return table;
    }

    [Fact]
    public void IsNullOrEmptyIsTrueOnlyForNoTableOrNoRows()
    {
        Assert.True(((DataTable)null).IsNullOrEmpty());
        Assert.True(TableWithRows(0).IsNullOrEmpty());
        Assert.False(TableWithRows(1).IsNullOrEmpty());
    }

    [Fact]
    public void IsNullOrMissingIsTrueForNoRowAMissingColumnOrDBNull()
    {
        var table = TableWithRows(2);

        Assert.True(((DataRow)null).IsNullOrMissing("name"));
        Assert.True(table.Rows[1].IsNullOrMissing("missing"));
        Assert.True(table.Rows[0].IsNullOrMissing("name"));
        Assert.False(table.Rows[1].IsNullOrMissing("name"));
    }

    [Fact]
    public void AddColumnAddsAnEmptyColumnOfTheGivenType()
    {
        var table = TableWithRows(2).AddColumn<int>("count", typeof(int));

        Assert.Equal(typeof(int), table.Columns["count"].DataType);
        Assert.Equal(DBNull.Value, table.Rows[1]["count"]);
    }

    [Fact]
    public void AddColumnWithAFactoryCallsItOncePerRow()
    {
        var calls = 0;
        // The factory runs once per row, in row order: with three rows calls goes 1, 2, 3, and
        // each return value lands in its own row.
        var table = TableWithRows(3).AddColumn("number", typeof(int), () => ++calls);

        Assert.Equal(3, calls);
        Assert.Equal(new object[] { 1, 2, 3 }, new[] { table.Rows[0]["number"], table.Rows[1]["number"], table.Rows[2]["number"] });
    }
}
