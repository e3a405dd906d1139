namespace Encore.SqlServer.Contract
{
    /// <summary>
    /// The databases that SqlDbConnection can build a connection for from the settings.
    /// </summary>
    public enum ConnectionType
    {
        WarehouseDB,
        DynamicPricingDB,
        ModemManagementDB,
        EWSDB,
        InternalDynamicPricingDB,
        CacheDynamicPricingDB
    }
}
