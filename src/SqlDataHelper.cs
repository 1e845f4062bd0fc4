using System;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;

using Microsoft.Data.SqlClient;

namespace CysaRio.Helpers.Data;

public abstract class SqlDataHelper
{
    private string _connectionString;
    private SqlConnection _connection;
    private ConnectionState? initTransDbState;

    /// <summary>
    /// Creates a new SqlConnection from the connection string.
    /// If connection string is null or empty, creates connection
    /// from default connection string.
    /// </summary>
    /// 
    /// <param name="connectionString">Connection string to connect by.</param>
    public abstract SqlConnection NewConnection(string connectionString);

    /// <summary>
    /// Creates a new SqlConnection from the default
    /// connection string
    /// </summary>
    public abstract SqlConnection NewConnection();

    /// <summary>
    /// Sets the database transaction property, which allows the existing
    /// connection to have commands to become transactions. This is not
    /// recommended, specific helper implementations should implement
    /// a method for initiating transactions.
    /// </summary>
    public virtual SqlTransaction Transaction
    {
        get { return _transaction; }
        set { _transaction = value; }
    }
    private SqlTransaction _transaction;

    /// <summary>
    /// Sets the database connection property, which allows the helper
    /// to create connections to for operations. This should never
    /// need to be set manually, the helper should create and manage
    /// connections on its own.
    /// </summary>
    public virtual SqlConnection Connection
    {
        get { return _connection; }
        set { _connection = value; }
    }

    /// <summary>
    /// Sets the ConnectionString, which allows for specific database
    /// server instances to be set to the helper. If not set, the helper
    /// will by default create connections from a configured server.
    /// </summary>
    public virtual string ConnectionString
    {
        get { return _connectionString; }
        set { _connectionString = value; }
    }

    #region Methods

    #region Create commands

    /// <summary>
    /// Creates a new SqlCommand property for a database SqlCommand 
    /// operation on SQL Stored Procedure or SQL Query using specified connection
    /// or transaction.
    /// </summary>
    /// <param name="text">The SQL command, query string, or stored procedure name. </param>
    /// <param name="connection">Connection for creating the command for.</param>
    /// <param name="transaction">Transaction for creating the command for.</param>
    /// <returns></returns>
    protected virtual SqlCommand NewCommand(string text, SqlConnection connection, SqlTransaction transaction)
    {
        // The connection is taken from the transaction first, so a command made for a transaction
        // always runs on that transaction's connection even when another connection is passed in.
        var conn = transaction?.Connection ?? connection ?? Connection ?? NewConnection() ?? throw new Exception("Cannot create command from un-instatiated connection.");
        var command = conn.CreateCommand();
        command.Connection = conn;
        if (transaction != null)
        {
            command.Transaction = transaction;
        }
        command.CommandText = text;
        // Every command gets a 120-second timeout; callers wanting another limit must set
        // CommandTimeout after creation.
        command.CommandTimeout = 120;
        return command;
    }

    /// <summary>
    /// Creates a new SqlCommand property for a SQL Stored Procedure.
    /// </summary>
    /// <param name="text">The SQL stored procedure name.</param>
    public virtual SqlCommand NewSproc(string text)
    {
        // Uses the helper's current Transaction, so while a transaction begun by BeginTransaction
        // is active this command joins it.
        var command = NewCommand(text, Connection, Transaction);
        command.CommandType = CommandType.StoredProcedure;
        return command;
    }

    /// <summary>
    /// Creates a new SqlCommand property for a SQL Stored Procedure using
    /// specified connection.
    /// </summary>
    /// <param name="text">The SQL stored procedure name.</param>
    /// <param name="connection">Connection for creating the command for.</param>
    public virtual SqlCommand NewSproc(string text, SqlConnection connection)
    {
        // No transaction is attached, so using the connection that holds the helper's open
        // transaction makes SqlClient reject the command.
        var command = NewCommand(text, connection, null);
        command.CommandType = CommandType.StoredProcedure;
        return command;
    }

