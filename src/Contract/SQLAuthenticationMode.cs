namespace Encore.SqlServer.Contract
{
    /// <summary>
    /// SQLUser logs in with a user name and password; the other two use integrated security.
    /// </summary>
    public enum SQLAuthenticationMode
    {
        SQLUser,
        CurrentUser,
        Impersonation
    }
}
