using System.Data;

namespace Encore.SqlServer.Contract
{
    public interface ISqlCommandWrapper
    {
        int CommandTimeout { get; set; }

        void AddParameter(
            string name, SqlDbType sqlType, int size, ParameterDirection direction, bool nullable, byte precision, byte scale,
            string sourceColumn, DataRowVersion sourceVersion, object value);
        void AddOutParameter(string name, SqlDbType dbType, int size);
        void AddOutParameter(string name, SqlDbType dbType);
        void AddInParameter(string name, SqlDbType dbType, object value);
        void AddInParameter(string name, string typeName, object value);
        object GetParameterValue(string name);
        void SetParameterValue(string name, object value);
    }
}
