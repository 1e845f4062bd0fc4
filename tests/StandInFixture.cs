using System;

using Microsoft.Data.SqlClient;
using SqlServerStandIn;
using Xunit;

namespace CysaRio.Helpers.Data.Tests;

/// <summary>
/// Starts the SQL Server stand-in in-process on a free port, against the PostgreSQL that
/// stubs/postgres.sh started (or SQLSERVER_POSTGRES).
/// </summary>
public class StandInFixture
{
    public StandInFixture()
    {
        var server = new TdsServer(0, Environment.GetEnvironmentVariable("SQLSERVER_POSTGRES") ?? TdsServer.DefaultPostgres);
        server.Start();
        ConnectionString = $"Server=localhost,{server.Port};User Id=test;Password=test;Encrypt=False";
    }

    public string ConnectionString { get; }
}

[CollectionDefinition("stand-in")]
public class StandInCollection : ICollectionFixture<StandInFixture>
{
}

/// <summary>
/// The concrete helper that a library's caller supplies.
/// </summary>
public class TestHelper : SqlDataHelper
{
    public TestHelper(string connectionString)
    {
        ConnectionString = connectionString;
    }

    public override SqlConnection NewConnection(string connectionString)
    {
        return new SqlConnection(string.IsNullOrEmpty(connectionString) ? ConnectionString : connectionString);
    }

    public override SqlConnection NewConnection()
    {
        return NewConnection(ConnectionString);
    }
}
