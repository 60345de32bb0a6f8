using Lanrora.Logger;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Lanrora.Model.WebToNativeMigration;
using Lanrora.Model;

namespace LaunchUtils.Reconnection
{
    /// <summary>
    /// Helper class for hybrid app reconnection functionality.
    /// This class provides utilities for managing resource resolution and communication
    /// between web and native components during reconnection scenarios.
    /// </summary>
    public static class HybridLaunchReconnectionHelper
    {
        /// <summary>
        /// Gets a resource by its publisher resource ID, ensuring the provider is available.
        /// This method handles provider migration from web to native and triggers store refresh if needed.
        /// </summary>
        /// <param name="globalState">The global state instance</param>
        /// <param name="webToNativeAccountMigrationController">Controller for web to native account migration</param>
        /// <param name="resourceId">The publisher resource ID to find</param>
        /// <param name="storeUrl">The store URL for the provider</param>
        /// <param name="gatewayUrl">The gateway URL (optional)</param>
        /// <param name="refreshProvider">Action to refresh the provider</param>
        /// <param name="subscribeToRefresh">Action to subscribe to refresh completion</param>
        /// <param name="unsubscribeFromRefresh">Action to unsubscribe from refresh completion</param>
        /// <returns>The found resource or null if not found</returns>
        public static async Task<IResource> GetResourceAsync(
            IGlobalState globalState,
            IWebToNativeAccountMigrationController webToNativeAccountMigrationController,
            string resourceId,
            string storeUrl,
            string gatewayUrl,
            Action<IProvider> refreshProvider,
            Action<ResourceRefreshCompletionHandler> subscribeToRefresh,
            Action<ResourceRefreshCompletionHandler> unsubscribeFromRefresh)
        {
            // Stays null on every failure path, so callers get null rather than an exception.
            IResource resource = null;
            
            try
            {
                // Step 1: Check if provider exists for store URL
                IProvider provider = webToNativeAccountMigrationController.GetProvider(globalState, storeUrl, gatewayUrl);
                
                // A missing provider is migrated from the web account first, and the migrated
                // provider is the one the refresh below works on.
                if (provider == null)
                {
                    // Try to add provider if it doesn't exist
                    if (!await AddOrRefreshProviderAsync(storeUrl, 
                        () => webToNativeAccountMigrationController.MigrateAccountFromWebToNative(globalState, storeUrl, gatewayUrl),
                        subscribeToRefresh, unsubscribeFromRefresh, "AddProvider"))
                    {
                        Tracer.Launch.Error($"Failed to add provider for storeUrl '{storeUrl}' during GetResourceAsync.");
                        return null;
                    }
                    provider = webToNativeAccountMigrationController.GetProvider(globalState, storeUrl, gatewayUrl);
                }

                // Step 2: Refresh provider if not already refreshed
                resource = globalState.GetResourceByPublisherResourceId(resourceId);
                // Only a resource miss triggers a refresh, so a resource already known costs no
                // round trip.
                if (resource == null)
                {
                    Tracer.Launch.Trace($"Resource with ID {resourceId} not found, attempting to refresh provider.");
                    // The refresh action cannot report a start failure, so this path only fails on
                    // timeout.
                    if (!await AddOrRefreshProviderAsync(storeUrl, 
                        () => { refreshProvider(provider); return true; },
                        subscribeToRefresh, unsubscribeFromRefresh, "RefreshProvider"))
                    {
                        Tracer.Launch.Error($"Failed to refresh provider for storeUrl '{storeUrl}' during GetResourceAsync.");
                        return null;
                    }
                }

                // Step 3: Final resource fetch attempt
                resource = globalState.GetResourceByPublisherResourceId(resourceId);
                if (resource == null)
                {
                    Tracer.Launch.Error($"Resource with ID {resourceId} not found.");
                }
            }
            catch (Exception ex)
            {
                // Swallowed so the reconnect flow continues with a null resource and reports the
                // failure itself.
                Tracer.Launch.Error($"Error in GetResourceAsync for resourceId '{resourceId}', storeUrl '{storeUrl}': {ex.Message}", ex);
            }

            return resource;
        }

        /// <summary>
        /// Adds or refreshes a provider and waits for completion with timeout handling
        /// </summary>
        private static async Task<bool> AddOrRefreshProviderAsync(
            string storeUrl,
            Func<bool> operation,
            Action<ResourceRefreshCompletionHandler> subscribeToRefresh,
            Action<ResourceRefreshCompletionHandler> unsubscribeFromRefresh,
            string operationName)
        {
            bool resourcesFetched = false;
            // Completed by whichever comes first: a matching refresh callback or the five-minute
            // timeout.
            TaskCompletionSource<bool> completionSource = new TaskCompletionSource<bool>();
            
            // Establish completion handler
            void RefreshProviderCompletionHandler(IList<IProvider> providersRefreshed, RefreshMode mode, UserIntent intent)
            {
                // Matches by prefix, case-insensitive, so a provider whose ConfigURL extends
                // storeUrl counts; an empty storeUrl never matches and always ends in timeout.
                if (providersRefreshed.FirstOrDefault(p => !string.IsNullOrEmpty(storeUrl) && 
                    p.ConfigURL.StartsWith(storeUrl, StringComparison.OrdinalIgnoreCase)) != null)
                {
                    resourcesFetched = true;
                    Tracer.Launch.Trace($"{operationName}: Resources fetched successfully");
                    // Unsubscribes from inside the callback so later refreshes of other stores are
                    // not seen.
                    unsubscribeFromRefresh(RefreshProviderCompletionHandler);
                    completionSource.TrySetResult(true);
                }
            }

            // Subscribed before the operation starts so a refresh finishing synchronously is not
            // missed.
            subscribeToRefresh(RefreshProviderCompletionHandler);

            // Start the operation
            if (!operation())
            {
                Tracer.Launch.Error($"{operationName}: Operation failed to start");
                unsubscribeFromRefresh(RefreshProviderCompletionHandler);
                return false;
            }

            // Wait for completion with timeout
            using var cancellationTokenSource = new CancellationTokenSource(TimeSpan.FromMinutes(5));
            try
            {
                await completionSource.Task.WaitAsync(cancellationTokenSource.Token);
            }
            catch (OperationCanceledException)
            {
                Tracer.Launch.Error($"{operationName}: Failed to fetch resources - timeout");
                unsubscribeFromRefresh(RefreshProviderCompletionHandler);
                // TrySetResult because the handler may have completed the task between the timeout
                // and this line.
                completionSource.TrySetResult(false);
            }

            // Read from the flag, not the task, so a timeout returns false even if the task was
            // set.
            return resourcesFetched;
        }
    }
}
