using System;
using System.Collections.Generic;
using Encore.SqlServer.Contract;
using Encore.Utilities;

namespace Encore.SqlServer
{
    /// <summary>
    /// Makes the class that implements an interface. A setting named after the interface, such as
    /// ISqlTransaction, may name another class (for example Encore.SqlServer.ScopedSqlTransaction).
    /// </summary>
    public static class SqlFactory
    {
        private static readonly Dictionary<Type, Type> _defaultTypes = new Dictionary<Type, Type>
        {
            { typeof(ISqlDbConnection), typeof(SqlDbConnection) },
            { typeof(ISqlTransaction), typeof(ManagedSqlTransaction) }
        };

        public static T GetObject<T>(params object[] args)
        {
            Type type = _defaultTypes[typeof(T)];
            string typeName = Config.GetString(typeof(T).Name);
            if (!String.IsNullOrEmpty(typeName))
            {
                type = Type.GetType(typeName, true);
            }
            return (T)Activator.CreateInstance(type, args);
        }
    }
}