    /// <summary>
    /// Creates a new SqlCommand property for a SQL Stored Procedure using
    /// specified transaction.
    /// </summary>
    /// <param name="text">The SQL stored procedure name.</param>
    /// <param name="transaction">Transaction for creating the command for.</param>
    public virtual SqlCommand NewSproc(string text, SqlTransaction transaction)
    {
        var command = NewCommand(text, null, transaction);
        command.CommandType = CommandType.StoredProcedure;
        return command;
    }

    /// <summary>
    /// Creates a new SqlCommand property for a SQL query that returns no results.
    /// </summary>
    /// <param name="text">The SQL query string.</param>
    public virtual SqlCommand NewQuery(string text)
    {
        // Like NewSproc, this joins the helper's current Transaction when one is set.
        var command = NewCommand(text, Connection, Transaction);
        command.CommandType = CommandType.Text;
        return command;
    }

    /// <summary>
    /// Creates a new SqlCommand property for a SQL query that returns no results
    /// using specified connection.
    /// </summary>
    /// <param name="text">The SQL query string.</param>
    /// <param name="connection">Connection for creating the command for.</param>
    public virtual SqlCommand NewQuery(string text, SqlConnection connection)
    {
        var command = NewCommand(text, connection, null);
        command.CommandType = CommandType.Text;
        return command;
    }

    /// <summary>
    /// Creates a new SqlCommand property for a SQL query that returns no results
    /// using specified transaction.
    /// </summary>
    /// <param name="text">The SQL query string.</param>
    /// <param name="transaction">Transaction for creating the command for.</param>
    public virtual SqlCommand NewQuery(string text, SqlTransaction transaction)
    {
        var command = NewCommand(text, null, transaction);
        command.CommandType = CommandType.Text;
        return command;
    }
    #endregion

    #region Transactions
    /// <summary>
    /// Begins a database transaction. If an open connection is not found,
    /// one is created from the default connection. A database connection as a prerequisite
    /// to transaction and should be set prior to calling this method.
    /// </summary>
    /// <exception cref="ArgumentNullException">When connection property is null.</exception>
    public virtual SqlTransaction BeginTransaction()
    {
        if (Connection is null)
            throw new ArgumentNullException("Connection must not be null to start a transaction");

        // The state before opening is kept so TransactionCleanUp closes the connection only if
        // this method opened it.
        initTransDbState = Connection.State;
        if (initTransDbState != ConnectionState.Open)
        {
            Connection.Open();
        }
        // Only one transaction is tracked; beginning another overwrites the field without
        // disposing the earlier one.
        _transaction = Connection.BeginTransaction();
        return _transaction;
    }

    public virtual SqlTransaction BeginTransaction(IsolationLevel isolationLevel)
    {
        if (Connection is null)
            throw new ArgumentNullException("Connection must not be null to start a transaction");
        // Same state capture as the parameterless overload, for TransactionCleanUp.
        initTransDbState = Connection.State;
        if (initTransDbState != ConnectionState.Open)
        {
            Connection.Open();
        }
        _transaction = Connection.BeginTransaction(isolationLevel);
        return _transaction;
    }

    /// <summary>
    /// Commits the database transaction.
    /// </summary>
    public virtual void CommitTransaction()
    {
        // With no active transaction this is a no-op rather than an error.
        if (_transaction is not null)
        {
            _transaction.Commit();
            // Runs only after Commit succeeds; if Commit throws, the transaction stays set and the
            // connection stays open.
            TransactionCleanUp();
        }
    }

    /// <summary>
    /// Handles clean up of database objects.
    /// Sets the SqlTransaction object to null
    /// Calls the SqlConnection object close
    /// if the initial state is not open
    /// </summary>
    private void TransactionCleanUp()
    {
        if (_transaction is not null)
        {
            _transaction.Dispose();
        }
        _transaction = null;
        // Closes only a connection that BeginTransaction opened itself, so a connection the caller
        // opened stays open.
        if (initTransDbState != ConnectionState.Open)
        {
            Connection?.Close();
        }
    }

