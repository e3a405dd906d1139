/*
 * Bundles one database connection and a transaction manager behind one object. The constructor
 * stores the connection type, fetches that connection through GetDBConnection and asks SqlFactory
 * for an ISqlTransaction built over it. Commands are created, executed and read through the
 * connection. Begin, commit, rollback and disconnect go to the transaction manager instead.
 * Connected, DBServer and SqlErrorCode read the connection's own state.
 */
using Encore.SqlServer.Contract;
using System.Data;
using System.Diagnostics.CodeAnalysis;

namespace Encore.SqlServer
{
    /// <summary>
    /// Every member reaches the connection through the DB property rather than holding it in a
    /// field.
    /// </summary>
    [SuppressMessage("Microsoft.Design", "CA1063:ImplementIDisposableCorrectly")]
    public class DALTransaction : DALBase, IDALTransaction
    {
        private ConnectionType _connectionType;
        private ISqlTransaction _transactionManager;

        public DALTransaction()
            : this(ConnectionType.DynamicPricingDB)
        {
        }

        public DALTransaction(ConnectionType connectionType)
        {
            // Must be set before the next line, which reads DB and so depends on this type.
            _connectionType = connectionType;
            // The manager gets whatever connection DB returns at construction time.
            _transactionManager = SqlFactory.GetObject<ISqlTransaction>(DB);
        }

        /// <summary>
        /// Re-evaluated on each access. Members act on one shared connection only as far as
        /// GetDBConnection returns the same one for the same type.
        /// </summary>
        private ISqlDbConnection DB
        {
            get { return GetDBConnection(_connectionType); }
        }

        public void Connect()
        {
            DB.Connect();
        }

        public ISqlCommandWrapper CreateCommand(string storedProcedureName)
        {
            // Without a CommandType the text is treated as a stored procedure name.
            return DB.CreateCommand(CommandType.StoredProcedure, storedProcedureName);
        }

        public ISqlCommandWrapper CreateCommand(CommandType type, string sqlCommand)
        {
            return DB.CreateCommand(type, sqlCommand);
        }

        public int ExecuteNonQuery(ISqlCommandWrapper cmd)
        {
            return DB.ExecuteNonQuery(cmd);
        }

        public object ExecuteScalar(ISqlCommandWrapper cmd)
        {
            return DB.ExecuteScalar(cmd);
        }

        public IDataReader GetDataReader(ISqlCommandWrapper cmd)
        {
            return DB.GetDataReader(cmd);
        }

        public DataSet GetDataSet(ISqlCommandWrapper cmd)
        {
            return DB.GetDataSet(cmd);
        }

        public DataTable GetDataTable(ISqlCommandWrapper cmd)
        {
            return DB.GetDataTable(cmd);
        }

        public void BeginTransaction()
        {
            _transactionManager.BeginTransaction();
        }

        public void CommitTransaction()
        {
            _transactionManager.CommitTransaction();
        }

        public void RollbackTransaction()
        {
            _transactionManager.RollbackTransaction();
        }

        /// <summary>
        /// Goes through the transaction manager rather than DB, so disconnecting follows the
        /// manager's rules.
        /// </summary>
        public void Disconnect()
        {
            _transactionManager.Disconnect();
        }

        public bool Connected
        {
            get { return DB.Connected; }
        }

        public string DBServer
        {
            get { return DB.DBServer; }
            // Writes through to the connection returned by DB at the time of the call.
            set { DB.DBServer = value; }
        }

        public int SqlErrorCode
        {
            get { return DB.SqlErrorCode; }
        }
    }
}
