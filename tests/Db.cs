using System.Data;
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

        public static long Count(string table)
        {
            using (var connection = new SqlDbConnection())
            {
                return System.Convert.ToInt64(connection.ExecuteScalar(connection.CreateCommand(CommandType.Text, "SELECT COUNT(*) FROM " + table)));
            }
        }
    }
}