    /// <summary>
    /// Rollback the database transaction.
    /// </summary>
    public virtual void RollbackTransaction()
    {
        // With no active transaction this is a no-op rather than an error.
        if (_transaction is not null)
        {
            _transaction.Rollback();
            TransactionCleanUp();
        }
    }

    #endregion

    #region Execute Database Operations
    #region Execute Reader

    /// <summary>
    /// Returns a SqlDataReader based on the specified command.
    /// </summary>
    /// <param name="command">SqlCommand to execute on database.</param>
    /// <returns></returns>
    public virtual SqlDataReader ExecuteReader(SqlCommand command, CommandBehavior behavior)
    {
        // Blocks on the async call; a failure arrives wrapped in an AggregateException.
        return ExecuteReaderAsync(command, behavior).Result;
    }

    public virtual async Task<SqlDataReader> ExecuteReaderAsync(SqlCommand command, CommandBehavior behavior)
    {
        // When this method opens the connection, CloseConnection ties its closing to the reader's
        // disposal, so the caller must dispose the reader.
        if (command.Connection.State != ConnectionState.Open)
        {
            command.Connection.Open();

            var localBehavior = CommandBehavior.CloseConnection | behavior;
            return await command.ExecuteReaderAsync(localBehavior);
        }
        else
        {
            // The caller's behavior flags are kept, and an already open connection is left open
            // after the reader closes.
            return await command.ExecuteReaderAsync(behavior);
        }
    }

    /// <summary>
    /// Returns a SqlDataReader object for reading SQL command results from the database.
    /// </summary>
    /// <param name="command">SqlCommand to execute and open a reader for.</param>
    /// <returns></returns>
    public virtual SqlDataReader ExecuteReader(SqlCommand command)
    {
        return ExecuteReader(command, CommandBehavior.Default);
    }

    public virtual async Task<SqlDataReader> ExecuteReaderAsync(SqlCommand command)
    {
        return await ExecuteReaderAsync(command, CommandBehavior.Default);
    }
    #endregion

    #region Execute Scalar

    /// <summary>
    /// Fills a DataTable with the results of a SqlCommand.
    /// </summary>
    /// <param name="command"></param>
    /// <returns></returns>
    public virtual DataTable FillTable(SqlCommand command)
    {
        DataTable data = new DataTable();
        // The state before opening decides whether this method closes the connection afterwards; a
        // caller's open connection stays open.
        var prevState = command.Connection.State;
        if (prevState != ConnectionState.Open)
        {
            command.Connection.Open();
        }

        SqlDataAdapter adpt = new SqlDataAdapter(command);
        try
        {
            adpt.Fill(data);
        }
        finally
        {
            if (prevState != ConnectionState.Open)
            {
                command.Connection.Close();
            }
        }
        return data;
    }

    /// <summary>
    /// Fills a DataSet with the results of a SqlCommand.
    /// </summary>
    /// <param name="command"></param>
    /// <returns></returns>
    public virtual DataSet FillSet(SqlCommand command)
    {
        DataSet dS = new DataSet();
        SqlDataAdapter adpt = new SqlDataAdapter(command);
        adpt.Fill(dS);
        return dS;
    }

    /// <summary>
    /// Executes the command only once and returns a single value.
    /// </summary>
    /// <param name="command">SqlCommand returning single SQL value.</param>
    public virtual object ExecuteScalar(SqlCommand command)
    {
        // Blocks on the async call; a failure arrives wrapped in an AggregateException.
        return ExecuteScalarAsync(command).Result;
    }

