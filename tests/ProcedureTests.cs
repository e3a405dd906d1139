/*
 * Runs MariaDB stored procedures through CreateCommand(name). The cases cover input and output
 * parameters, a NULL input, a result set returned alongside output values, and a DataTable passed
 * as a table-valued parameter. The constructor drops and recreates the tables and procedures.
 * xUnit builds a new instance per test, so each test starts with empty tables and auto-increment
 * ids from 1.
 */
using System.Data;
using System.Data.SqlClient;
using Encore.SqlServer;
using Encore.SqlServer.Contract;
using Xunit;

namespace Encore.SqlServer.Tests
{
    // Stored procedures through CreateCommand(name), against the SQL Server stand-in.
    public class ProcedureTests
    {
        public ProcedureTests()
        {
            Db.Run("DROP TABLE IF EXISTS item; CREATE TABLE item (id INT AUTO_INCREMENT PRIMARY KEY, name VARCHAR(20), amount DECIMAL(9,2))");
            Db.Run("DROP TABLE IF EXISTS amount_row; CREATE TABLE amount_row (amount DECIMAL(9,2))");
            Db.Run("DROP PROCEDURE IF EXISTS add_item");
            Db.Run("CREATE PROCEDURE add_item(IN p_name VARCHAR(20), IN p_amount DECIMAL(9,2), OUT p_id INT, OUT p_label VARCHAR(40)) BEGIN " +
                   "SELECT COUNT(*) AS before_count FROM item; INSERT INTO item (name, amount) VALUES (p_name, p_amount); " +
                   "SET p_id = LAST_INSERT_ID(); SET p_label = CONCAT(p_name, ':', COALESCE(p_amount, 'none')); END");
            Db.Run("DROP PROCEDURE IF EXISTS sum_amounts");
            // The procedure reads FROM amounts, which is the name of the table-valued parameter,
            // not a real table.
            Db.Run("CREATE PROCEDURE sum_amounts(OUT p_total DECIMAL(9,2)) BEGIN SELECT SUM(amount) INTO p_total FROM amounts; END");
        }

        [Fact]
        public void RunsAProcedureWithInputAndOutputParameters()
        {
            using (var connection = new SqlDbConnection())
            {
                ISqlCommandWrapper command = connection.CreateCommand("add_item");
                command.AddInParameter("p_name", SqlDbType.NVarChar, "tea");
                // This test gives parameter names both with and without @, and both forms are
                // expected to work when adding and when reading values.
                command.AddInParameter("@p_amount", SqlDbType.Decimal, 2.5m);
                command.AddOutParameter("p_id", SqlDbType.Int);
                command.AddOutParameter("p_label", SqlDbType.NVarChar, 40);
                // 1 is the row count of the procedure's single INSERT.
                Assert.Equal(1, connection.ExecuteNonQuery(command));
                Assert.Equal(1, command.GetParameterValue("p_id"));
                Assert.Equal("tea:2.50", command.GetParameterValue("@p_label"));

                ISqlCommandWrapper withNull = connection.CreateCommand("add_item");
                withNull.AddInParameter("p_name", SqlDbType.NVarChar, "milk");
                // The parameter is added with 1m and then set to null, so NULL is sent; the
                // procedure's COALESCE turns it into none.
                withNull.AddParameter("p_amount", SqlDbType.Decimal, 0, ParameterDirection.Input, true, 9, 2, "", DataRowVersion.Default, 1m);
                withNull.SetParameterValue("p_amount", null);
                withNull.AddOutParameter("p_id", SqlDbType.Int);
                withNull.AddOutParameter("p_label", SqlDbType.NVarChar);
                // GetDataTable returns the procedure's first result set, the count taken before
                // this insert, and still fills the output parameters.
                DataTable before = connection.GetDataTable(withNull);
                Assert.Equal(1L, before.Rows[0]["before_count"]);
                Assert.Equal(2, withNull.GetParameterValue("p_id"));
                Assert.Equal("milk:none", withNull.GetParameterValue("p_label"));
            }
        }

        [Fact]
        public void PassesADataTableAsATableValuedParameter()
        {
            var amounts = new DataTable();
            amounts.Columns.Add("amount", typeof(decimal));
            amounts.Rows.Add(1.25m);
            amounts.Rows.Add(2.75m);
            using (var connection = new SqlDbConnection())
            {
                ISqlCommandWrapper command = connection.CreateCommand("sum_amounts");
                // amount_row, created as a table in the constructor, is the row type named here.
                command.AddInParameter("amounts", "dbo.amount_row", amounts);
                command.AddOutParameter("p_total", SqlDbType.Decimal, 9);
                connection.ExecuteNonQuery(command);
                // 1.25 + 2.75 = 4.00.
                Assert.Equal(4.00m, command.GetParameterValue("p_total"));

                ISqlCommandWrapper unknownType = connection.CreateCommand("sum_amounts");
                unknownType.AddInParameter("amounts", "dbo.no_such_type", amounts);
                unknownType.AddOutParameter("p_total", SqlDbType.Decimal, 9);
                // 2715 is SQL Server's error for a data type it cannot find.
                Assert.Equal(2715, Assert.Throws<SqlException>(() => connection.ExecuteNonQuery(unknownType)).Number);
            }
        }
    }
}
