/*
 * Wraps an ADO.NET SqlConnection with settings read from config, a connection string built lazily
 * from them, a nesting count for transactions, and command execution that retries timeouts and
 * deadlocks. CreateCommand opens the connection and attaches the current SqlTransaction. The
 * execute and get methods run a command and, when no transaction is open, close the connection
 * again, except GetDataReader. Only the first BeginTransaction opens a real transaction and only
 * the matching last CommitTransaction commits it, while a rollback at any depth ends it.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using Encore.CoreExceptions;
using Encore.Exception;
using Encore.Logger;
using Encore.SqlServer.Contract;
using Encore.Utilities;

namespace Encore.SqlServer
{
    public class SqlDbConnection : ISqlDbConnection
    {
        /// <summary>
        /// Fallback passed to Config.GetInt for the timeout copied into each command made by
        /// CreateCommand.
        /// </summary>
        private const int _defaultCommandTimeout = 30;
        /// <summary>
        /// Fallback for the connect timeout, which SqlConnectionStringBuilder counts in seconds.
        /// </summary>
        private const int _defaultConnectionTimeout = 20;
        /// <summary>
        /// With zero no timeout or deadlock is ever retried: tryNumber starts at 1 and a retry
        /// needs tryNumber &lt;= _retryAttempts.
        /// </summary>
        private const int _defaultRetryAttempts = 0;
        private string _dbServerAddress;
        private string _dbName;
        private string _dbUsername;
        private string _dbPassword;
        private SQLAuthenticationMode _dbAuthenticationMode;
        /// <summary>
        /// Cached result of ConnectionString. Empty means it is rebuilt from the fields on the next
        /// read.
        /// </summary>
        private string _connectionString;
        private SqlConnection _dbConnection;
        private SqlTransaction _dbTransaction;
        /// <summary>
        /// Depth of BeginTransaction calls not yet matched by CommitTransaction. Only the step from
        /// 1 to 0 commits the real transaction.
        /// </summary>
        private int _transactionLevel;
        private int _commandTimeout;
        private int _connectionTimeout;
        private int _retryAttempts;
        /// <summary>
        /// SqlException number from the most recent failed attempt, cleared to 0 before every
        /// attempt.
        /// </summary>
        private int _errorCode;

        /// <summary>
        /// The default connection is the DynamicPricingDB with 
        /// the default dbserver and dbauthenticationmode
        /// </summary>
        public SqlDbConnection() : this(ConnectionType.DynamicPricingDB) { }

        /// <summary>
        /// This constructor is intended for use when you already know 
        /// the specifics of the connection.
        /// </summary>
        public SqlDbConnection(string dbServerAddress, string dbName, string dbUsername, string dbPassword,
                                SQLAuthenticationMode dbAuthenticationMode)
        {
            _dbServerAddress = dbServerAddress;
            _dbName = dbName;
            _dbAuthenticationMode = dbAuthenticationMode;
            // Credentials are checked and kept only for SQL logins. For other modes they stay null
            // and ConnectionString switches on integrated security.
            if (_dbAuthenticationMode == SQLAuthenticationMode.SQLUser)
            {
                // Check inputs only if using Sql Authentication
                ArgumentValidator.CheckForEmptyString(dbUsername, "dbUsername");
                ArgumentValidator.CheckForEmptyString(dbPassword, "dbPassword");
                _dbUsername = dbUsername;
                _dbPassword = dbPassword;
            }

            _connectionString = String.Empty;
            _dbConnection = null;
            _dbTransaction = null;
            _transactionLevel = 0;
            _errorCode = 0;

            // Both constructors read the same three config keys for timeouts and retries.
            _connectionTimeout = Config.GetInt("ConnectionTimeOut", _defaultConnectionTimeout);
            _commandTimeout = Config.GetInt("CommandTimeOut", _defaultCommandTimeout);
            _retryAttempts = Config.GetInt("RetryAttempts", _defaultRetryAttempts);
        }

        /// <summary>
        ///  This constructor will set the parameters of the connection based on the 
        ///  ConnectionType requested.
        /// </summary>
        public SqlDbConnection(ConnectionType connectionType)
        {
            // Most cases share DBServerAddress, AuthMode and uid/pwd and differ only in the
            // database name key. EWSDB reads its own credential keys, InternalDynamicPricingDB its
            // own server, auth mode and credential keys, and CacheDynamicPricingDB its own server
            // key.
            switch (connectionType)
            {
                case ConnectionType.WarehouseDB:
                    _dbServerAddress = Config.GetString("DBServerAddress");
                    _dbName = Config.GetString("WarehouseDBName");
                    _dbAuthenticationMode = MapAuthMode(Config.GetString("AuthMode"));
                    if (_dbAuthenticationMode == SQLAuthenticationMode.SQLUser)
                    {
                        _dbUsername = Config.GetString("uid");
                        _dbPassword = Config.GetString("pwd");
                    }
                    break;
                case ConnectionType.DynamicPricingDB:
                    _dbServerAddress = Config.GetString("DBServerAddress");
                    _dbName = Config.GetString("DBName");
                    _dbAuthenticationMode = MapAuthMode(Config.GetString("AuthMode"));
                    if (_dbAuthenticationMode == SQLAuthenticationMode.SQLUser)
                    {
                        _dbUsername = Config.GetString("uid");
                        _dbPassword = Config.GetString("pwd");
                    }
                    break;
                case ConnectionType.ModemManagementDB:
                    _dbServerAddress = Config.GetString("DBServerAddress");
                    _dbName = Config.GetString("ModemManagementDBName");
                    _dbAuthenticationMode = MapAuthMode(Config.GetString("AuthMode"));
                    if (_dbAuthenticationMode == SQLAuthenticationMode.SQLUser)
                    {
                        _dbUsername = Config.GetString("uid");
                        _dbPassword = Config.GetString("pwd");
                    }
                    break;
                case ConnectionType.EWSDB:
                    _dbServerAddress = Config.GetString("DBServerAddress");
                    _dbName = Config.GetString("EWSDBName");
                    _dbAuthenticationMode = MapAuthMode(Config.GetString("AuthMode"));
                    if (_dbAuthenticationMode == SQLAuthenticationMode.SQLUser)
                    {
                        _dbUsername = Config.GetString("uidEWS");
                        _dbPassword = Config.GetString("pwdEWS");
                    }
                    break;
                case ConnectionType.InternalDynamicPricingDB:
                    _dbServerAddress = Config.GetString("InternalDBServerAddress");
                    _dbName = Config.GetString("InternalDBName");
                    _dbAuthenticationMode = MapAuthMode(Config.GetString("InternalAuthMode"));
                    if (_dbAuthenticationMode == SQLAuthenticationMode.SQLUser)
                    {
                        _dbUsername = Config.GetString("Internaluid");
                        _dbPassword = Config.GetString("Internalpwd");
                    }
                    break;
                case ConnectionType.CacheDynamicPricingDB:
                    _dbServerAddress = Config.GetString("CacheDBServerAddress");
                    _dbName = Config.GetString("CacheDBName");
                    _dbAuthenticationMode = MapAuthMode(Config.GetString("AuthMode"));
                    if (_dbAuthenticationMode == SQLAuthenticationMode.SQLUser)
                    {
                        _dbUsername = Config.GetString("uid");
                        _dbPassword = Config.GetString("pwd");
                    }
                    break;
                // A type with no case here fails at construction rather than at the first connect.
                default:
                    throw new EncoreException(
                        String.Format("Invalid connection type specified: {0}", connectionType.ToString()));
            }

            _connectionString = String.Empty;
            _dbConnection = null;
            _dbTransaction = null;
            _transactionLevel = 0;
            _errorCode = 0;

            _connectionTimeout = Config.GetInt("ConnectionTimeOut", _defaultConnectionTimeout);
            _commandTimeout = Config.GetInt("CommandTimeOut",_defaultCommandTimeout);
            _retryAttempts = Config.GetInt("RetryAttempts", _defaultRetryAttempts);
        }
        #region Public Methods
        /// <summary>
        /// Does nothing when already open. Otherwise it reuses or creates the SqlConnection,
        /// assigns the connection string (rebuilding it if the cache was cleared) and opens it.
        /// Transaction state is then reset, so a reopened connection starts at level 0.
        /// </summary>
        public void Connect()
        {
            if (!Connected)
            {
                if (_dbConnection == null)
                {
                    _dbConnection = new SqlConnection();
                }

                _dbConnection.ConnectionString = ConnectionString;

                _dbConnection.Open();

                //-- Initialize the transaction related variables here instead of in the constructor
                _dbTransaction = null;
                _transactionLevel = 0;
            }
        }
        #endregion

        #region public void Disconnect()
        /// <summary>
        /// While InATransaction holds, only a debug message is written and the connection stays
        /// open. Otherwise it closes, drops the SqlConnection and clears the transaction fields, so
        /// the next Connect creates a new one. The level is reset to 0 even if it was above zero,
        /// provided no live SqlTransaction is held.
        /// </summary>
        public void Disconnect()
        {
            if (!InATransaction)
            {
                if (Connected)
                    _dbConnection.Close();

                _dbConnection = null;
                _dbTransaction = null;
                _transactionLevel = 0;
            }
            else
            {
                Log.LogDebug(
                    String.Format(
                        "Disconnect()\n\nAn active database transaction exists on server {0} database {1}, transaction level {2}.\n\nThe connection will NOT be closed.",
                        _dbServerAddress, _dbName, _transactionLevel.ToString()), MethodBase.GetCurrentMethod().DeclaringType);
            }
        }
        #endregion

        //-- Public Methods
        #region void CommitTransaction()
        public void CommitTransaction()
        {
            // Example: two BeginTransaction calls give level 2. The first commit only lowers it to
            // 1; the second commits the SqlTransaction, lowers the level to 0 and closes the
            // connection. At level 0 this throws.
            if (_transactionLevel >= 1)
            {
                try
                {
                    if (_transactionLevel == 1)
                    {
                        if (InATransaction)
                        {
                            //-- Only call commit if we have a transaction, and if it is the top transaction
                            using (_dbTransaction)
                            {
                                _dbTransaction.Commit();
                            }
                        }

                        // Clearing the field before the finally block lets Disconnect see no
                        // transaction and close the connection.
                        _dbTransaction = null;
                    }
                }
                catch (System.Exception e)
                {
                    //-- Notify the caller that we had an error committing the transaction
                    throw new DataAccessException("Error trying to commit transaction. Trans level: " + _transactionLevel.ToString() + " Message:" + e.Message, e);
                }
                finally
                {
                    // The level drops even when Commit throws, so a failed top-level commit still
                    // ends at 0 and disconnects.
                    _transactionLevel--;

                    if (_transactionLevel == 0)
                    {
                        Disconnect();
                    }
                }
            }
            else
            {
                throw new DataAccessException("No current transaction -- BeginTransaction must be called before CommitTransaction");
            }
        }
        #endregion            // End CommitTransaction

        #region void RollbackTransaction()
        /// <summary>
        /// There is no level check: the single real transaction is rolled back whatever the depth.
        /// Disconnect in the finally block then resets the level to 0. Example: at level 3 one
        /// rollback leaves level 0, so the outer CommitTransaction calls throw "No current
        /// transaction". Without a transaction it only disconnects.
        /// </summary>
        public void RollbackTransaction()
        {
            try
            {
                if (InATransaction)
                {
                    //-- Only call rollback if we have transaction
                    using (_dbTransaction)
                    {
                        _dbTransaction.Rollback();
                    }
                }

                // With the field null, the Disconnect below is not blocked by InATransaction and
                // closes the connection.
                _dbTransaction = null;
            }
            catch (System.Exception e)
            {
                //-- Notify the caller that we had an error rolling back the transaction
                throw new DataAccessException("Error trying to rollback transaction. Trans level: " + _transactionLevel.ToString() + " Message:" + e.Message, e);
            }
            finally
            {
                Disconnect();
            }
        }
        #endregion            // End RollbackTransaction

        #region public SqlCommand CreateCommand(string storedProcedureName)
        public ISqlCommandWrapper CreateCommand(string storedProcedureName)
        {
            return CreateCommand(CommandType.StoredProcedure, storedProcedureName);
        }
        #endregion

        #region public SqlCommand CreateCommand(CommandType commandType, string sqlCommand)
        /// <summary>
        /// Connect runs first so a SqlConnection exists. The command receives the current
        /// SqlTransaction, or null, so it joins a transaction only if BeginTransaction ran before
        /// it was created. The timeout is copied now, so later CommandTimeout changes do not reach
        /// it. The wrapper is returned undisposed and left to the caller.
        /// </summary>
        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope")]
        public ISqlCommandWrapper CreateCommand(CommandType commandType, string sqlCommand)
        {
            Connect();
            ISqlCommandWrapper cmdWrapper = new SqlCommandWrapper(_dbConnection, sqlCommand, commandType, _dbTransaction);
            cmdWrapper.CommandTimeout = _commandTimeout;

            return cmdWrapper;
        }
        #endregion

        #region public void ExecuteNonQuery(SqlCommand cmd)
        /// <summary>
        /// Only SqlCommandWrapper instances work: the as cast turns any other ISqlCommandWrapper
        /// into null.
        /// </summary>
        public int ExecuteNonQuery(ISqlCommandWrapper cmd)
        {
            return ExecuteNonQuery(cmd as SqlCommandWrapper);
        }

        public int ExecuteNonQuery(SqlCommandWrapper cmd)
        {
            int rowsAffected = 0;
            // One counter serves both kinds of retry. With RetryAttempts 2, failing tries 1 and 2
            // are retried and a failure on try 3 is logged and rethrown, so at most three runs. A
            // timeout followed by a deadlock uses up the same two retries.
            int tryNumber = 1;

            while (true)
            {
                _errorCode = 0;
                bool retry = false;
                try
                {
                    rowsAffected = cmd.ExecuteNonQuery();
                    break;
                }
                catch (SqlException ex)
                {
                    // Timeouts are retried at any transaction level, deadlocks only at level 0.
                    // Either handler records the error number in _errorCode.
                    retry = HandleTimeoutRetry(ex, ref tryNumber, cmd.Command) || HandleDeadlockRetry(ex, ref tryNumber, cmd.Command);
                    if (retry)
                    {
                        continue;
                    }

                    // A SQL error that is not retried is logged and rethrown unchanged, leaving
                    // its number readable through SqlErrorCode.
                    LogSQLError(ex, tryNumber, cmd.Command);
                    throw;
                }
                catch (System.Exception ex)
                {
                    LogError(ex, tryNumber, cmd.Command);
                    throw;
                }
                finally
                {
                    // Outside a transaction the connection is closed once no retry follows, since
                    // a retry runs the command on the same connection.
                    if (_transactionLevel == 0 && !retry)
                    {
                        Disconnect();
                    }
                }
            }
            return rowsAffected;
        }
        #endregion

        #region public object ExecuteScalar(SqlCommand cmd)
        /// <summary>
        /// Same cast rule as the ExecuteNonQuery overload.
        /// </summary>
        public object ExecuteScalar(ISqlCommandWrapper cmd)
        {
            return ExecuteScalar(cmd as SqlCommandWrapper);
        }

        /// <summary>
        /// Follows the same retry and disconnect pattern as ExecuteNonQuery, returning the first
        /// column of the first row instead of a row count.
        /// </summary>
        public object ExecuteScalar(SqlCommandWrapper cmd)
        {
            object result = null;
            int tryNumber = 1;

            while (true)
            {
                _errorCode = 0;
                bool retry = false;
                try
                {
                    result = cmd.ExecuteScalar();
                    break;
                }
                catch (SqlException ex)
                {
                    retry = HandleTimeoutRetry(ex, ref tryNumber, cmd.Command) || HandleDeadlockRetry(ex, ref tryNumber, cmd.Command);
                    if (retry)
                    {
                        continue;
                    }

                    LogSQLError(ex, tryNumber, cmd.Command);
                    throw;
                }
                catch (System.Exception ex)
                {
                    LogError(ex, tryNumber, cmd.Command);
                    throw;
                }
                finally
                {
                    // Outside a transaction the connection is closed once no retry follows. Inside
                    // one it stays open for later commands.
                    if (_transactionLevel == 0 && !retry)
                    {
                        Disconnect();
                    }
                }
            }
            return result;
        }
        #endregion

        #region public SqlDataReader GetDataReader(SqlCommand cmd)
        public IDataReader GetDataReader(ISqlCommandWrapper cmd)
        {
            return GetDataReader(cmd as SqlCommandWrapper);
        }

        /// <summary>
        /// Nothing here closes the connection, because the returned reader still reads over it. It
        /// therefore stays open after return, even at level 0.
        /// </summary>
        public IDataReader GetDataReader(SqlCommandWrapper cmd)
        {
            SqlDataReader rdr = null;
            int tryNumber = 1;

            // Only logs at debug level; the reader still opens inside the transaction.
            if (_transactionLevel > 0)
            {
                Log.LogDebug(
                    String.Format(
                        "GetDataReader()\n\nA DataReader is being opened inside a database transaction on server {0} database {1}, transaction level {2}.\n\nCommand = {3}",
                        _dbServerAddress,
                        _dbName,
                        _transactionLevel.ToString(),
                        cmd.Command.CommandText), MethodBase.GetCurrentMethod().DeclaringType);
            }

            while (true)
            {
                _errorCode = 0;
                try
                {
                    rdr = cmd.GetDataReader();
                    break;
                }
                catch (SqlException ex)
                {
                    // The two checks are tried one after the other, the same order as the combined
                    // expression in ExecuteNonQuery.
                    if (HandleTimeoutRetry(ex, ref tryNumber, cmd.Command))
                    {
                        continue;
                    }
                    
                    if (HandleDeadlockRetry(ex, ref tryNumber, cmd.Command))
                    {
                        continue;
                    }

                    LogSQLError(ex, tryNumber, cmd.Command);
                    throw;
                }
                catch (System.Exception ex)
                {
                    LogError(ex, tryNumber, cmd.Command);
                    throw;
                }
            }
            return rdr;
        }
        #endregion

        #region public DataSet GetDataSet(SqlCommand cmd)
        public DataSet GetDataSet(ISqlCommandWrapper cmd)
        {
            return GetDataSet(cmd as SqlCommandWrapper);
        }

        /// <summary>
        /// Retries timeouts and deadlocks by the same rules as ExecuteNonQuery.
        /// </summary>
        public DataSet GetDataSet(SqlCommandWrapper cmd)
        {
            DataSet dataSet = null;
            int tryNumber = 1;

            while (true)
            {
                _errorCode = 0;
                try
                {
                    dataSet = cmd.GetDataSet();
                    break;
                }
                catch (SqlException ex)
                {
                    if (HandleTimeoutRetry(ex, ref tryNumber, cmd.Command))
                    {
                        continue;
                    }
                    
                    if (HandleDeadlockRetry(ex, ref tryNumber, cmd.Command))
                    {
                        continue;
                    }

                    LogSQLError(ex, tryNumber, cmd.Command);
                    throw;
                }
                catch (System.Exception ex)
                {
                    LogError(ex, tryNumber, cmd.Command);
                    throw;
                }
                finally
                {
                    // The DataSet is fully filled before return, so outside a transaction the
                    // connection can be closed here.
                    if (_transactionLevel == 0)
                    {
                        Disconnect();
                    }
                }
            }
            return dataSet;
        }
        #endregion

        #region public DataTable GetDataTable(SqlCommand cmd)
        public DataTable GetDataTable(ISqlCommandWrapper cmd)
        {
            return GetDataTable(cmd as SqlCommandWrapper);
        }

        /// <summary>
        /// Same retry and disconnect rules as GetDataSet, returning a single DataTable.
        /// </summary>
        public DataTable GetDataTable(SqlCommandWrapper cmd)
        {
            DataTable table = null;
            int tryNumber = 1;

            while (true)
            {
                _errorCode = 0;
                try
                {
                    table = cmd.GetDataTable();
                    break;
                }
                catch (SqlException ex)
                {
                    if (HandleTimeoutRetry(ex, ref tryNumber, cmd.Command))
                    {
                        continue;
                    }
                    
                    if (HandleDeadlockRetry(ex, ref tryNumber, cmd.Command))
                    {
                        continue;
                    }

                    LogSQLError(ex, tryNumber, cmd.Command);
                    throw;
                }
                catch (System.Exception ex)
                {
                    LogError(ex, tryNumber, cmd.Command);
                    throw;
                }
                finally
                {
                    if (_transactionLevel == 0)
                    {
                        Disconnect();
                    }
                }
            }
            return table;
        }
        #endregion

        #region Properties

        /// <summary>
        /// True only when a SqlConnection exists and its state is exactly Open. Connecting or
        /// Broken count as not connected.
        /// </summary>
        public bool Connected
        {
            get
            {
                bool connected = false;
                if (_dbConnection != null)
                {
                    connected = (_dbConnection.State == ConnectionState.Open);
                }
                return connected;
            }
        }

        /// <summary>
        /// Reads 0 after any successful call, since every attempt clears the field first.
        /// </summary>
        public int SqlErrorCode
        {
            get { return _errorCode; }
        }

        /// <summary>
        /// A real change clears the cached string through the ConnectionString setter, which also
        /// calls Disconnect.
        /// </summary>
        public SQLAuthenticationMode DBAuthenticationMode
        {
            get { return _dbAuthenticationMode; }
            set
            {
                if (_dbAuthenticationMode != value)
                {
                    _dbAuthenticationMode = value;
                    ConnectionString = String.Empty;
                }
            }
        }

        public string DBName
        {
            get { return _dbName; }
            set
            {
                if (_dbName != value)
                {
                    _dbName = value;
                    // An open connection is switched in place, without reopening. The cached
                    // string is cleared too, so the next open also uses the new database.
                    if (Connected)
                    {
                        _dbConnection.ChangeDatabase(_dbName);
                        _connectionString = String.Empty;
                    }
                    else
                    {
                        ConnectionString = string.Empty;
                    }
                }
            }
        }

        /// <summary>
        /// Write-only. Like values read from config, it is passed through Config.DecryptString when
        /// the connection string is built.
        /// </summary>
        public string DBPassword
        {
            set
            {
                if (_dbPassword != value)
                {
                    _dbPassword = value;
                    ConnectionString = String.Empty;
                }
            }
        }

        public string DBServer
        {
            get { return _dbServerAddress; }
            set
            {
                if (_dbServerAddress != value)
                {
                    // The bare name "local" is stored as "(local)"; any other value is stored
                    // unchanged.
                    if (value == "local")
                    {
                        _dbServerAddress = "(local)";
                    }
                    else
                    {
                        _dbServerAddress = value;
                    }
                    // Goes through the setter, so an open connection outside a transaction is
                    // closed and the next Connect uses the new server.
                    ConnectionString = String.Empty;
                }
            }
        }

        /// <summary>
        /// Write-only and decrypted at build time, like DBPassword.
        /// </summary>
        public string DBUsername
        {
            set
            {
                if (_dbUsername != value)
                {
                    _dbUsername = value;
                    ConnectionString = String.Empty;
                }
            }
        }

        /// <summary>
        /// Affects only commands created afterwards, because CreateCommand copies the value into
        /// each wrapper.
        /// </summary>
        public int CommandTimeout
        {
            get { return _commandTimeout; }
            set { _commandTimeout = value; }
        }
        #endregion

        #region Private Methods

        /// <summary>
        /// SqlTransaction.Connection becomes null once the transaction is committed or rolled back.
        /// A non-null field therefore counts only while the transaction is still live.
        /// </summary>
        private bool InATransaction
        {
            get { return (_dbTransaction != null && _dbTransaction.Connection != null); }
        }

        /// <summary>
        /// Case and surrounding spaces are ignored, so " sqluser " maps to SQLUser.
        /// </summary>
        private SQLAuthenticationMode MapAuthMode(string authMode)
        {
            switch (authMode.Trim().ToUpper())
            {
                case "SQLUSER":
                    return SQLAuthenticationMode.SQLUser;
                case "CURRENTUSER":
                    return SQLAuthenticationMode.CurrentUser;
                case "IMPERSONATION":
                    return SQLAuthenticationMode.Impersonation;
            }
            // Any other text yields -1, which matches no mode check. The constructors then load no
            // credentials, and ConnectionString takes its SQL-login branch.
            return (SQLAuthenticationMode)(-1);
        }

        /// <summary>
        /// Number -2 is treated as a command timeout and retried while tryNumber &lt;=
        /// _retryAttempts. tryNumber is advanced through the ref, so the caller's loop sees the new
        /// count. _errorCode is set whether or not a retry follows.
        /// </summary>
        private bool HandleTimeoutRetry(SqlException sqlex, ref int tryNumber, IDbCommand command)
        {
            var retry = false;
            _errorCode = sqlex.Number;

            if (_errorCode == -2 && tryNumber <= _retryAttempts)
            {
                //Command timed out
                Log.LogWarn(BuildSQLErrorString(command, tryNumber, "Query Timed Out, CommandText: "), sqlex, MethodBase.GetCurrentMethod().DeclaringType);
                tryNumber++;
                retry = true;
            }
            return retry;
        }

        private bool HandleDeadlockRetry(SqlException sqlex, ref int tryNumber, IDbCommand command)
        {
            var retry = false;

            _errorCode = sqlex.Number;
            // Number 1205 is treated as a deadlock. It is retried under the same count rule, but
            // only at transaction level 0; inside a transaction it goes to LogSQLError and is
            // rethrown.
            if (_errorCode == 1205 && tryNumber <= _retryAttempts && _transactionLevel == 0)
            {
                //Command deadlocked
                Log.LogWarn(BuildSQLErrorString(command, tryNumber, "Query Deadlock, CommandText: "), sqlex, MethodBase.GetCurrentMethod().DeclaringType);
                tryNumber++;
                retry = true;
            }
            return retry;
        }

        /// <summary>
        /// Picks the log text by error number: -2 as a timeout, 1205 as a deadlock, any other
        /// number written out.
        /// </summary>
        private void LogSQLError(SqlException sqlex, int tryNumber, IDbCommand command)
        {
            _errorCode = sqlex.Number;

            if (_errorCode == -2)
            {
                //Command timed out
                Log.LogError(BuildSQLErrorString(command, tryNumber, "Query Timed Out, CommandText: "), sqlex, MethodBase.GetCurrentMethod().DeclaringType);
            }
            else if (_errorCode == 1205)
            {
                Log.LogError(BuildSQLErrorString(command, tryNumber, "Query Deadlock, CommandText: "), sqlex, MethodBase.GetCurrentMethod().DeclaringType);
            }
            else
            {
                Log.LogError(BuildSQLErrorString(command, tryNumber, "SQL Error Number: " + _errorCode.ToString() + ", CommandText: "), sqlex, MethodBase.GetCurrentMethod().DeclaringType);
            }
        }

        private void LogError(System.Exception ex, int tryNumber, IDbCommand command)
        {
            Log.LogError(BuildSQLErrorString(command, tryNumber, "SQL Error, CommandText: "), ex, MethodBase.GetCurrentMethod().DeclaringType);
        }

        private string BuildSQLErrorString(IDbCommand command, int tryNumber, string errorPrefix)
        {
            string errorString = "";

            if (command == null)
            {
                errorString = errorPrefix + "null, Try number: " + tryNumber.ToString();
            }
            else
            {
                errorString = errorPrefix + command.CommandText + ", Try number: " + tryNumber.ToString();

                if (command.Parameters.Count > 0)
                {
                    foreach (IDataParameter p in command.Parameters)
                    {
                        // A null entry ends the listing, so parameters after it are not written.
                        if (p == null)
                        {
                            break;
                        }
                        else if (p.Value == null)
                        {
                            errorString += "\n\tParameter: " + p.ParameterName + ", Value: null";
                        }
                        else
                        {
                            errorString += "\n\tParameter: " + p.ParameterName + ", Value: " + p.Value.ToString();
                        }
                    }
                }
            }
            return errorString;
        }
        #endregion

        #region IDisposable Members

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Acts only when the connection is open. A live transaction is rolled back, which already
        /// disconnects; the following Disconnect then only clears fields again. A closed connection
        /// is left alone.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                // If there is still a connection, it needs to be closed and cleaned up 
                if (Connected)
                {
                    Log.LogDebug(
                        String.Format("Dispose()\n\nDatabase connection is still open on server {0} database {1}", _dbServerAddress, _dbName), 
                        MethodBase.GetCurrentMethod().DeclaringType);

                    if (InATransaction)
                    {
                        Log.LogWarn(
                            String.Format("Dispose()\n\nAn active database transaction exists on server {0} database {1}, transaction level {2}.\nThe transaction will be rolled back.",
                            _dbServerAddress, _dbName, _transactionLevel.ToString()), MethodBase.GetCurrentMethod().DeclaringType);
                        // Rollback the transaction, this should release all locks
                        RollbackTransaction();
                    }
                    Disconnect();
                }
            }
        }
        #endregion

        #region IDbConnection Members

        /// <summary>
        /// Connect runs first. If it had to open the connection it reset the level, so this call
        /// lands on level 1. A SqlTransaction with il starts only at level 1 or when none is held.
        /// Nested calls only count and return the same transaction, ignoring their il. Example:
        /// BeginTransaction() then BeginTransaction(Serializable) gives level 2 on the
        /// ReadCommitted transaction.
        /// </summary>
        public IDbTransaction BeginTransaction(IsolationLevel il)
        {
            try
            {
                Connect();
                _transactionLevel++;
                if (_transactionLevel == 1 || _dbTransaction == null)
                {
                    _dbTransaction = _dbConnection.BeginTransaction(il);
                }
            }
            catch (System.Exception e)
            {
                //Notify the caller that we had an error within the trans.
                string errString = "Error trying to begin transaction. Trans level: " + _transactionLevel.ToString() + " Message:" + e.Message;

                //-- There is nothing we can do here except reset the transaction
                //-- Don't force the connection closed because this is a public
                //-- method and the user may have a longer lived connection
                _transactionLevel = 0;
                // After a failure the counters are reset but the connection is left open.
                _dbTransaction = null;

                throw new DataAccessException(errString, e);
            }

            return _dbTransaction;
        }

        /// <summary>
        /// Without an isolation level, ReadCommitted is used.
        /// </summary>
        public IDbTransaction BeginTransaction()
        {
            return this.BeginTransaction(IsolationLevel.ReadCommitted);
        }

        /// <summary>
        /// Goes through the DBName setter, so an open connection switches database in place.
        /// </summary>
        public void ChangeDatabase(string databaseName)
        {
            DBName = databaseName;
        }

        /// <summary>
        /// Goes through Disconnect, so Close leaves the connection open while a transaction is
        /// live.
        /// </summary>
        public void Close()
        {
            Disconnect();
        }

        public string ConnectionString
        {
            get
            {
                // Built only when the cache is empty, from the server, database, auth mode,
                // decrypted credentials and connect timeout, then cached until a setting changes.
                if (string.IsNullOrEmpty(_connectionString))
                {
                    var connBuilder = new SqlConnectionStringBuilder();
                    connBuilder.DataSource = _dbServerAddress;
                    connBuilder.InitialCatalog = _dbName;
                    // Only CurrentUser and Impersonation use Windows authentication. Every other
                    // value, including the unmapped -1, uses UserID and Password.
                    if ((_dbAuthenticationMode == SQLAuthenticationMode.CurrentUser) ||
                        (_dbAuthenticationMode == SQLAuthenticationMode.Impersonation))
                    {
                        connBuilder.IntegratedSecurity = true;
                    }
                    else
                    {
                        connBuilder.IntegratedSecurity = false;
                        connBuilder.UserID = Config.DecryptString(_dbUsername);
                        connBuilder.Password = Config.DecryptString(_dbPassword);
                    }
                    connBuilder.ConnectTimeout = _connectionTimeout;
                    // With multiple active result sets on, a command can run while a reader from
                    // the same connection is still open.
                    connBuilder.MultipleActiveResultSets = true;
                    _connectionString = connBuilder.ConnectionString;
                }
                return _connectionString;
            }
            set
            {
                // A non-empty string set here is used as given until cleared with an empty one.
                // Inside a transaction Disconnect leaves the old connection open, and the new
                // string takes effect at the next Connect that opens one.
                _connectionString = value;
                Disconnect();
            }
        }

        public int ConnectionTimeout
        {
            get { return _connectionTimeout; }
        }

        public IDbCommand CreateCommand()
        {
            throw new NotImplementedException("Use CreateCommand(string storedProcedureName) or CreateCommand(CommandType commandType, string sqlCommand)");
        }

        public string Database
        {
            get { return _dbName; }
        }

        /// <summary>
        /// Same as Connect, so opening an already open connection does nothing.
        /// </summary>
        public void Open()
        {
            Connect();
        }

        /// <summary>
        /// Reports Closed when no SqlConnection object exists, as after Disconnect.
        /// </summary>
        public ConnectionState State
        {
            get
            {
                if (_dbConnection != null)
                {
                    return _dbConnection.State;
                }
                else
                {
                    return ConnectionState.Closed;
                }
            }
        }
        #endregion
    }
}
