/*
 * Adapts an ISqlDbConnection to the ISqlTransaction interface by forwarding begin, commit,
 * rollback and disconnect to it. The connection is either obtained from SqlFactory or handed in by
 * the caller. Each forwarding call first checks that a connection is held and throws
 * DataAccessException if not. Dispose disposes the connection and clears the field, so any later
 * call takes that exception path.
 */
using System;
using Encore.Exception;
using Encore.SqlServer.Contract;

namespace Encore.SqlServer
{
    /// <summary>
    /// Holds no transaction state of its own; nesting and commit rules are those of the wrapped
    /// connection.
    /// </summary>
    public class ManagedSqlTransaction : ISqlTransaction
    {
        //-- Sql connection object to be managed by this class
        private ISqlDbConnection _connection;

        //-- Constructors
        public ManagedSqlTransaction()
        {
            _connection = SqlFactory.GetObject<ISqlDbConnection>();
        }

        /// <summary>
        /// Used when we're re-using an existing connection to set a higher
        /// level transaction scope
        /// </summary>
        /// <param name="connection"></param>
        public ManagedSqlTransaction(ISqlDbConnection connection)
        {
            // This connection is disposed by this object's Dispose as well, even though it was
            // supplied from outside.
            _connection = connection;
        }


        //-- ISqlTransaction
        public void BeginTransaction()
        {
            // The field is null only when null was passed to the constructor or after Dispose has
            // run.
            if (_connection == null)
            {
                throw new DataAccessException("ManagedSqlTransaction.BeginTransaction() - no connection object specified.");
            }

            _connection.BeginTransaction();
        }

        public void CommitTransaction()
        {
            if (_connection == null)
            {
                throw new DataAccessException("ManagedSqlTransaction.CommitTransaction() - no connection object specified.");
            }

            _connection.CommitTransaction();
        }

        public void RollbackTransaction()
        {
            if (_connection == null)
            {
                throw new DataAccessException("ManagedSqlTransaction.RollbackTransaction() - no connection object specified.");
            }

            _connection.RollbackTransaction();
        }

        public void Disconnect()
        {
            if (_connection == null)
            {
                throw new DataAccessException("ManagedSqlTransaction.Disconnect() - no connection object specified.");
            }

            _connection.Disconnect();
        }


        // IDisposable implementation and supporting methods
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Only the explicit Dispose path releases the connection; with disposing false
                // nothing is touched.
                ReleaseManagedResources();
            }
        }

        private void ReleaseManagedResources()
        {
            if (_connection != null)
            {
                _connection.Dispose();
                // Clearing the field makes a second Dispose a no-op and turns later calls into
                // DataAccessException.
                _connection = null;
            }
        }

    }

}
