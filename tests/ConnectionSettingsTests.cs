/*
 * Checks the connection strings SqlDbConnection builds from a connection type or from explicit
 * settings. Each string is parsed back with SqlConnectionStringBuilder so that keywords such as
 * Integrated Security, Data Source and User ID can be asserted one by one. One test changes the
 * AuthMode setting and restores it, which depends on tests not running in parallel.
 */
using System;
using System.Configuration;
using System.Data.SqlClient;
using Encore.CoreExceptions;
using Encore.SqlServer;
using Encore.SqlServer.Contract;
using Xunit;

namespace Encore.SqlServer.Tests
{
    public class ConnectionSettingsTests
    {
        private static SqlConnectionStringBuilder Parse(SqlDbConnection connection)
        {
            return new SqlConnectionStringBuilder(connection.ConnectionString);
        }

        [Fact]
        public void SqlUserDecryptsTheCredentialsOfItsConnectionType()
        {
            var dynamicPricing = Parse(new SqlDbConnection(ConnectionType.DynamicPricingDB));
            Assert.False(dynamicPricing.IntegratedSecurity);
            Assert.Equal("127.0.0.1", dynamicPricing.DataSource);
            Assert.Equal("encore_dp", dynamicPricing.InitialCatalog);
            Assert.Equal("encore", dynamicPricing.UserID);
            Assert.Equal("EncoreTest1", dynamicPricing.Password);
            // The expected 5 differs from SqlClient's default of 15, so the timeout has to come
            // from the connection's own settings.
            Assert.Equal(5, dynamicPricing.ConnectTimeout);

            var ews = Parse(new SqlDbConnection(ConnectionType.EWSDB));
            Assert.Equal("encore_ews", ews.UserID);
            Assert.Equal("EwsTest1", ews.Password);
        }

        [Fact]
        public void CurrentUserAndImpersonationUseIntegratedSecurity()
        {
            var internalDb = Parse(new SqlDbConnection(ConnectionType.InternalDynamicPricingDB));
            Assert.True(internalDb.IntegratedSecurity);
            Assert.Equal("localhost", internalDb.DataSource);
            // Under integrated security the builder reports an empty User ID rather than null.
            Assert.Equal("", internalDb.UserID);

            // Null user name and password are accepted with impersonation, unlike SQLUser, which
            // rejects an empty user name further down.
            var impersonation = Parse(new SqlDbConnection("server", "db", null, null, SQLAuthenticationMode.Impersonation));
            Assert.True(impersonation.IntegratedSecurity);
            Assert.Equal("", impersonation.Password);
        }

        [Fact]
        public void AnUnknownAuthModeFallsToSqlAuthentication()
        {
            ConfigurationManager.AppSettings.Set("AuthMode", "Kerberos");
            try
            {
                var connection = new SqlDbConnection(ConnectionType.WarehouseDB);
                // An AuthMode that is not a mode name is kept as -1, yet the string still uses SQL
                // authentication.
                Assert.Equal((SQLAuthenticationMode)(-1), connection.DBAuthenticationMode);
                Assert.False(Parse(connection).IntegratedSecurity);
            }
            finally
            {
                // SQLUser is put back in finally so that later tests see it even if an assertion
                // fails.
                ConfigurationManager.AppSettings.Set("AuthMode", "SQLUser");
            }
        }

        [Fact]
        public void AnInvalidConnectionTypeThrowsEncoreException()
        {
            Assert.Throws<EncoreException>(() => new SqlDbConnection((ConnectionType)99));
        }

        [Fact]
        public void SqlUserNeedsAUserNameAndPassword()
        {
            var e = Assert.Throws<ArgumentException>(() => new SqlDbConnection("server", "db", "", "pwd", SQLAuthenticationMode.SQLUser));
            Assert.Equal("dbUsername", e.ParamName);
        }

        [Fact]
        public void DBServerLocalBecomesTheLocalDefaultInstance()
        {
            var connection = new SqlDbConnection();
            connection.DBServer = "local";
            // The bare word local is rewritten to (local), SqlClient's name for the default
            // instance on this machine.
            Assert.Equal("(local)", connection.DBServer);
            Assert.Equal("(local)", Parse(connection).DataSource);
        }
    }
}
