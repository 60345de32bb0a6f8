/*
 * Wraps a native session-management SDK behind a static facade, and every call that reaches the
 * SDK takes one shared lock, so this class never runs two SDK calls at once. Launch, LaunchEx and
 * LaunchViaCL first initialize the shared ccmsdk instance and stop unless that returns 65540. The
 * other calls either go through CCMViaAppReceiver with a DLL path, or go through ccmsdk and are
 * skipped when it has not been created yet. Most failures become return codes rather than
 * exceptions: 100 for launch and disconnect calls, 1 for attribute calls, 0 for the session count
 * and int.MaxValue for the ccmsdk-based calls.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace Lanrora.LaunchUtils.CCM {
using Lanrora.BaseClassLibrary.AADSSO;
using Lanrora.Logger;

public static class CCM
{
	/// <summary>
	/// Serializes every SDK call in this class, including the lazy creation of ccmsdk in
	/// InitalizeCCMSdk.
	/// </summary>
	private static readonly object lockObject = new object();
	/// <summary>
	/// Shared SDK instance, created on the first launch and reused afterwards; it stays null until
	/// then, which the null-conditional calls below rely on.
	/// </summary>
	public static CCMviaCCMSDK ccmsdk = null;

	/// <summary>
	/// Turns the dictionary into a compact array and reports its length through clParamCount. It
	/// returns null, leaving clParamCount untouched, when the input is null or empty or every entry
	/// is skipped.
	/// </summary>
	private static NameValuePair[] ParseCLArgs(Dictionary<string, string> clArgs, ref int clParamCount)
	{
		try
		{
			if (clArgs != null && clArgs.Count > 0)
			{
				NameValuePair[] pairs = new NameValuePair[clArgs.Count];
				int count = 0;
				foreach (KeyValuePair<string, string> arg in clArgs)
				{
					// Entries with a null key or value are logged and left out rather than failing
					// the whole conversion.
					if (arg.Key == null || arg.Value == null)
					{
						Tracer.Launch.Error("CCM Launch ClArgs: Skipping null parameter. Key=" + (arg.Key ?? "null") + ", Value=" + (arg.Value ?? "null"));
					}
					else
					{
						pairs[count].Name = arg.Key;
						pairs[count].Value = arg.Value;
						count++;
					}
				}

				if (count > 0)
				{
					// Example: 3 entries with one null value fill 2 slots, so the array is copied
					// down to length 2 and clParamCount becomes 2.
					if (count < clArgs.Count)
					{
						NameValuePair[] trimmed = new NameValuePair[count];
						Array.Copy(pairs, trimmed, count);
						pairs = trimmed;
					}
					clParamCount = count;
					return pairs;
				}
			}
		}
		catch (Exception ex)
		{
			Tracer.Launch.Error("CCM Launch ClArgs conversion error: " + ex.Message);
			// On any conversion error the launch goes ahead with no extra parameters.
			clParamCount = 0;
		}
		return null;
	}

	public static int Launch(string cmSdkDllPath, string icaFilePath, string cmdLine, string url, String icaContents, String transactionId, out int sessionId, Dictionary<string, string> clArgs = null)
	{
		int clParamCount = 0;
		// Parsing runs before the lock, so it does not hold up other SDK callers.
		NameValuePair[] clParams = ParseCLArgs(clArgs, ref clParamCount);
		lock (lockObject)
		{
			try
			{
				int initResult = InitalizeCCMSdk("Lanrora");
				// Only 65540 lets the launch continue; any other subscribe result is returned to
				// the caller as the launch result.
				if (initResult != 65540)
				{
					Tracer.Launch.Trace($"CCM initialize result = {initResult}");
					sessionId = -1;
					return initResult;
				}

				AssemblyName entryName = Assembly.GetEntryAssembly().GetName();
				string trustedLauncherName = entryName.Name + ":" + entryName.Version?.ToString();
				bool leaseFallback = false;
				if (Config.STALeaseFallbackEnabled)
				{
					Tracer.Launch.Trace("Launch() : Lease Fallback for ICA launch is enabled in case of STA failure");
					leaseFallback = true;
				}
				else
				{
					Tracer.Launch.Trace("Launch() : Lease Fallback for ICA launch is disabled in case of STA failure");
				}

				return CCMViaAppReceiver.CCMICALaunch(cmSdkDllPath, icaFilePath, cmdLine, url, trustedLauncherName, icaContents, transactionId, out sessionId, clParams, clParamCount, leaseFallback);
			}
			catch (Exception ex)
			{
				Tracer.Launch.Error(ex, "CCM Launch");
				sessionId = -1;
				return 100;
			}
		}
	}

	/// <summary>
	/// Finds the first ordinal match of "IsCloudStore=" and takes its value up to the next carriage
	/// return. Example: "IsCloudStore= TRUE\r\n" yields " TRUE", which trims to a case-insensitive
	/// match, so the result is true. A missing key gives false.
	/// </summary>
	public static bool IsCloudAccount(string icaContents)
	{
		string key = "IsCloudStore=";
		bool isCloud = false;
		int index = icaContents.IndexOf(key, StringComparison.Ordinal);
		if (index != -1)
		{
			string[] parts = icaContents.Substring(index + key.Length).Split('\r', StringSplitOptions.None);
			if (parts.Length != 0 && string.Compare(parts[0].ToLowerInvariant().Trim(), "true", StringComparison.OrdinalIgnoreCase) == 0)
			{
				isCloud = true;
			}
		}
		return isCloud;
	}

	public static long SetSessionAttribute(string ccmSdkDllPath, int sessionId, string deviceId, string transactionId, string accessToken, string aadNonce)
	{
		lock (lockObject)
		{
			try
			{
				return CCMViaAppReceiver.CCMSetSessionAttributes(ccmSdkDllPath, sessionId, deviceId, transactionId, accessToken, aadNonce);
			}
			catch (Exception ex)
			{
				Tracer.Launch.Error(ex, "CCM SetSessionAttributes");
				return 1L;
			}
		}
	}

	/// <summary>
	/// On an exception the out values are cleared to 0 and zero pointers, so callers never see them
	/// unassigned.
	/// </summary>
	public static long GetSessionAttribute(string cmSdkDllPath, int sessionId, out int pCount, out nint pNameAttributes, out nint pValueAttributes)
	{
		lock (lockObject)
		{
			try
			{
				return CCMViaAppReceiver.CCMGetSessionAttributes(cmSdkDllPath, sessionId, out pCount, out pNameAttributes, out pValueAttributes);
			}
			catch (Exception ex)
			{
				pCount = 0;
				pNameAttributes = IntPtr.Zero;
				pValueAttributes = IntPtr.Zero;
				Tracer.Launch.Error(ex, "CCM GetSessionAttributes");
				return 1L;
			}
		}
	}

	/// <summary>
	/// Same flow as Launch, but passes the processed and the original ICA contents together in one
	/// ICALaunchExParams struct and gets the session id back by ref.
	/// </summary>
	public static int LaunchEx(string cmSdkDllPath, string icaContents, string cmdLine, string url, string icaOriginalContents, string transactionId, out int sessionId, Dictionary<string, string> clArgs = null)
	{
		int clParamCount = 0;
		NameValuePair[] clParams = ParseCLArgs(clArgs, ref clParamCount);
		lock (lockObject)
		{
			try
			{
				int initResult = InitalizeCCMSdk("Lanrora");
				if (initResult != 65540)
				{
					Tracer.Launch.Trace($"CCM initialize result = {initResult}");
					sessionId = -1;
					return initResult;
				}

				AssemblyName entryName = Assembly.GetEntryAssembly().GetName();
				string trustedLauncherName = string.Concat(entryName.Name, ":", entryName.Version?.ToString());

				CCMViaAppReceiver.ICALaunchExParams launchParams = default(CCMViaAppReceiver.ICALaunchExParams);
				launchParams.ccmSDKDllPath = cmSdkDllPath;
				launchParams.cmdLine = cmdLine;
				launchParams.icaContents = icaContents;
				launchParams.icaOriginalContents = icaOriginalContents;
				launchParams.trustedLauncherName = trustedLauncherName;
				launchParams.url = url;
				launchParams.transactionId = transactionId;

				bool leaseFallback = false;
				if (Config.STALeaseFallbackEnabled)
				{
					Tracer.Launch.Trace("LaunchEx() : Lease Fallback for ICA launch is enabled in case of STA failure");
					leaseFallback = true;
				}
				else
				{
					Tracer.Launch.Trace("LaunchEx() : Lease Fallback for ICA launch is disabled in case of STA failure");
				}

				// Seeds the by-ref session id before the SDK call fills it in.
				sessionId = 0;
				return CCMViaAppReceiver.CCMICALaunchEx(ref launchParams, ref sessionId, clParams, clParamCount, leaseFallback);
			}
			catch (Exception ex)
			{
				Tracer.Launch.Error(ex, "CCM Launch");
				sessionId = -1;
				return 100;
			}
		}
	}

	public static ulong GetNumberOfActiveSessions(string cmSdkDllPath)
	{
		lock (lockObject)
		{
			try
			{
				ulong count = CCMViaAppReceiver.CCMGetNumberOfActiveSessions(cmSdkDllPath);
				Tracer.Launch.Trace("No active CCM sessions = {0}", count);
				// Counts above 20 are reported as 0: a reading of 25 returns 0, while 20 is
				// returned as is.
				if (count > 20ul)
				{
					count = 0ul;
				}
				return count;
			}
			catch (Exception ex)
			{
				Tracer.Launch.Error(ex, "CCM GetNumberOfActiveSessions");
				return 0ul;
			}
		}
	}

	public static int DisconnectAllSessions(string cmSdkDllPath)
	{
		lock (lockObject)
		{
			try
			{
				return CCMViaAppReceiver.CCMDisconnectAllSessions(cmSdkDllPath);
			}
			catch (Exception ex)
			{
				Tracer.Launch.Error(ex, "CCM DisconnectAllSessions");
				return 100;
			}
		}
	}

	public static int DisconnectUserSessions(string cmSdkDllPath, string username, string domain)
	{
		lock (lockObject)
		{
			try
			{
				return CCMViaAppReceiver.CCMDisconnectUserSessions(cmSdkDllPath, username, domain);
			}
			catch (Exception ex)
			{
				Tracer.Launch.Error(ex, "CCM DisconnectUserSessions");
				return 100;
			}
		}
	}

	public static int LogoffAllSessions(string cmSdkDllPath)
	{
		lock (lockObject)
		{
			try
			{
				return CCMViaAppReceiver.CCMLogoffAllSessions(cmSdkDllPath);
			}
			catch (Exception ex)
			{
				Tracer.Launch.Error(ex, "CCM LogoffAllSessions");
				return 100;
			}
		}
	}

	public static void Exit()
	{
		lock (lockObject)
		{
			try
			{
				CCMViaAppReceiver.CCMExit();
			}
			catch (Exception ex)
			{
				Tracer.Launch.Error(ex, "CCM Exit");
			}
		}
	}

	/// <summary>
	/// Unlike the other launch calls this has no catch, so exceptions from the SDK reach the
	/// caller; once initialization has succeeded, ccmsdk is known to be non-null.
	/// </summary>
	public static int LaunchViaCL(int numberofNameValuePair, NameValuePair[] nameValuePair, ref long sessionId)
	{
		lock (lockObject)
		{
			int initResult = InitalizeCCMSdk("Lanrora");
			if (initResult != 65540)
			{
				Tracer.Launch.Trace($"CCM initialize result = {initResult}");
				sessionId = -1L;
				return initResult;
			}
			return ccmsdk.CCMLaunchApplicationViaConnectionLease(numberofNameValuePair, nameValuePair, ref sessionId);
		}
	}

	/// <summary>
	/// Fills in a missing device id from Config and forwards the token data to SetSessionAttribute,
	/// which takes the lock itself.
	/// </summary>
	public static void HandleAADSSOnEvent(object sender, EventArgs e, String transactionId, string accessToken, string aadNonce)
	{
		AADSSOCCMEventArgs args = e as AADSSOCCMEventArgs;
		if (string.IsNullOrEmpty(args.deviceId))
		{
			args.deviceId = Config.deviceId;
		}
		Tracer.AADSSO.Trace($"TransactionID:{transactionId}. In HandleAADSSOnEvent. CCMSessionId={args.ccmSessionId}, DeviceId={args.deviceId}");
		long result = SetSessionAttribute(Config.ObrotroICAPath, args.ccmSessionId, args.deviceId, transactionId, accessToken, aadNonce);
		Tracer.AADSSO.Trace($"SetSessionAttribute() called. Result = {result}");
	}

	public static void TerminateCLLaunch(long sessionId)
	{
		lock (lockObject)
		{
			// Does nothing when no launch has created the SDK instance yet.
			ccmsdk?.CCMTerminateConnectionLeaseSession(sessionId);
		}
	}

	public static int EnumerateApplicationsList(out ulong numberOfApplications, out nint pICAApplications)
	{
		numberOfApplications = 0ul;
		pICAApplications = IntPtr.Zero;
		int? result = int.MaxValue;
		lock (lockObject)
		{
			// When ccmsdk is null the null-conditional yields null, which GetValueOrDefault maps
			// back to int.MaxValue; the out values then keep their 0 and zero-pointer defaults.
			result = ccmsdk?.CCMEnumerateApplications(out numberOfApplications, out pICAApplications);
		}
		return result.GetValueOrDefault(int.MaxValue);
	}

	public static int EnumerateSessionsList(out ulong numberOfSessions, out nint pICASessions)
	{
		numberOfSessions = 0ul;
		pICASessions = IntPtr.Zero;
		int? result = int.MaxValue;
		lock (lockObject)
		{
			result = ccmsdk?.CCMEnumerateSessions(out numberOfSessions, out pICASessions);
		}
		return result.GetValueOrDefault(int.MaxValue);
	}

	public static int DisconnectSession(long sessionID)
	{
		int? result = int.MaxValue;
		lock (lockObject)
		{
			result = ccmsdk?.CCMDisconnectSession(sessionID);
		}
		return result.GetValueOrDefault(int.MaxValue);
	}

	public static int TerminateApplication(long sessionID)
	{
		int? result = int.MaxValue;
		lock (lockObject)
		{
			result = ccmsdk?.CCMTerminateApplication(sessionID);
		}
		return result.GetValueOrDefault(int.MaxValue);
	}

	public static int LogoffSession(long sessionID)
	{
		int? result = int.MaxValue;
		lock (lockObject)
		{
			result = ccmsdk?.CCMLogoffSession(sessionID);
		}
		return result.GetValueOrDefault(int.MaxValue);
	}

	/// <summary>
	/// Callers must hold lockObject. The instance is created only once, but events are subscribed
	/// again on every call, and the subscribe result is what launches check against 65540.
	/// </summary>
	private static int InitalizeCCMSdk(string name)
	{
		if (ccmsdk == null)
		{
			ccmsdk = new CCMviaCCMSDK(name);
		}
		int result = ccmsdk.SubscribeCCMEvents(true);
		Tracer.Launch.Trace($"CCM subscribe event result = {result}");
		return result;
	}
}
}
