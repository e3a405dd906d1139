using System;

namespace Encore.SqlServer.Contract
{
    public interface ISqlTransaction : IDisposable
    {
        void BeginTransaction();
        void CommitTransaction();
        void RollbackTransaction();
        void Disconnect();
    }
}
