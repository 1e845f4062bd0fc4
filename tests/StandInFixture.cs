using System;

using Microsoft.Data.SqlClient;
using SqlServerStandIn;
using Xunit;

namespace CysaRio.Helpers.Data.Tests;

/// <summary>
/// Starts the SQL Server stand-in in-process on a free port, against the PostgreSQL that
/// stubs/postgres.sh started (or SQLSERVER_POSTGRES), and makes the procedure the tests call.
/// </summary>
public class StandInFixture
{
    public StandInFixture()
    {
        var server = new TdsServer(0, Environment.GetEnvironmentVariable("SQLSERVER_POSTGRES") ?? TdsServer.DefaultPostgres);
        server.Start();
        ConnectionString = $"Server=localhost,{server.Port};User Id=test;Password=test;Encrypt=False";
        var helper = new TestHelper(ConnectionString);
        helper.ExecuteNonQuery(helper.NewQuery("CREATE OR REPLACE PROCEDURE add_one(value int, INOUT result int) LANGUAGE plpgsql AS $$ BEGIN result := value + 1; END $$"));
    }

    public string ConnectionString { get; }
}

[CollectionDefinition("stand-in")]
public class StandInCollection : ICollectionFixture<StandInFixture>
{
}

/// <summary>
/// The concrete helper that a library's caller supplies; with no connection string it makes no
/// connection.
/// </summary>
public class TestHelper : SqlDataHelper
{
    public TestHelper(string connectionString)
    {
        ConnectionString = connectionString;
    }

    public override SqlConnection NewConnection(string connectionString)
    {
        var text = string.IsNullOrEmpty(connectionString) ? ConnectionString : connectionString;
        return string.IsNullOrEmpty(text) ? null : new SqlConnection(text);
    }

    public override SqlConnection NewConnection()
    {
        return NewConnection(ConnectionString);
    }
}
