using System;
using System.Threading;

namespace SqlServerStandIn;

/// <summary>
/// Starts the SQL Server stand-in: <c>dotnet run --project stubs/SqlServer [port] [postgres]</c>,
/// or the environment variables SQLSERVER_PORT and SQLSERVER_POSTGRES.
/// </summary>
public static class Program
{
    public static void Main(string[] args)
    {
        var port = args.Length > 0 ? args[0] : Environment.GetEnvironmentVariable("SQLSERVER_PORT") ?? "1433";
        var postgres = args.Length > 1 ? args[1] : Environment.GetEnvironmentVariable("SQLSERVER_POSTGRES") ?? TdsServer.DefaultPostgres;
        var server = new TdsServer(int.Parse(port), postgres);
        server.Start();
        Console.WriteLine($"SQL Server stand-in listening on localhost,{server.Port}");
        Thread.Sleep(Timeout.Infinite);
    }
}
