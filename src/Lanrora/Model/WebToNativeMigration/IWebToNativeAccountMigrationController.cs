namespace Lanrora.Model.WebToNativeMigration
{
    /// <summary>
    /// Finds the native store account for a web-launched session, or moves the web account over.
    /// </summary>
    public interface IWebToNativeAccountMigrationController
    {
        IProvider GetProvider(IGlobalState globalState, string storeUrl, string gatewayUrl);
        bool MigrateAccountFromWebToNative(IGlobalState globalState, string storeUrl, string gatewayUrl);
    }
}