    public virtual async Task<object> ExecuteScalarAsync(SqlCommand command)
    {
        var prevState = command.Connection.State;

        if (command.Connection.State != ConnectionState.Open)
        {
            command.Connection.Open();
        }

        object result;
        try
        {
            result = await command.ExecuteScalarAsync();
        }
        finally
        {
            if (prevState != ConnectionState.Open)
            {
                command.Connection.Close();
            }
        }

        // A result set with no rows gives null, which is mapped to DBNull.Value, so callers test
        // only for DBNull.
        if (result is not null)
            return result;
        else
            return DBNull.Value;
    }

    /// <summary>
    /// Executes the command only once and returns a single value of a specifed type.
    /// </summary>
    /// <typeparam name="T">SQL column value type to return.</typeparam>
    /// <param name="command">SqlCommand returning single SQL value.</param>
    /// <returns></returns>
    public virtual T ExecuteScalar<T>(SqlCommand command)
    {
        // Blocks on the async call; a failure arrives wrapped in an AggregateException.
        return this.ExecuteScalarAsync<T>(command).Result;
    }

    public virtual async Task<T> ExecuteScalarAsync<T>(SqlCommand command)
    {
        var prevState = command.Connection.State;
        if (command.Connection.State != ConnectionState.Open)
        {
            command.Connection.Open();
        }

        object result;
        try
        {
            result = await command.ExecuteScalarAsync();
        }
        finally
        {
            if (prevState != ConnectionState.Open)
            {
                command.Connection.Close();
            }
        }

        // This is a direct cast, not a conversion: an int column read as long throws
        // InvalidCastException. An empty result or a database NULL gives default(T).
        if (result is not null && result != DBNull.Value)
            return (T)result;
        else
            return default(T);
    }
    #endregion

    #region Execute Non-Query

    /// <summary>
    /// Executes non-query command (e.g. Insert, Update, Delete).
    /// </summary>
    /// <param name="command">SqlCommand to execute.</param>
    public virtual void ExecuteNonQuery(SqlCommand command)
    {
        // Blocks on the async call; a failure arrives wrapped in an AggregateException.
        ExecuteNonQueryAsync(command).Wait();
    }

    public virtual async Task ExecuteNonQueryAsync(SqlCommand command)
    {
        var prevState = command.Connection.State;
        if (prevState != ConnectionState.Open)
        {
            command.Connection.Open();
        }

        try
        {
            // The affected-row count is discarded.
            await command.ExecuteNonQueryAsync();
        }
        finally
        {
            if (prevState != ConnectionState.Open)
            {
                command.Connection.Close();
            }
        }
    }
    #endregion

    #region With Output Parameter

    /// <summary>
    /// Executes non-query command (e.g. Insert, Update, Delete) and returns
    /// request output parameters.
    /// </summary>
    /// <param name="command">SqlCommand to execute.</param>
    /// <param name="parameterNames">Names of the output parameters.</param>
    public virtual Dictionary<string, object> ExecuteWithOutput(SqlCommand command, string[] parameterNames)
    {
        var prevState = command.Connection.State;
        if (prevState != ConnectionState.Open)
        {
            command.Connection.Open();
        }
        try
        {
            // Output parameter values are filled in only after execution, so they are read below and
            // not before.
            command.ExecuteNonQuery();
            var output = new Dictionary<string, object>();
            foreach (var name in parameterNames)
            {
                // Each name must match a parameter on the command, or the indexer throws; a repeated
                // name makes Add throw.
                output.Add(name, command.Parameters[name].Value);
            }
            return output;
        }
        finally
        {
            if (prevState != ConnectionState.Open)
            {
                command.Connection.Close();
            }
        }
    }

    /// <summary>
    /// Executes non-query command (e.g. Insert, Update, Delete) and returns
    /// the output parameter.
    /// </summary>
    /// <param name="command">SqlCommand to execute.</param>
    /// <param name="parameterName">Name of the output parameter.</param>
    public virtual object ExecuteAndReturn(SqlCommand command, string parameterName)
    {
        string[] names = new string[1] { parameterName };
        var output = ExecuteWithOutput(command, names);
        if (output.ContainsKey(parameterName))
        {
            return output[parameterName];
        }
        // Reached only if the dictionary lacks the key, which ExecuteWithOutput never allows,
        // since a missing name throws there first.
        return null;
    }

