/*
 * Declares two reconnection methods and a handler taking the refreshed providers, refresh mode and
 * intent.
 */
using Lanrora.Model;
using System.Collections.Generic;


namespace LaunchUtils.Reconnection
{
    public enum ReconnectionMethod
    {
        ICA,
        ConnectionLease
    }

    public delegate void ResourceRefreshCompletionHandler(IList<IProvider> providersRefreshed, RefreshMode mode, UserIntent intent);
}
