/*
 * Writes the rewritten launch contents to an .ica file and starts a session from that file through
 * one of four configured launch methods. PrepareICA has to run before Launch or
 * LaunchWithSessionId. It fills originalIcaContents_, cmdLine_ and icaContents_ in
 * ICALauncherBase, and CreateICAFile then sets icaFilePath_, which the launch branches pass on.
 * LaunchInternal holds the base-class throttle for the whole launch. It stores reconnection
 * context when a positive session id comes back, and raises LaunchFromICAFileEvent on a pool
 * thread.
 */
#region using directives

using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Lanrora.BaseClassLibrary.CustomException;
using Lanrora.Logger;
using Lanrora.LaunchUtils.Utils;
using LaunchUtils.Reconnection;

#endregion

namespace Lanrora.LaunchUtils.Launcher
{
    /// <summary>
    /// Keeps only the file path as its own state; the contents, command line and argument
    /// dictionary used at launch live in the ICALauncherBase fields.
    /// </summary>
    public class ICAFileLauncher : ICALauncherBase
    {
        /// <summary>
        /// Path of the written file, already wrapped in double quotes; it stays null until
        /// CreateICAFile finishes without error.
        /// </summary>
        private string icaFilePath_;
        /// <summary>
        /// Static, so one subscription hears launches from every instance; the sender is the
        /// launcher and the args are a SessionIDResourceEventArgs with the session id and resource.
        /// </summary>
        public static event EventHandler LaunchFromICAFileEvent;

        #region methods

        /// <summary>
        /// Writes icaContents_ to disk and stores the quoted path in icaFilePath_. An empty or
        /// blank filePath falls back to the cache directory and a random GUID name. Any failure is
        /// logged and rethrown, so no launch follows with a path that was not written.
        /// </summary>
        private void CreateICAFile(string filePath, bool isCallFromStorebrowse = false)
        {
            string dirPath = string.Empty;
            try
            {
                string icaFileName = string.Empty;
                // A bare name such as "app.ica" gives an empty directory, which falls to the cache
                // directory below while keeping the name. A blank filePath leaves both name and
                // directory empty, so the GUID naming further down applies.
                if (!string.IsNullOrWhiteSpace(filePath))
                {
                    icaFileName = Path.GetFileName(filePath);
                    dirPath = Path.GetDirectoryName(filePath);
                }
                if (string.IsNullOrWhiteSpace(dirPath))
                {
                    dirPath = Config.GetIcaFileCacheDirectory();
                }
                // CreateDirectory also builds any missing parent folders.
                if (!Directory.Exists(dirPath))
                {
                    Directory.CreateDirectory(dirPath);
                }
                string icaFile;
                // The storebrowse path always writes a GUID-named file first. When a name was
                // given, it deletes any file of that name and moves the temp file onto it, because
                // File.Move throws when the target already exists.
                if (isCallFromStorebrowse)
                {
                    string tempIcaFile = Guid.NewGuid().ToString() + ".ica";
                    string tempIcaFileName = Path.Combine(dirPath, tempIcaFile);
                    Tracer.Launch.Trace("Generate ICA file for selfservice storebrowse. Temp ica file:{0}", tempIcaFileName);
                    File.WriteAllText(tempIcaFileName, icaContents_, Encoding.UTF8);
                    if (!string.IsNullOrWhiteSpace(icaFileName))
                    {
                        icaFile = Path.Combine(dirPath, icaFileName);
                        if (File.Exists(icaFile))
                        {
                            File.Delete(icaFile);
                        }
                        File.Move(tempIcaFileName, icaFile);
                        Tracer.Launch.Trace("Renamed ICA file. ica file:{0}", icaFile);
                    }
                    else
                    {
                        icaFile = tempIcaFileName;
                    }
                }
                else if (!string.IsNullOrWhiteSpace(icaFileName))
                {
                    icaFile = Path.Combine(dirPath, icaFileName);
                    if (File.Exists(icaFile))
                    {
                        File.Delete(icaFile);
                    }
                    Tracer.Launch.Trace("Generate ICA file. ica file:{0}", icaFile);
                    File.WriteAllText(icaFile, icaContents_, Encoding.UTF8);
                }
                else
                {
                    // No name given: a new GUID name in dirPath, so repeated launches do not
                    // overwrite each other's files.
                    icaFile = Path.Combine(dirPath, Guid.NewGuid().ToString() + ".ica");
                    Tracer.Launch.Trace("Generate ICA file. ica file:{0}", icaFile);
                    File.WriteAllText(icaFile, icaContents_, Encoding.UTF8);
                }

                Tracer.Launch.Trace("Wrote file");

                // The quotes keep a path with spaces as one argument when LaunchInternal appends
                // it to a process argument string.
                icaFile = LaunchUtility.ToShortPathNameIfNotANSIcompatible(icaFile);
                icaFilePath_ = "\"" + icaFile + "\"";
            }
            catch (Exception ex)
            {
                Tracer.Launch.Error("Failed to create ICAFile contents with Exception : " + ex.ToString());
                LaunchUtility.logIcaError("Failed to create ICAFile contents with Exception : " + ex.ToString());
                throw;
            }
        }

