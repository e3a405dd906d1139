// The library's example: prices kept through DALTransaction, against the SQL Server stand-in
// (stubs/start-sqlserver.sh starts it). Two prices are added in a transaction that commits, a third
// in one that rolls back.
using System;
using System.Data;
using Encore.SqlServer;
using Encore.SqlServer.Contract;

namespace Encore.SqlServer.Example
{
    static class Program
    {
        static void Main()
        {
            using (IDALTransaction dal = new DALTransaction())
            {
                dal.ExecuteNonQuery(dal.CreateCommand(CommandType.Text,
                    "DROP TABLE IF EXISTS example_price; CREATE TABLE example_price (id INT AUTO_INCREMENT PRIMARY KEY, name VARCHAR(40), amount DECIMAL(9,2))"));
                dal.ExecuteNonQuery(dal.CreateCommand(CommandType.Text, "DROP PROCEDURE IF EXISTS add_example_price"));
                dal.ExecuteNonQuery(dal.CreateCommand(CommandType.Text,
                    "CREATE PROCEDURE add_example_price(IN p_name VARCHAR(40), IN p_amount DECIMAL(9,2), OUT p_id INT) " +
                    "BEGIN INSERT INTO example_price (name, amount) VALUES (p_name, p_amount); SET p_id = LAST_INSERT_ID(); END"));

                dal.BeginTransaction();
                AddPrice(dal, "coffee", 2.50m);
                AddPrice(dal, "tea", 1.75m);
                dal.CommitTransaction();

                dal.BeginTransaction();
                AddPrice(dal, "cake", 3.20m);
                dal.RollbackTransaction();

                Console.WriteLine("Prices:");
                DataTable prices = dal.GetDataTable(dal.CreateCommand(CommandType.Text, "SELECT id, name, amount FROM example_price ORDER BY id"));
                foreach (DataRow row in prices.Rows)
                {
                    Console.WriteLine("{0} {1} {2}", row["id"], row["name"], row["amount"]);
                }
            }
        }

        static void AddPrice(IDALTransaction dal, string name, decimal amount)
        {
            ISqlCommandWrapper command = dal.CreateCommand("add_example_price");
            command.AddInParameter("p_name", SqlDbType.NVarChar, name);
            command.AddInParameter("p_amount", SqlDbType.Decimal, amount);
            command.AddOutParameter("p_id", SqlDbType.Int);
            dal.ExecuteNonQuery(command);
            Console.WriteLine("added {0} as id {1}", name, command.GetParameterValue("p_id"));
        }
    }
}
