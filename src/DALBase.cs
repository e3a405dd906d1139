using System;
using System.Collections.Generic;
using Encore.SqlServer.Contract;

namespace Encore.SqlServer
{
    /// <summary>
    /// Keeps one connection per connection type for the life of the object, so that a derived
    /// class's commands and its transaction manager share the same connection.
    /// </summary>
    public abstract class DALBase : IDisposable
    {
        private Dictionary<ConnectionType, ISqlDbConnection> _connections = new Dictionary<ConnectionType, ISqlDbConnection>();

        protected ISqlDbConnection GetDBConnection(ConnectionType connectionType)
        {
            ISqlDbConnection connection;
            if (!_connections.TryGetValue(connectionType, out connection))
            {
                connection = SqlFactory.GetObject<ISqlDbConnection>(connectionType);
                _connections.Add(connectionType, connection);
            }
            return connection;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                foreach (ISqlDbConnection connection in _connections.Values)
                {
                    connection.Dispose();
                }
                _connections.Clear();
            }
        }
    }
}