        public override void PrepareICA(LauncherContext launcherContext)
        {
            // Order matters. The original contents are encoded from
            // launcherContext.OriginalIcaContent first, and UpdateICAContents then builds
            // icaContents_ from launcherContext.Content. Only then can CreateICAFile write
            // icaContents_ to disk.
            originalIcaContents_ = EncodeICAForCmdlineArg(launcherContext.OriginalIcaContent);
            UpdateICAContents(launcherContext);
            CreateICAFile(launcherContext.FileLocation, launcherContext.IsCallFromStorebrowse);
        }

        public override int Launch(string url, string transactionId, Model.IResource optResource)
        {
            // -1 marks a new session; only the CCM branches replace it, so the wfcrun, wfica and
            // unsupported branches return -1 here.
            return LaunchInternal(url, transactionId, optResource, -1);
        }

        public override int LaunchWithSessionId(string url, string transactionId, Model.IResource optResource, int existingSessionId)
        {
            return LaunchInternal(url, transactionId, optResource, existingSessionId);
        }

        private int LaunchInternal(string url, string transactionId, Model.IResource optResource, int existingSessionId)
        {
            SessionIDResourceEventArgs sessionIdResourceArgs;
            // The throttle taken here is released in the finally block, so a failing branch still
            // frees the lock and records the completion time that spaces the next launch.
            LaunchTriggers.RegisterEventHandlerToSessionManager();
            LaunchThrottlerInit();

            // Initialize sessionId to existing session (-1 for new sessions)
            int sessionId = existingSessionId;
             
            
            try
            {
                switch (Config.ICALaunchMethod)
                {
                    case ICALaunchMethod.CCMWithUrl:
                        Tracer.Launch.Trace(TraceKind.Info, "Launching CCM ICA client dllpath={0}, icafilepath={1}, cmdLine={2}, url={3}, transactionId={4}", Config.ObrotroICAPath, icaFilePath_, cmdLine_, url, transactionId);
                        Tracer.Launch.AOLogUserActivityInfo($"{Config.SupportabilityPrefix}{Config.SupportabilityLaunch} TransactionId - {transactionId}. Talking to Session Manager for session launch");
                        // CCM.CCM.Launch writes the new session id through its out parameter. A
                        // nonzero return code becomes a CCMErrorException, which skips the
                        // reconnection store and the event but still runs the finally block.
                        int erroCcm = CCM.CCM.Launch(Config.ObrotroICAPath, icaFilePath_, cmdLine_, url, originalIcaContents_, transactionId, out sessionId, clArguments_);
                        if (erroCcm == 0)
                        {
                            Tracer.Launch.Trace(TraceKind.Info, $"Launching complete");
                        }
                        else
                        {
                            Tracer.Launch.Trace(TraceKind.Error, "Launch error code: {0}", erroCcm);
                            throw new CCMErrorException($"Unable to launch using CCM (url)", erroCcm);
                        }

                        break;
                    case ICALaunchMethod.CCMWithoutUrl:
                        Tracer.Launch.Trace(TraceKind.Info, "Launching CCM ICA client dllpath={0}, icafilepath={1}, cmdLine={2}", Config.ObrotroICAPath, icaFilePath_, cmdLine_);
                        Tracer.Launch.AOLogUserActivityInfo($"{Config.SupportabilityPrefix}{Config.SupportabilityLaunch} TransactionId - {transactionId}. Talking to Session Manager for session launch");
                        // Same call as the url branch, with null in place of the url.
                        int erro = CCM.CCM.Launch(Config.ObrotroICAPath, icaFilePath_, cmdLine_, null, originalIcaContents_, transactionId, out sessionId, clArguments_);
                        if (erro == 0)
                        {
                            Tracer.Launch.Trace(TraceKind.Info, $"Launching complete");
                        }
                        else
                        {
                            Tracer.Launch.Trace(TraceKind.Error, "Launch error code: {0}", erro);
                            throw new CCMErrorException($"Unable to launch using CCM (nourl)", erro);
                        }

                        break;
                    case ICALaunchMethod.WfcrunPath:
                        // For example, a file at C:\cache\a.ica with the default command line
                        // gives the argument "C:\cache\a.ica" /param:"" , because
                        // UpdateICAContents turns an empty command line into two quote characters.
                        var arg = icaFilePath_;
                        if (cmdLine_ != null)
                        {
                            arg += " /param:" + cmdLine_;
                        }

                        Tracer.Launch.Trace(TraceKind.Info, "Launching wfcrun client path={0} arg={1}", Config.ObrotroICAPath, arg);
                        // Process.Start does not wait for the client and yields no session id, so
                        // sessionId keeps its incoming value.
                        System.Diagnostics.Process.Start(Config.ObrotroICAPath, arg);
                        break;
                    case ICALaunchMethod.WfcPath:
                        Tracer.Launch.Trace(TraceKind.Info, "Launching wfica client path={0} arg={1}", Config.ObrotroICAPath, icaFilePath_);
                        // Only the file path is passed, because for this method UpdateICAContents
                        // has already written the command line into the contents as
                        // LongCommandLine.
                        System.Diagnostics.Process.Start(Config.ObrotroICAPath, icaFilePath_);
                        break;
                    // An unsupported method launches nothing, yet the code still raises the event
                    // with the incoming session id, and stores the context when that id names a
                    // session.
                    default:
                        Tracer.Launch.Trace(TraceKind.Error, "Attempted launch with unsupported ICALaunchMethod: {0}", Config.ICALaunchMethod);
                        break;
                }

                sessionIdResourceArgs = new SessionIDResourceEventArgs();
                sessionIdResourceArgs.sessionId = sessionId;
                sessionIdResourceArgs.resource = optResource;

                // Store session context for reconnection
                if (sessionId > 0)
                {
                    // Context is stored only for a positive id, so a new session started through
                    // wfcrun or wfica (id -1) is not kept for reconnection.
                    ReconnectionManager.Instance.StoreSessionContext(
                        sessionId,
                        url,
                        transactionId,
                        optResource,
                        originalIcaContents_,
                        icaFilePath_,
                        clArguments_,
                        cmdLine_
                    );
                    Reconnection.ReconnectionManager.Instance.StoreSessionContext(sessionId, url, transactionId, optResource, originalIcaContents_, icaFilePath_, clArguments_, cmdLine_);
                    Tracer.Launch.Trace($"Stored session context for SessionId: {sessionId}, TransactionId: {transactionId}");
                }

                // Raised on a pool thread and not awaited, so handler exceptions do not reach this
                // caller, and handlers may still be running after the method returns.
                Task.Run(() => LaunchFromICAFileEvent?.Invoke(this, sessionIdResourceArgs));
            }
            finally
            {
                LaunchThrottlerDeInit();
            }

            // Returns the CCM session id, or the incoming existingSessionId for the other
            // branches.
            return sessionId;
        }

        #endregion methods
    }
}
