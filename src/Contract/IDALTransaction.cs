using System;
using System.Data;

namespace Encore.SqlServer.Contract
{
    public interface IDALTransaction : IDisposable
    {
        void Connect();
        ISqlCommandWrapper CreateCommand(string storedProcedureName);
        ISqlCommandWrapper CreateCommand(CommandType type, string sqlCommand);
        int ExecuteNonQuery(ISqlCommandWrapper cmd);
        object ExecuteScalar(ISqlCommandWrapper cmd);
        IDataReader GetDataReader(ISqlCommandWrapper cmd);
        DataSet GetDataSet(ISqlCommandWrapper cmd);
        DataTable GetDataTable(ISqlCommandWrapper cmd);
        void BeginTransaction();
        void CommitTransaction();
        void RollbackTransaction();
        void Disconnect();
        bool Connected { get; }
        string DBServer { get; set; }
        int SqlErrorCode { get; }
    }
}
