using System.Data;

namespace Encore.SqlServer.Contract
{
    public interface ISqlDbConnection : IDbConnection
    {
        void Connect();
        void Disconnect();
        void CommitTransaction();
        void RollbackTransaction();
        ISqlCommandWrapper CreateCommand(string storedProcedureName);
        ISqlCommandWrapper CreateCommand(CommandType commandType, string sqlCommand);
        int ExecuteNonQuery(ISqlCommandWrapper cmd);
        object ExecuteScalar(ISqlCommandWrapper cmd);
        IDataReader GetDataReader(ISqlCommandWrapper cmd);
        DataSet GetDataSet(ISqlCommandWrapper cmd);
        DataTable GetDataTable(ISqlCommandWrapper cmd);
        bool Connected { get; }
        string DBServer { get; set; }
        int SqlErrorCode { get; }
    }
}
