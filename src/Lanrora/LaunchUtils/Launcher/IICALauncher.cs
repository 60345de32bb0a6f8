/*
 * Declares what a launcher offers. It prepares from a context and launches a URL under a
 * transaction id, optionally into an existing session id. It also reads values and Azure AD
 * details from the ICA content and fetches that content through a retrying loop that returns the
 * URL and original content.
 */
using Lanrora.Model;
using LaunchUtils;
using System;
using System.Collections.Generic;

namespace Lanrora.LaunchUtils.Launcher
{
    public interface IICALauncher
    {
        void PrepareICA(LauncherContext launcherContext);
        int Launch(string url, string transactionId, IResource optResource = null);
        int LaunchWithSessionId(string url, string transactionId, IResource optResource, int existingSessionId);

        bool IsAzureADLogonType();
        string GetAzureDeviceId();
        string GetValueFromICA(string param);

        void SetCLArgsForFallback(Dictionary<string, string> args);
        String GetICAFileRetryLoop(IICAProvider icastore, IcaFetchContext icaFetchContext, out string url, out string originalIcaContent);
    }
}
