using System.Data;
using System.Transactions;
using Encore.SqlServer;

namespace Encore.SqlServer.Tests
{
    // Setup and checks through the library itself, each on a connection of its own.
    internal static class Db
    {
        public static int Run(string sql)
        {
            using (var connection = new SqlDbConnection())
            {
                return connection.ExecuteNonQuery(connection.CreateCommand(CommandType.Text, sql));
            }
        }

        // Counts outside any ambient transaction, so it sees only what is committed.
        public static long Count(string table)
        {
            using (new TransactionScope(TransactionScopeOption.Suppress))
            using (var connection = new SqlDbConnection())
            {
                return System.Convert.ToInt64(connection.ExecuteScalar(connection.CreateCommand(CommandType.Text, "SELECT COUNT(*) FROM " + table)));
            }
        }
    }
}
