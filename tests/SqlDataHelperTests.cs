/*
 * Exercises SqlDataHelper against a live server named by a shared fixture: building commands,
 * parameters, transactions, readers, fills, scalars and output parameters. Most tests first
 * rebuild a table of their own through Table and Insert, so each one starts from the same three
 * rows under a name no other test uses. Beyond returned values, the tests pin down connection
 * handling: a command built without a connection runs on one the helper opens and closes itself,
 * while a connection the caller opened stays open. The procedure tests rely on an add_one
 * procedure already on the server.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;

using Microsoft.Data.SqlClient;
using Xunit;

namespace CysaRio.Helpers.Data.Tests;

/// <summary>
/// Tests in one collection share the fixture and are not run in parallel with each other, which
/// matters since they all write to the same database.
/// </summary>
[Collection("stand-in")]
public class SqlDataHelperTests
{
    private readonly TestHelper _helper;

    /// <summary>
    /// xUnit builds a new instance per test, so a Connection or Transaction one test sets on the
    /// helper never carries into another.
    /// </summary>
    public SqlDataHelperTests(StandInFixture fixture)
    {
        _helper = new TestHelper(fixture.ConnectionString);
    }

    /// <summary>
    /// Makes the table anew with rows (1, 'one'), (2, 'two') and (3, NULL).
    /// </summary>
    private string Table(string table)
    {
        // The table name is interpolated because identifiers cannot be parameters; only fixed
        // names from these tests reach it.
        _helper.ExecuteNonQuery(_helper.NewQuery($"DROP TABLE IF EXISTS {table}; CREATE TABLE {table} (id int, name text)"));
        Insert(table, 1, "one");
        Insert(table, 2, "two");
        // This NULL-named row is what the null assertions count on: exactly one NULL name, and id
        // 3 reading back as null or DBNull.
        Insert(table, 3, null);
        return table;
    }

    private void Insert(string table, int id, string name)
    {
        var command = _helper.NewQuery($"INSERT INTO {table} (id, name) VALUES (@id, @name)");
        _helper.AddParameter(command, "@id", SqlDbType.Int, id);
        _helper.AddParameter(command, "@name", SqlDbType.NVarChar, name);
        _helper.ExecuteNonQuery(command);
    }

    /// <summary>
    /// Returns the same command so parameter setup can sit inline inside another call.
    /// </summary>
    private SqlCommand WithId(SqlCommand command, int id)
    {
        _helper.AddParameter(command, "@id", SqlDbType.Int, id);
        return command;
    }

    private int Count(string table)
    {
        // The ::int cast makes count come back as int, which is what ExecuteScalar<int> is given.
        return _helper.ExecuteScalar<int>(_helper.NewQuery($"SELECT count(*)::int FROM {table}"));
    }

    private SqlCommand AddOne(SqlCommand command, object value)
    {
        _helper.AddParameter(command, "@value", SqlDbType.Int, value);
        _helper.AddParameter(command, "@result", SqlDbType.Int, null, ParameterDirection.Output);
        return command;
    }

    [Fact]
    public void NewQueryRunsOnANewConnectionTheGivenOneOrTheTransactionsOne()
    {
        var table = Table("new_query");
        using var connection = _helper.NewConnection();
        connection.Open();
        using var transaction = connection.BeginTransaction();

        // own has no connection and gets one from the helper, given gets a fresh unopened
        // connection, and joined takes the connection of the transaction.
        var own = WithId(_helper.NewQuery($"SELECT name FROM {table} WHERE id = @id"), 1);
        var given = WithId(_helper.NewQuery($"SELECT name FROM {table} WHERE id = @id", _helper.NewConnection()), 2);
        var joined = WithId(_helper.NewQuery($"SELECT name FROM {table} WHERE id = @id", transaction), 1);

        Assert.Equal(CommandType.Text, own.CommandType);
        // Neither own nor given had its connection opened by the test, so running them opens it as
        // needed.
        Assert.Equal("one", _helper.ExecuteScalar(own));
        Assert.Equal("two", _helper.ExecuteScalar(given));
        Assert.Same(connection, joined.Connection);
        Assert.Same(transaction, joined.Transaction);
        Assert.Equal("one", _helper.ExecuteScalar(joined));
    }

    [Fact]
    public void NewSprocCallsTheProcedureOnANewConnectionTheGivenOneOrTheTransactionsOne()
    {
        using var connection = _helper.NewConnection();
        connection.Open();
        using var transaction = connection.BeginTransaction();

        var own = AddOne(_helper.NewSproc("add_one"), 1);
        var given = AddOne(_helper.NewSproc("add_one", connection), 2);
        Assert.Equal(CommandType.StoredProcedure, own.CommandType);
        Assert.Equal(2, _helper.ExecuteAndReturn<int>(own, "@result"));
        // given uses a connection that has a pending transaction but was built without it, so
        // SqlClient refuses to run it.
        Assert.Throws<InvalidOperationException>(() => _helper.ExecuteAndReturn<int>(given, "@result"));

        var joined = AddOne(_helper.NewSproc("add_one", transaction), 3);
        Assert.Same(transaction, joined.Transaction);
        Assert.Equal(4, _helper.ExecuteAndReturn<int>(joined, "@result"));
    }

    [Fact]
    public void NewCommandWithNoConnectionAnywhereThrows()
    {
        var helper = new TestHelper(null);

        // With no connection string, connection or transaction, NewQuery throws exactly Exception,
        // since Assert.Throws does not accept subclasses.
        Assert.Throws<Exception>(() => helper.NewQuery("SELECT 1"));
    }

    [Fact]
    public void AddParameterSendsValuesNullAsNullAndBringsOutputBack()
    {
        var table = Table("add_parameter");
        var insert = _helper.NewQuery($"INSERT INTO {table} (id, name) VALUES (@id, @name)");
        // Overloads without a value still return the parameter, so its Value can be set
        // afterwards.
        _helper.AddParameter(insert, "@id").Value = 4;
        _helper.AddParameter(insert, "@name", SqlDbType.NVarChar).Value = "four";
        _helper.ExecuteNonQuery(insert);
        var command = AddOne(_helper.NewSproc("add_one"), 41);

        Assert.Equal("four", _helper.ExecuteScalar(WithId(_helper.NewQuery($"SELECT name FROM {table} WHERE id = @id"), 4)));
        // Exactly one NULL name, from the row Table inserted with null, shows that null is sent as
        // a database NULL.
        Assert.Equal(1, _helper.ExecuteScalar<int>(_helper.NewQuery($"SELECT count(*)::int FROM {table} WHERE name IS NULL")));
        Assert.Equal(ParameterDirection.Output, command.Parameters["@result"].Direction);
        Assert.Equal(42, _helper.ExecuteAndReturn<int>(command, "@result"));
    }

    [Fact]
    public void TransactionsCommitKeepsRowsAndRollbackDiscardsThem()
    {
        var table = Table("transactions");
        Assert.Throws<ArgumentNullException>(() => _helper.BeginTransaction());
        _helper.Connection = _helper.NewConnection();

        _helper.BeginTransaction();
        Insert(table, 4, "four");
        // Committing closes the shared connection, which is why it is reopened below.
        _helper.CommitTransaction();
        Assert.Equal(ConnectionState.Closed, _helper.Connection.State);

        // Opening here lets the later check show that a rollback leaves an open connection open.
        _helper.Connection.Open();
        _helper.BeginTransaction(IsolationLevel.Serializable);
        // While the helper has a transaction, commands built without a connection carry that
        // transaction.
        Assert.Same(_helper.Transaction, _helper.NewSproc("add_one").Transaction);
        Insert(table, 5, "five");
        // Count's query joins the same transaction, so it sees the uncommitted fifth row.
        Assert.Equal(5, Count(table));
        _helper.RollbackTransaction();
        Assert.Equal(ConnectionState.Open, _helper.Connection.State);
        Assert.Null(_helper.Transaction);

        // With no transaction left, commit and rollback do nothing and do not throw.
        _helper.CommitTransaction();
        _helper.RollbackTransaction();
        _helper.Connection.Close();
        // Four rows remain: the committed row stayed and the rolled-back one is gone.
        Assert.Equal(4, Count(table));
    }

    [Fact]
    public async Task ExecuteReaderReadsRowsAndClosesTheConnectionItOpened()
    {
        var table = Table("execute_reader");
        var command = _helper.NewQuery($"SELECT id FROM {table} ORDER BY id");
        var rows = new List<int>();
        using (var reader = _helper.ExecuteReader(command))
        {
            while (reader.Read())
            {
                rows.Add(reader.GetInt32(0));
            }
        }
        Assert.Equal(new[] { 1, 2, 3 }, rows);
        // The helper opened this connection for the reader, and disposing the reader closed it
        // again.
        Assert.Equal(ConnectionState.Closed, command.Connection.State);

        // SingleRow limits the reader to one row, so the second read is false although the table
        // has three.
        using (var reader = await _helper.ExecuteReaderAsync(command, CommandBehavior.SingleRow))
        {
            Assert.True(await reader.ReadAsync());
            Assert.False(await reader.ReadAsync());
        }
        // Passing a behavior of the caller's still keeps the closing of a connection the helper
        // opened.
        Assert.Equal(ConnectionState.Closed, command.Connection.State);
    }

    [Fact]
    public async Task ExecuteReaderKeepsTheCallersBehaviorAndOpenConnection()
    {
        var table = Table("reader_behavior");
        using var connection = _helper.NewConnection();
        connection.Open();
        // Here the caller opened the connection, so no reader may close it.
        var command = _helper.NewQuery($"SELECT id FROM {table} ORDER BY id", connection);

        using (var reader = await _helper.ExecuteReaderAsync(command, CommandBehavior.SingleRow))
        {
            Assert.True(await reader.ReadAsync());
            Assert.False(await reader.ReadAsync());
        }
        // The same command runs again on the same connection, showing the first reader left it
        // open.
        using (var reader = await _helper.ExecuteReaderAsync(command))
        {
            Assert.True(reader.HasRows);
        }
        Assert.Equal(ConnectionState.Open, connection.State);
    }

    [Fact]
    public void FillTableGivesTheRowsOfAQuery()
    {
        var table = _helper.FillTable(_helper.NewQuery($"SELECT id, name FROM {Table("fill_table")} ORDER BY id"));

        Assert.Equal(3, table.Rows.Count);
        // Values keep their database types: id comes back as a boxed int and the NULL name as
        // DBNull.Value, not null.
        Assert.Equal(2, table.Rows[1]["id"]);
        Assert.Equal("one", table.Rows[0]["name"]);
        Assert.Equal(DBNull.Value, table.Rows[2]["name"]);
    }

    [Fact]
    public void FillSetGivesATablePerResultSetAndRunsTheCommandOnce()
    {
        var table = Table("fill_set");
        // The INSERT returns no result set, so the batch should yield two tables; four rows
        // afterwards show the INSERT ran only once.
        var command = WithId(_helper.NewQuery($"INSERT INTO {table} (id, name) VALUES (@id, @name); SELECT id FROM {table} ORDER BY id; SELECT name FROM {table} WHERE id = @id"), 4);
        _helper.AddParameter(command, "@name", SqlDbType.NVarChar, "four");

        var set = _helper.FillSet(command);

        Assert.Equal(2, set.Tables.Count);
        Assert.Equal(4, set.Tables[0].Rows.Count);
        Assert.Equal("four", set.Tables[1].Rows[0]["name"]);
        Assert.Equal(4, Count(table));
    }

    [Fact]
    public async Task ExecuteScalarGivesTheFirstValueDBNullForNoRowAndDefaultForNull()
    {
        var table = Table("execute_scalar");

        Assert.Equal("two", _helper.ExecuteScalar(WithId(_helper.NewQuery($"SELECT name FROM {table} WHERE id = @id"), 2)));
        // No matching row for id 9 gives DBNull.Value from the untyped call.
        Assert.Equal(DBNull.Value, await _helper.ExecuteScalarAsync(WithId(_helper.NewQuery($"SELECT name FROM {table} WHERE id = @id"), 9)));
        Assert.Equal(3L, await _helper.ExecuteScalarAsync<long>(_helper.NewQuery($"SELECT count(*) FROM {table}")));
        // The typed calls turn a NULL value into the default: null for string here and 0 for int
        // below.
        Assert.Null(_helper.ExecuteScalar<string>(WithId(_helper.NewQuery($"SELECT name FROM {table} WHERE id = @id"), 3)));
        Assert.Equal(0, await _helper.ExecuteScalarAsync<int>(_helper.NewQuery($"SELECT NULL::int")));
    }

    [Fact]
    public async Task ExecuteNonQueryRunsAndLeavesTheConnectionAsItFoundIt()
    {
        var table = Table("execute_non_query");
        using var connection = _helper.NewConnection();
        connection.Open();
        var delete = WithId(_helper.NewQuery($"DELETE FROM {table} WHERE id = @id", connection), 1);
        var update = WithId(_helper.NewQuery($"UPDATE {table} SET name = @name WHERE id = @id"), 2);
        _helper.AddParameter(update, "@name", SqlDbType.NVarChar, "second");

        // delete runs on the caller's open connection and update on one the helper opens, so
        // afterwards the first is open and the second closed.
        await _helper.ExecuteNonQueryAsync(delete);
        _helper.ExecuteNonQuery(update);

        Assert.Equal(ConnectionState.Open, connection.State);
        Assert.Equal(ConnectionState.Closed, update.Connection.State);
        // Two of the three rows remain after id 1 is deleted.
        Assert.Equal(2, Count(table));
        Assert.Equal("second", _helper.ExecuteScalar(WithId(_helper.NewQuery($"SELECT name FROM {table} WHERE id = @id"), 2)));
    }

    [Fact]
    public void OutputParametersComeBackByName()
    {
        // Output values come back keyed by the names asked for: input 1 gives 2.
        var output = _helper.ExecuteWithOutput(AddOne(_helper.NewSproc("add_one"), 1), new[] { "@result" });
        var value = _helper.ExecuteAndReturn(AddOne(_helper.NewSproc("add_one"), 2), "@result");
        var nothing = _helper.ExecuteAndReturn<int>(AddOne(_helper.NewSproc("add_one"), null), "@result");

        Assert.Equal(2, output["@result"]);
        Assert.Equal(3, value);
        Assert.Equal(0, nothing);
        // A name the command does not have throws IndexOutOfRangeException instead of being
        // skipped.
        Assert.Throws<IndexOutOfRangeException>(() => _helper.ExecuteWithOutput(AddOne(_helper.NewSproc("add_one"), 1), new[] { "@missing" }));
    }

    [Fact]
    public async Task FieldGivesTypedValuesByNameDefaultForNullAndThrowsForAnUnknownColumn()
    {
        var table = Table("field");
        // The id >= 2 filter leaves rows 2 and 3, read in order below.
        using var reader = _helper.ExecuteReader(WithId(_helper.NewQuery($"SELECT id, name FROM {table} WHERE id >= @id ORDER BY id"), 2));

        Assert.True(reader.Read());
        Assert.Equal(2, reader.Field<int>("id"));
        Assert.Equal("two", await reader.FieldAsync<string>("name"));
        Assert.True(reader.Read());
        // Row 3's NULL name reads as null through both Field and FieldAsync.
        Assert.Null(reader.Field<string>("name"));
        Assert.Null(await reader.FieldAsync<string>("name"));
        // An unknown column throws IndexOutOfRangeException in the sync and async forms alike.
        Assert.Throws<IndexOutOfRangeException>(() => reader.Field<int>("missing"));
        await Assert.ThrowsAsync<IndexOutOfRangeException>(() => reader.FieldAsync<int>("missing"));
    }
}
