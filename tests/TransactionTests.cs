/*
 * Tests transaction handling in several forms: nested BeginTransaction calls on SqlDbConnection,
 * the ManagedSqlTransaction and ScopedSqlTransaction managers, DALTransaction under either
 * manager, the error cases, and SqlFactory choosing a manager from the ISqlTransaction setting.
 * Committed state is checked through Db.Count, which uses its own connection outside any ambient
 * transaction and so sees only committed rows. Tests that change ISqlTransaction set it back to
 * empty in finally.
 */
using System.Configuration;
using System.Data;
using System.Transactions;
using Encore.Exception;
using Encore.SqlServer;
using Encore.SqlServer.Contract;
using Xunit;

namespace Encore.SqlServer.Tests
{
    public class TransactionTests
    {
        public TransactionTests()
        {
            Db.Run("DROP TABLE IF EXISTS ledger; CREATE TABLE ledger (id INT)");
        }

        private static void Insert(ISqlDbConnection connection, int id)
        {
            connection.ExecuteNonQuery(connection.CreateCommand(CommandType.Text, "INSERT INTO ledger VALUES (" + id + ")"));
        }

        [Fact]
        public void NestedTransactionsCommitAtTheOutermostLevel()
        {
            using (var connection = new SqlDbConnection())
            {
                connection.BeginTransaction();
                connection.BeginTransaction();
                Insert(connection, 1);
                // The inner commit only closes one level: the connection stays open and nothing is
                // committed yet.
                connection.CommitTransaction();
                Assert.True(connection.Connected);
                Assert.Equal(0, Db.Count("ledger"));
                // The outermost commit both commits and disconnects.
                connection.CommitTransaction();
                Assert.False(connection.Connected);
                Assert.Equal(1, Db.Count("ledger"));

                connection.BeginTransaction();
                Insert(connection, 2);
                connection.RollbackTransaction();
                Assert.Equal(1, Db.Count("ledger"));

                connection.BeginTransaction();
                // Disposing with this transaction still open leaves row 3 uncommitted, so the
                // count stays at 1.
                Insert(connection, 3);
            }
            Assert.Equal(1, Db.Count("ledger"));
        }

        [Fact]
        public void ManagedSqlTransactionRunsOnItsConnection()
        {
            var connection = new SqlDbConnection();
            // The manager runs the transaction on the connection it was given, while inserts still
            // go straight through that connection.
            using (var transaction = new ManagedSqlTransaction(connection))
            {
                transaction.BeginTransaction();
                Insert(connection, 1);
                transaction.CommitTransaction();
                transaction.BeginTransaction();
                Insert(connection, 2);
                transaction.RollbackTransaction();
            }
            Assert.Equal(1, Db.Count("ledger"));
        }

        [Fact]
        public void ScopedSqlTransactionEnlistsConnectionsOpenedInsideIt()
        {
            using (var connection = new SqlDbConnection())
            using (var transaction = new ScopedSqlTransaction(connection))
            {
                transaction.BeginTransaction();
                Insert(connection, 1);
                Insert(connection, 2);
                // Inside the ambient transaction neither row is visible yet to Db.Count.
                Assert.Equal(0, Db.Count("ledger"));
                transaction.CommitTransaction();
                Assert.Equal(2, Db.Count("ledger"));
                transaction.BeginTransaction();
                Insert(connection, 3);
                transaction.RollbackTransaction();
            }
            Assert.Equal(2, Db.Count("ledger"));
        }

