/*
 * Checks that SqlDbConnection reruns a command after a timeout or a deadlock and stops after
 * RetryAttempts retries. It also checks that the command is not rerun inside a transaction. The
 * deadlock_victim procedure inserts a row into tries, then signals deadlock error 1213 while the
 * row count is at most p_times. The row count therefore tells how many times the command ran.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using Encore.SqlServer;
using Encore.SqlServer.Contract;
using Xunit;

namespace Encore.SqlServer.Tests
{
    // RetryAttempts is 2 in the test settings: at most three tries.
    public class RetryTests
    {
        public RetryTests()
        {
            Db.Run("DROP TABLE IF EXISTS tries; CREATE TABLE tries (n INT)");
            Db.Run("DROP PROCEDURE IF EXISTS deadlock_victim");
            Db.Run("CREATE PROCEDURE deadlock_victim(IN p_times INT) BEGIN INSERT INTO tries VALUES (1); " +
                   "IF (SELECT COUNT(*) FROM tries) <= p_times THEN SIGNAL SQLSTATE '40001' SET MYSQL_ERRNO = 1213, MESSAGE_TEXT = 'Deadlock found'; END IF; END");
        }

        private static ISqlCommandWrapper Victim(SqlDbConnection connection, int times)
        {
            ISqlCommandWrapper command = connection.CreateCommand("deadlock_victim");
            command.AddInParameter("p_times", SqlDbType.Int, times);
            return command;
        }

        [Fact]
        public void ACommandThatTimesOutIsRunAgain()
        {
            using (var connection = new SqlDbConnection())
            {
                connection.CommandTimeout = 1;
                ISqlCommandWrapper command = connection.CreateCommand(CommandType.Text,
                    "INSERT INTO tries VALUES (1); SELECT IF((SELECT COUNT(*) FROM tries) = 1, SLEEP(3), 'done')");
                Assert.Equal("done", connection.ExecuteScalar(command));
                Assert.Equal(0, connection.SqlErrorCode);
            }
            Assert.Equal(2, Db.Count("tries"));
        }

        [Fact]
        public void ADeadlockVictimIsRunAgainUpToRetryAttemptsTimes()
        {
            TextWriter standardError = Console.Error;
            var log = new StringWriter();
            Console.SetError(log);
            try
            {
                using (var connection = new SqlDbConnection())
                {
                    // With p_times = 1, the first try fails at 1 row and the second passes at 2
                    // rows.
                    connection.ExecuteNonQuery(Victim(connection, 1));
                    Assert.Equal(0, connection.SqlErrorCode);
                    Assert.Equal(2, Db.Count("tries"));
                    Assert.Contains("WARN SqlDbConnection: Query Deadlock", log.ToString());

                    // With p_times = 100, all three tries fail and add 3 rows, for 5 in all. The
                    // error surfaces as SQL Server's deadlock number 1205.
                    Assert.Equal(1205, Assert.Throws<SqlException>(() => connection.ExecuteNonQuery(Victim(connection, 100))).Number);
                    Assert.Equal(1205, connection.SqlErrorCode);
                    Assert.Equal(5, Db.Count("tries"));
                    Assert.Contains("ERROR SqlDbConnection: Query Deadlock", log.ToString());
                }
            }
            finally
            {
                // Console.Error is restored even when an assertion fails, because it is
                // process-wide.
                Console.SetError(standardError);
            }
        }

        [Fact]
        public void ADeadlockInsideATransactionIsNotRetried()
        {
            using (var connection = new SqlDbConnection())
            {
                connection.BeginTransaction();
                Assert.Throws<SqlException>(() => connection.ExecuteNonQuery(Victim(connection, 100)));
                // The count runs inside the same transaction and finds one row, so the procedure
                // ran only once.
                Assert.Equal(1L, connection.ExecuteScalar(connection.CreateCommand(CommandType.Text, "SELECT COUNT(*) FROM tries")));
                connection.RollbackTransaction();
            }
        }
    }
}
