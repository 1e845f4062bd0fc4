using System.Data;

using Xunit;

namespace CysaRio.Helpers.Data.Tests;

[Collection("stand-in")]
public class SqlDataHelperTests
{
    private readonly TestHelper _helper;

    public SqlDataHelperTests(StandInFixture fixture)
    {
        _helper = new TestHelper(fixture.ConnectionString);
    }

    [Fact]
    public void FillTableGivesTheRowsOfAQuery()
    {
        var table = _helper.FillTable(_helper.NewQuery("SELECT 1 AS id, 'one' AS name UNION ALL SELECT 2, 'two' ORDER BY id"));

        Assert.Equal(2, table.Rows.Count);
        Assert.Equal(2, table.Rows[1]["id"]);
        Assert.Equal("one", table.Rows[0]["name"]);
    }
}
