using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using Encore.SqlServer;
using Encore.SqlServer.Contract;
using Xunit;

namespace Encore.SqlServer.Tests
{
    // Against the SQL Server stand-in (stubs/start-sqlserver.sh).
    public class ConnectionTests
    {
        [Theory]
        [InlineData(ConnectionType.WarehouseDB, "encore_warehouse")]
        [InlineData(ConnectionType.DynamicPricingDB, "encore_dp")]
        [InlineData(ConnectionType.ModemManagementDB, "encore_modem")]
        [InlineData(ConnectionType.EWSDB, "encore_ews")]
        [InlineData(ConnectionType.CacheDynamicPricingDB, "encore_cache")]
        public void ConnectsByConnectionType(ConnectionType connectionType, string database)
        {
            using (var connection = new SqlDbConnection(connectionType))
            {
                connection.Connect();
                Assert.True(connection.Connected);
                Assert.Equal(ConnectionState.Open, connection.State);
                // DATABASE() proves that each connection type lands in its own database, not
                // merely that a connection opened.
                Assert.Equal(database, connection.ExecuteScalar(connection.CreateCommand(CommandType.Text, "SELECT DATABASE()")));
                // Open on a connection that is already open is expected not to throw.
                connection.Open();
                connection.Disconnect();
                Assert.False(connection.Connected);
                Assert.Equal(ConnectionState.Closed, connection.State);
            }
        }

        [Fact]
        public void AWrongPasswordFailsTheLogin()
        {
            using (var connection = new SqlDbConnection())
            {
                // Only the password is changed from the defaults, so the login fails. 18456 is SQL
                // Server's login-failed error number.
                connection.DBPassword = ConfigurationManager.AppSettings["pwdEWS"];
                Assert.Equal(18456, Assert.Throws<SqlException>(() => connection.Connect()).Number);
            }
        }

        [Fact]
        public void ChangedSettingsTakeEffect()
        {
            // The table exists only in encore_warehouse. The unqualified COUNT below works only if
            // the DBName change reaches the connection that is already open.
            Db.Run("DROP TABLE IF EXISTS encore_warehouse.only_here; CREATE TABLE encore_warehouse.only_here (id INT)");
            using (var connection = new SqlDbConnection())
            {
                connection.DBServer = "local";
                connection.Connect();
                connection.DBName = "encore_warehouse";
                Assert.True(connection.Connected);
                // COUNT(*) comes back as a long, hence 0L.
                Assert.Equal(0L, connection.ExecuteScalar(connection.CreateCommand(CommandType.Text, "SELECT COUNT(*) FROM only_here")));
                Assert.Equal("encore_warehouse", connection.ExecuteScalar(connection.CreateCommand(CommandType.Text, "SELECT DATABASE()")));

                connection.DBName = "encore_modem";
                connection.DBUsername = ConfigurationManager.AppSettings["uidEWS"];
                connection.DBPassword = ConfigurationManager.AppSettings["pwdEWS"];
                // Assigning the user name and password rebuilds the connection string at once.
                Assert.Contains("User ID=encore_ews", connection.ConnectionString);
                connection.CommandTimeout = 7;
                ISqlCommandWrapper whoAndWhere = connection.CreateCommand(CommandType.Text, "SELECT CONCAT(CURRENT_USER(), ' ', DATABASE())");
                // A command created after CommandTimeout is set takes the connection's timeout.
                Assert.Equal(7, whoAndWhere.CommandTimeout);
                // CURRENT_USER() gives user@host, so this shows that the new user and the new
                // database are both in use.
                Assert.Equal("encore_ews@% encore_modem", connection.ExecuteScalar(whoAndWhere));

                connection.DBAuthenticationMode = SQLAuthenticationMode.CurrentUser;
                // Switching to CurrentUser replaces the SQL credentials with integrated security
                // in the string.
                Assert.Contains("Integrated Security=True", connection.ConnectionString);
            }
        }

        [Fact]
        public void RunsSqlTextAndReadsTheResults()
        {
            Db.Run("DROP TABLE IF EXISTS price; CREATE TABLE price (id INT PRIMARY KEY, name VARCHAR(20), amount DECIMAL(9,2));" +
                   "INSERT INTO price VALUES (1, 'one', 1.50), (2, 'two', 2.25), (3, 'three', 3.00)");
            using (var connection = new SqlDbConnection())
            {
                ISqlCommandWrapper scalar = connection.CreateCommand(CommandType.Text, "SELECT name FROM price WHERE id = @id");
                scalar.AddInParameter("id", SqlDbType.Int, 2);
                // ExecuteScalar is called with no Connect before it, so it opens the connection on
                // its own.
                Assert.Equal("two", connection.ExecuteScalar(scalar));

                ISqlCommandWrapper query = connection.CreateCommand(CommandType.Text, "SELECT id, amount FROM price WHERE id >= @from ORDER BY id");
                query.AddInParameter("from", SqlDbType.Int, 2);
                using (IDataReader reader = connection.GetDataReader(query))
                {
                    Assert.True(reader.Read());
                    Assert.Equal(2, reader.GetInt32(0));
                    // With @from = 2 the rows are ids 2 and 3, so a second Read succeeds and a
                    // third fails.
                    Assert.Equal(2.25m, reader.GetDecimal(1));
                    Assert.True(reader.Read());
                    Assert.False(reader.Read());
                }
                // Disconnecting here lets the final assertion check that GetDataSet and
                // GetDataTable, starting from a closed connection, leave it closed.
                connection.Disconnect();

                ISqlCommandWrapper twoSets = connection.CreateCommand(CommandType.Text,
                    "SELECT name FROM price WHERE amount < @limit ORDER BY id; SELECT SUM(amount) FROM price");
                twoSets.AddInParameter("limit", SqlDbType.Decimal, 3m);
                DataSet dataSet = connection.GetDataSet(twoSets);
                // The two statements give two tables. amount < 3 matches ids 1 and 2, and the sum
                // is 1.50 + 2.25 + 3.00 = 6.75.
                Assert.Equal(2, dataSet.Tables.Count);
                Assert.Equal("one", dataSet.Tables[0].Rows[0][0]);
                Assert.Equal(2, dataSet.Tables[0].Rows.Count);
                Assert.Equal(6.75m, dataSet.Tables[1].Rows[0][0]);

                ISqlCommandWrapper table = connection.CreateCommand(CommandType.Text, "SELECT * FROM price WHERE name LIKE @pattern");
                table.AddInParameter("pattern", SqlDbType.NVarChar, "t%");
                DataTable rows = connection.GetDataTable(table);
                // The pattern t% matches two and three.
                Assert.Equal(2, rows.Rows.Count);
                Assert.Equal("three", rows.Select("id = 3")[0]["name"]);
                Assert.False(connection.Connected);
            }
        }
    }
}
