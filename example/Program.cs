/*
 * Creates a table and a stored procedure, inserts three people, reads them back through FillTable
 * and a parameterized reader, then inserts one row in a committed transaction and one in a
 * rolled-back one. It then calls the procedure for its output parameter and ends with the
 * in-memory ToDataTable and PageSet helpers. All database work goes through one ExampleHelper
 * whose ConnectionString is set once at the start. Only the transaction block hands the helper a
 * shared Connection, and it is cleared afterwards so later commands go back to connections of
 * their own.
 */
using System;
using System.Collections.Generic;
using System.Data;

using CysaRio.Helpers.Data.Extensions;
using Microsoft.Data.SqlClient;

namespace CysaRio.Helpers.Data.Example;

/// <summary>
/// The caller's own helper: connections come from its connection string.
/// </summary>
public class ExampleHelper : SqlDataHelper
{
    /// <summary>
    /// An empty or null argument falls back to the helper's ConnectionString, so this overload and
    /// the parameterless one below reach the same server.
    /// </summary>
    public override SqlConnection NewConnection(string connectionString)
    {
        return new SqlConnection(string.IsNullOrEmpty(connectionString) ? ConnectionString : connectionString);
    }

    public override SqlConnection NewConnection()
    {
        return NewConnection(ConnectionString);
    }
}

public class Person
{
    public int Id { get; set; }

    public string Name { get; set; }
}

/// <summary>
/// Runs each operation of the library once against the server in the first argument, else in
/// HELPERS_DATA_CONNECTION, else the SQL Server stand-in on localhost, 1433.
/// </summary>
public static class Program
{
    public static void Main(string[] args)
    {
        // The conditional binds looser than ??, so a first argument always wins; the variable and
        // then the literal only matter when no argument is given.
        var helper = new ExampleHelper
        {
            ConnectionString = args.Length > 0 ? args[0] : Environment.GetEnvironmentVariable("HELPERS_DATA_CONNECTION")
                ?? "Server=localhost,1433;User Id=example;Password=example;Encrypt=False",
        };

        // Dropping the table first lets the example run again without rows left over from an
        // earlier run.
        helper.ExecuteNonQuery(helper.NewQuery("DROP TABLE IF EXISTS example_people; CREATE TABLE example_people (id int, name text)"));
        helper.ExecuteNonQuery(helper.NewQuery("CREATE OR REPLACE PROCEDURE example_count(min_id int, INOUT total int) LANGUAGE plpgsql AS $$ BEGIN SELECT count(*) INTO total FROM example_people WHERE id >= min_id; END $$"));
        var people = new List<Person> { new Person { Id = 1, Name = "Ada" }, new Person { Id = 2, Name = "Grace" }, new Person { Id = 3, Name = "Edsger" } };
        foreach (var person in people)
        {
            Insert(helper, person);
        }
        Console.WriteLine($"inserted {people.Count} rows");

        var table = helper.FillTable(helper.NewQuery("SELECT id, name FROM example_people ORDER BY id"));
        foreach (DataRow row in table.Rows)
        {
            Console.WriteLine($"FillTable: {row["id"]} {row["name"]}");
        }

        var query = helper.NewQuery("SELECT id, name FROM example_people WHERE id >= @id ORDER BY id");
        helper.AddParameter(query, "@id", SqlDbType.Int, 2);
        using (var reader = helper.ExecuteReader(query))
        {
            while (reader.Read())
            {
                Console.WriteLine($"reader: {reader.Field<int>("id")} {reader.Field<string>("name")}");
            }
        }

        // BeginTransaction needs a shared Connection, and the tests show it throws
        // ArgumentNullException without one; commands built while a transaction is open pick it
        // up.
        helper.Connection = helper.NewConnection();
        helper.BeginTransaction();
        Insert(helper, new Person { Id = 4, Name = "Barbara" });
        helper.CommitTransaction();
        helper.BeginTransaction();
        Insert(helper, new Person { Id = 5, Name = "Alan" });
        helper.RollbackTransaction();
        // Clearing Connection sends later commands back to fresh connections; the count should be
        // four: the three people, plus Barbara committed, with Alan rolled back.
        helper.Connection = null;
        Console.WriteLine($"after a commit and a rollback: {helper.ExecuteScalar<long>(helper.NewQuery("SELECT count(*) FROM example_people"))} rows");

        var sproc = helper.NewSproc("example_count");
        helper.AddParameter(sproc, "@min_id", SqlDbType.Int, 2);
        // The output parameter starts without a value and is read back by name; ids 2, 3 and 4
        // satisfy id >= 2, so the expected output is 3.
        helper.AddParameter(sproc, "@total", SqlDbType.Int, null, ParameterDirection.Output);
        Console.WriteLine($"example_count(2) output: {helper.ExecuteAndReturn<int>(sproc, "@total")}");

        // Works on the in-memory list only and makes no database call.
        var list = people.ToDataTable("people");
        Console.WriteLine($"ToDataTable: {list.TableName}, {list.Columns.Count} columns, {list.Rows.Count} rows");

        // Every PageSet value is set by hand here, so the page and count figures come from this
        // line and are not computed.
        var page = new PageSet<Person> { List = people.GetRange(0, 2), Page = 1, PageSize = 2, RecordCount = people.Count, PageCount = 2 };
        Console.WriteLine($"PageSet: page {page.Page} of {page.PageCount}: {page.List[0].Name}, {page.List[1].Name}");
    }

    /// <summary>
    /// A new command per person keeps parameters from piling up across inserts.
    /// </summary>
    private static void Insert(ExampleHelper helper, Person person)
    {
        var command = helper.NewQuery("INSERT INTO example_people (id, name) VALUES (@id, @name)");
        helper.AddParameter(command, "@id", SqlDbType.Int, person.Id);
        helper.AddParameter(command, "@name", SqlDbType.NVarChar, person.Name);
        helper.ExecuteNonQuery(command);
    }
}