    /// <summary>
    /// Executes non-query command (e.g. Insert, Update, Delete) and returns
    /// the output parameter of the specified type.
    /// </summary>
    /// <typeparam name="T">Type of the output parameter to return.</typeparam>
    /// <param name="command">SqlCommand to execute.</param>
    /// <param name="parameterName">Name of the output parameter.</param>
    public virtual T ExecuteAndReturn<T>(SqlCommand command, string parameterName)
    {
        string[] names = new string[1] { parameterName };
        var output = ExecuteWithOutput(command, names);
        // Null and DBNull both map to default(T), so 0 cannot be told from a database NULL for
        // value types.
        if (output.ContainsKey(parameterName) && output[parameterName] != null && output[parameterName] != DBNull.Value)
        {
            return (T)output[parameterName];
        }
        return default(T);
    }
    #endregion   
    #endregion

    #region Parameters
    /// <summary>
    /// Adds an empty parameter with the specified name to a SqlCommand object.
    /// </summary>
    /// <param name="command">Command to append parameter to.</param>
    /// <param name="parameterName">Name of the parameter to add.</param>
    /// <returns></returns>
    public virtual SqlParameter AddParameter(SqlCommand command, string parameterName)
    {
        var parameter = command.CreateParameter();
        parameter.ParameterName = parameterName;

        command.Parameters.Add(parameter);
        return parameter;
    }

    /// <summary>
    /// Adds an empty parameter of the specified name and type to a SqlCommand object.
    /// </summary>
    /// <param name="command">Command to append parameter to.</param>
    /// <param name="parameterName">Name of the parameter to add.</param>
    /// <param name="parameterType">Database type of the parameter to add.</param>
    /// <returns></returns>
    public virtual SqlParameter AddParameter(SqlCommand command, string parameterName, SqlDbType parameterType)
    {
        var parameter = AddParameter(command, parameterName);
        parameter.SqlDbType = parameterType;

        return parameter;
    }

    /// <summary>
    /// Adds a parameter of the specified name, type, and value to a SqlCommand object.
    /// </summary>
    /// <param name="command">Command to append parameter to.</param>
    /// <param name="parameterName">Name of the parameter to add.</param>
    /// <param name="parameterType">Database type of the parameter to add.</param>
    /// <param name="value">Value to assing to the parameter.</param>
    /// <returns></returns>
    public virtual SqlParameter AddParameter(SqlCommand command, string parameterName, SqlDbType parameterType, object value)
    {
        var parameter = AddParameter(command, parameterName, parameterType);
        // A null value is stored as DBNull.Value, because SqlClient treats a null Value as an
        // unset parameter and sends nothing.
        parameter.Value = value ?? DBNull.Value;

        return parameter;
    }

    /// <summary>
    /// Adds a parameter of the specified name, type, and value and pass direction
    /// to a SqlCommand object.
    /// </summary>
    /// <param name="command">Command to append parameter to.</param>
    /// <param name="parameterName">Name of the parameter to add.</param>
    /// <param name="parameterType">Database type of the parameter to add.</param>
    /// <param name="value">Value to assing to the parameter.</param>
    /// <param name="direction">Direction to pass the parameter to/from the sql server.</param>
    /// <returns></returns>
    public virtual SqlParameter AddParameter(SqlCommand command, string parameterName, SqlDbType parameterType, object value, ParameterDirection direction)
    {
        var parameter = AddParameter(command, parameterName, parameterType);
        // Even for Output parameters a value is set; null becomes DBNull.Value.
        parameter.Value = value ?? DBNull.Value;
        parameter.Direction = direction;

        return parameter;
    }
    #endregion
    #endregion

}