        [Theory]
        [InlineData(ConnectionType.DynamicPricingDB, "ledger", "")]
        [InlineData(ConnectionType.WarehouseDB, "encore_warehouse.ledger", "")]
        [InlineData(ConnectionType.DynamicPricingDB, "ledger", "Encore.SqlServer.ScopedSqlTransaction")]
        public void DALTransactionRunsCommandsAndTransactionsOnOneConnection(ConnectionType connectionType, string table, string transactionManager)
        {
            // An empty value leaves the default manager in place; the third case names the scoped
            // one.
            ConfigurationManager.AppSettings.Set("ISqlTransaction", transactionManager);
            Db.Run("DROP TABLE IF EXISTS " + table + "; CREATE TABLE " + table + " (id INT)");
            try
            {
                // The DynamicPricingDB cases use the parameterless constructor and expect the
                // unqualified ledger table, so that constructor must reach the same database.
                using (var dal = connectionType == ConnectionType.DynamicPricingDB ? new DALTransaction() : new DALTransaction(connectionType))
                {
                    dal.BeginTransaction();
                    // The insert names an unqualified ledger. For WarehouseDB the count reads
                    // encore_warehouse.ledger, which shows that the DAL runs on that type's
                    // database.
                    dal.ExecuteNonQuery(dal.CreateCommand(CommandType.Text, "INSERT INTO ledger VALUES (1), (2)"));
                    Assert.Equal(0, Db.Count(table));
                    dal.CommitTransaction();
                    Assert.Equal(2, Db.Count(table));

                    dal.BeginTransaction();
                    dal.ExecuteNonQuery(dal.CreateCommand(CommandType.Text, "DELETE FROM ledger"));
                    // Inside its transaction the DAL sees its own delete.
                    Assert.Empty(dal.GetDataTable(dal.CreateCommand(CommandType.Text, "SELECT * FROM ledger")).Rows);
                    dal.RollbackTransaction();
                    // After the rollback both rows are back.
                    Assert.Equal(2, dal.GetDataTable(dal.CreateCommand(CommandType.Text, "SELECT * FROM ledger")).Rows.Count);
                    dal.Disconnect();
                }
            }
            finally
            {
                ConfigurationManager.AppSettings.Set("ISqlTransaction", "");
            }
        }

        [Fact]
        public void CommitWithNoTransactionThrowsDataAccessException()
        {
            using (var connection = new SqlDbConnection())
            {
                // Committing with no transaction begun throws rather than doing nothing.
                Assert.Throws<DataAccessException>(() => connection.CommitTransaction());
            }
        }

        [Fact]
        public void ManagedSqlTransactionThrowsAfterDispose()
        {
            var transaction = new ManagedSqlTransaction(new SqlDbConnection());
            transaction.Dispose();
            // Every operation after Dispose throws DataAccessException.
            Assert.Throws<DataAccessException>(() => transaction.BeginTransaction());
            Assert.Throws<DataAccessException>(() => transaction.CommitTransaction());
            Assert.Throws<DataAccessException>(() => transaction.RollbackTransaction());
            Assert.Throws<DataAccessException>(() => transaction.Disconnect());
        }

        [Fact]
        public void ScopedSqlTransactionOpensAReadCommittedAmbientTransaction()
        {
            using (var transaction = new ScopedSqlTransaction())
            {
                transaction.BeginTransaction();
                Assert.Equal(System.Transactions.IsolationLevel.ReadCommitted, Transaction.Current.IsolationLevel);
                transaction.RollbackTransaction();
                // Rollback ends the ambient transaction, leaving Transaction.Current null.
                Assert.Null(Transaction.Current);
            }
        }

        [Fact]
        public void SqlFactoryMakesTheTransactionManagerThatTheSettingNames()
        {
            using (ISqlTransaction managed = SqlFactory.GetObject<ISqlTransaction>(new SqlDbConnection()))
            {
                // With ISqlTransaction empty the factory makes a ManagedSqlTransaction.
                Assert.IsType<ManagedSqlTransaction>(managed);
            }
            // The setting holds a full type name, and the factory makes that class.
            ConfigurationManager.AppSettings.Set("ISqlTransaction", "Encore.SqlServer.ScopedSqlTransaction");
            try
            {
                using (ISqlTransaction scoped = SqlFactory.GetObject<ISqlTransaction>(new SqlDbConnection()))
                {
                    Assert.IsType<ScopedSqlTransaction>(scoped);
                }
            }
            finally
            {
                ConfigurationManager.AppSettings.Set("ISqlTransaction", "");
            }
        }
    }
}
