using System.Configuration;
using System.Transactions;
using Encore.Exception;
using Encore.SqlServer;
using Encore.SqlServer.Contract;
using Xunit;

namespace Encore.SqlServer.Tests
{
    public class TransactionManagerTests
    {
        [Fact]
        public void CommitWithNoTransactionThrowsDataAccessException()
        {
            using (var connection = new SqlDbConnection())
            {
                Assert.Throws<DataAccessException>(() => connection.CommitTransaction());
            }
        }

        [Fact]
        public void ManagedSqlTransactionThrowsAfterDispose()
        {
            var transaction = new ManagedSqlTransaction(new SqlDbConnection());
            transaction.Dispose();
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
                Assert.Equal(IsolationLevel.ReadCommitted, Transaction.Current.IsolationLevel);
                transaction.RollbackTransaction();
                Assert.Null(Transaction.Current);
            }
        }

        [Fact]
        public void SqlFactoryMakesTheTransactionManagerThatTheSettingNames()
        {
            using (ISqlTransaction managed = SqlFactory.GetObject<ISqlTransaction>(new SqlDbConnection()))
            {
                Assert.IsType<ManagedSqlTransaction>(managed);
            }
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
