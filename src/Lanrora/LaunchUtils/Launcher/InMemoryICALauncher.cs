/*
 * Launches an ICA session from in-memory ICA contents through CCM.LaunchEx. PrepareICA must run
 * first to fill originalIcaContents_ and the processed contents the launch sends. LaunchInternal
 * wraps the launch in the throttler, turns a nonzero CCM result into CCMErrorException, records
 * the session for reconnection and raises LaunchResourceEvent.
 */
using System;
using Lanrora.BaseClassLibrary.CustomException;
using Lanrora.Logger;
using Lanrora.Model;
using LaunchUtils.Reconnection;

namespace Lanrora.LaunchUtils.Launcher {
public class InMemoryICALauncher : ICALauncherBase
{
	public static event EventHandler LaunchResourceEvent;

	public override void PrepareICA(LauncherContext launcherContext)
	{
		originalIcaContents_ = EncodeICAForCmdlineArg(launcherContext.OriginalIcaContent);
		UpdateICAContents(launcherContext);
	}

	public override int Launch(string url, string transactionId, IResource optResource)
	{
		// -1 is the starting session id when there is no existing session.
		return LaunchInternal(url, transactionId, optResource, -1);
	}

	public override int LaunchWithSessionId(string url, string transactionId, IResource optResource, int existingSessionId)
	{
		return LaunchInternal(url, transactionId, optResource, existingSessionId);
	}

	public int LaunchInternal(string url, string transactionId, IResource optResource, int existingSessionId)
	{
		LaunchTriggers.RegisterEventHandlerToSessionManager();
		// Paired with LaunchThrottlerDeInit in the finally block, so the throttler is released
		// even when the launch throws.
		LaunchThrottlerInit();
		int sessionId = existingSessionId;
		try
		{
			if (Config.ICALaunchMethod == ICALaunchMethod.CCM)
			{
				Tracer.Launch.Trace(TraceKind.Launch, "Launching CCM ICA client  dllpath={0}, cmdLine={1}, url={2}, transactionId={3}", Config.ObrotroICAPath, cmdLine_, url, transactionId);
				Tracer.Launch.AOLogUserActivityInfo($"{Config.SupportabilityPrefix}{Config.SupportabilityLaunch} TransactionId - {transactionId}. Talking to Session Manager for session launch");
				// LaunchEx overwrites sessionId, so the existingSessionId passed in survives only
				// if this call is never reached.
				int result = CCM.CCM.LaunchEx(Config.ObrotroICAPath, icaContents_, cmdLine_, url, originalIcaContents_, transactionId, out sessionId, clArguments_);
				if (result == 0)
				{
					Tracer.Launch.Trace(TraceKind.Launch, "Launch completed");
				}
				else
				{
					Tracer.Launch.Trace(TraceKind.Launch | TraceKind.Error, "Launch error code: {0}", result);
					throw new CCMErrorException("Unable to launch using CCM (url)", result);
				}
			}
			else
			{
				throw new NotSupportedException(String.Format("ICA launch method {0} is not supported", Config.ICALaunchMethod));
			}

			SessionIDResourceEventArgs args = new SessionIDResourceEventArgs();
			args.sessionId = sessionId;
			args.resource = optResource;

			// A session id of 0 skips storing reconnection context, but the event below is still
			// raised.
			if (sessionId != 0)
			{
				ReconnectionManager.Instance.StoreSessionContext(sessionId, url, transactionId, optResource, originalIcaContents_, "", clArguments_, cmdLine_);
				Reconnection.ReconnectionManager.Instance.StoreSessionContext(sessionId, url, transactionId, optResource, originalIcaContents_, "", clArguments_, cmdLine_);
				Tracer.Launch.Trace($"Stored session context for SessionId: {sessionId}, TransactionId: {transactionId}");
			}

			LaunchResourceEvent?.Invoke(this, args);
		}
		finally
		{
			LaunchThrottlerDeInit();
		}

		return sessionId;
	}
}
}
