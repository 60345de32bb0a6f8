namespace Lanrora.Model
{
    /// <summary>
    /// The caller's view of every store's resources.
    /// </summary>
    public interface IGlobalState
    {
        IResource GetResourceByPublisherResourceId(string resourceId);
    }
}
