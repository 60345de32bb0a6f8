namespace Lanrora.Model
{
    /// <summary>
    /// A store account. The library's caller hands it in.
    /// </summary>
    public interface IProvider
    {
        string ConfigURL { get; }
        string ServiceRecordId { get; }
        string UserName { get; }
        bool IsCloudAccount();
    }
}
