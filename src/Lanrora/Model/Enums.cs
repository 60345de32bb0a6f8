namespace Lanrora.Model
{
    public enum RefreshMode
    {
    }

    public enum UserIntent
    {
    }

    /// <summary>
    /// Launch progress steps shown while a store prepares the resource.
    /// </summary>
    public enum Progress
    {
        AwaitingRegistration,
        PoweredOnDesktop
    }
}
