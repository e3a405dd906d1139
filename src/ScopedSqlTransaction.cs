/*
 * Implements ISqlTransaction with System.Transactions instead of calls on a database connection.
 * BeginTransaction opens a new TransactionScope with RequiresNew through the TransactionProvider
 * extension, which uses ReadCommitted and a 60 second timeout unless other options are passed.
 * CommitTransaction marks the scope complete before disposing it. Rollback, Disconnect and Dispose
 * dispose it without completing, which rolls back its work.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Transactions;
using Encore.SqlServer.Contract;

namespace Encore.SqlServer
{
    internal static class TransactionProvider
    {
        /// <summary>
        /// A default TransactionOptions value stands for "not given". Passing options equal to the
        /// default, for example new TransactionOptions() with nothing set, yields ReadCommitted
        /// with a 60 second timeout, while any other value is used as passed.
        /// </summary>
        internal static TransactionScope CreateTransactionScope(this TransactionScopeOption option, TransactionOptions transactionOptions = new TransactionOptions())
        {
            if (transactionOptions == new TransactionOptions())
            {
                transactionOptions = new TransactionOptions
                {
                    IsolationLevel = IsolationLevel.ReadCommitted,
                    Timeout = TimeSpan.FromSeconds(60)
                };
            }
            return new TransactionScope(option, transactionOptions);
        }
        
    }
    //This class serves as a wrapper around TransactionScope in .NET
    public class ScopedSqlTransaction : ISqlTransaction
    {
        private TransactionScope Scope { get; set; }

        public ScopedSqlTransaction()
        { }

        /// <summary>
        /// The connection argument is ignored; work joins the ambient transaction instead.
        /// </summary>
        [SuppressMessage("Microsoft.Usage", "CA1801:ReviewUnusedParameters", MessageId = "connection")]
        public ScopedSqlTransaction(ISqlDbConnection connection)
        { }

        public void BeginTransaction()
        {
            Scope = TransactionScopeOption.RequiresNew.CreateTransactionScope();
        }

        /// <summary>
        /// Scope is set only by BeginTransaction, so that call must come first. Complete only marks
        /// the scope; the commit happens when DisposeScope disposes it.
        /// </summary>
        public void CommitTransaction()
        {
            Scope.Complete();
            DisposeScope();
        }

        public void RollbackTransaction()
        {
            // Disposing a scope that was never completed rolls its work back.
            DisposeScope();
        }

        public void Disconnect()
        {
            DisposeScope();
        }
        #region IDisposable implementation, private variables, and supporting methods
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                DisposeScope();
            }
        }

        /// <summary>
        /// Clearing Scope lets rollback, disconnect and Dispose be called repeatedly without error.
        /// </summary>
        private void DisposeScope()
        {
            if (Scope != null)
            {
                Scope.Dispose();
                Scope = null;
            }
        }
        #endregion
    }
}
