/*
 * Holds the launch contents shared by launcher subclasses, along with the steps that fetch and
 * rewrite them. GetICAFileRetryLoop fetches contents from an IICAProvider, looping on
 * RetryException and on up to four ResourceUnavailable retries. UpdateICAContents then rewrites
 * launcherContext.Content by string splicing and stores the result in icaContents_, which the
 * value readers search. When a delay is configured, the static LaunchThrottlerInit and
 * LaunchThrottlerDeInit pair allows one launch at a time across all instances and spaces launches
 * by Config.DelayBetweenICALaunchs. The pair must be called bracketed, on one thread.
 */
#region using directives

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Threading;
using System.Linq;
using Lanrora.Model;
using Lanrora.Logger;
using Lanrora.BaseClassLibrary.Utils;
using Lanrora.Resources;

#endregion

namespace Lanrora.LaunchUtils.Launcher
{
    public abstract class ICALauncherBase : IICALauncher
    {
        /// <summary>
        /// Rewritten contents. UpdateICAContents assigns it as its last step, and
        /// IsAzureADLogonType, GetAzureDeviceId and GetValueFromICA read it, so those readers need
        /// UpdateICAContents to have run first.
        /// </summary>
        protected string icaContents_;
        /// <summary>
        /// Set by a derived PrepareICA to the quoted, line-break-encoded original contents, for
        /// passing on at launch.
        /// </summary>
        protected string originalIcaContents_;
        /// <summary>
        /// Command line as rewritten by UpdateICAContents; never null or empty after that method
        /// runs.
        /// </summary>
        protected string cmdLine_;
        /// <summary>
        /// Starts as an empty dictionary and is replaced, not merged, by SetCLArgsForFallback.
        /// </summary>
        protected Dictionary<string, string> clArguments_ = new Dictionary<string, string>();

        /// <summary>
        /// One lock for every launcher instance in the process, held from LaunchThrottlerInit to
        /// LaunchThrottlerDeInit when a delay is configured.
        /// </summary>
        static readonly object ICALaunchMutex = new Object();
        /// <summary>
        /// Starting at MinValue makes the first computed sleep negative, so the first launch never
        /// waits.
        /// </summary>
        static DateTime LastLaunchCompleteTime = DateTime.MinValue;

        public abstract void PrepareICA(LauncherContext launcherContext);

        public abstract int Launch(string url, string transactionId, IResource optResource = null);

        public abstract int LaunchWithSessionId(string url, string transactionId, IResource optResource, int existingSessionId);

        /// <summary>
        /// ResourceUnavailable is fetched at most five times in all, two seconds apart. The counter
        /// starts at 1, and the catch filter admits retries only after attempts 1 to 4.
        /// </summary>
        private const int RESOURCE_UNAVAILABLE_MAX_ATTEMPTS = 5;
        private const int RESOURCE_UNAVAILABLE_RETRY_WAIT_SECONDS = 2;
        /// <summary>
        /// Line inserted just before InitialProgram for pre-launch fetches.
        /// </summary>
        private const string ICA_PARAMETER_HIDE_STATUS_INDICATOR = "HideStatusIndicator=1";
        private const string ICA_PARAMETER_INITIAL_PROGRAM = "InitialProgram";
        /// <summary>
        /// Matched case-insensitively against RetryException.retryReason to pick the progress text
        /// shown while retrying.
        /// </summary>
        private const string RETRY_REASON_AWAITING_REGISTRATION = "awaiting-registration";
        private const string RETRY_POWERING_ON = "powering-on";



        /// <summary>
        /// Case-sensitive text search over all of icaContents_, not tied to a section or a line
        /// start; throws NullReferenceException if UpdateICAContents has not yet set the contents.
        /// </summary>
        public bool IsAzureADLogonType()
        {
            return icaContents_.Contains("SSOnLogonType=AzureAD");
        }

        /// <summary>
        /// Same extraction as GetValueFromICA with a fixed key, but with no try/catch, so a failure
        /// in the search propagates to the caller.
        /// </summary>
        public String GetAzureDeviceId()
        {
            String azureDeviceId = string.Empty;
            // IndexOfEnd points just past "AzureDeviceId=", so the value runs from there to the
            // line end, or to the end of the contents when no separator follows.
            var indexOfParam = Lanrora.Utils.IndexOfEnd(icaContents_, "AzureDeviceId=");
            if (indexOfParam != -1)
            {
                // The separator is chosen for the whole text. Once any CRLF appears, only CRLF
                // ends the value, so a lone LF inside the value's line stays part of the value.
                var lineSeparator = "\r\n";
                if (icaContents_.IndexOf(lineSeparator, StringComparison.Ordinal) == -1)
                {
                    lineSeparator = "\n";
                }

                var nextIndexOfParam = icaContents_.IndexOf(lineSeparator, indexOfParam, StringComparison.Ordinal);
                if (nextIndexOfParam == -1)
                {
                    nextIndexOfParam = icaContents_.Length;
                }
                azureDeviceId = icaContents_.Substring(indexOfParam, nextIndexOfParam - indexOfParam);
            }

            return azureDeviceId;
        }

        /// <summary>
        /// Returns the text after "key=" up to the line end, or to the end of the contents when no
        /// line break follows, or an empty string when the key is missing.
        /// </summary>
        public string GetValueFromICA(string paramKey)
        {
            var value = string.Empty;
            try
            {
                var indexOfParam = Lanrora.Utils.IndexOfEnd(icaContents_, paramKey + "=");
                if (indexOfParam != -1)
                {
                    var lineSeparator = "\r\n";
                    if (icaContents_.IndexOf(lineSeparator, StringComparison.Ordinal) == -1)
                    {
                        lineSeparator = "\n";
                    }

                    var nextIndexOfParam = icaContents_.IndexOf(lineSeparator, indexOfParam, StringComparison.Ordinal);
                    if (nextIndexOfParam == -1)
                    {
                        nextIndexOfParam = icaContents_.Length;
                    }
                    // For example, contents "Title=App\r\nAddress=x" and key "Title" give "App"; a
                    // key on the last line with no trailing break gives the rest of the text.
                    value = icaContents_.Substring(indexOfParam, nextIndexOfParam - indexOfParam);
                }
            }
            catch (Exception ex)
            {
                // A failure is logged and gives the same empty string as a missing key, so callers
                // cannot tell the two apart.
                Tracer.Launch.Error("Failed to get value for param : " + paramKey + " from ICA content with Exception :" + ex.ToString());
            }

            return value;
        }

        /// <summary>
        /// With a nonzero delay, the caller holds the lock on return and must call
        /// LaunchThrottlerDeInit on the same thread; with zero delay, no lock is taken.
        /// </summary>
        protected void LaunchThrottlerInit()
        {
            if (Config.DelayBetweenICALaunchs.Ticks != 0)
            {
                // TryEnter is tried first only so a wait message can be logged before Enter
                // blocks; both branches end with the lock held.
                bool mutexAcquired = Monitor.TryEnter(ICALaunchMutex);

                if (!mutexAcquired)
                {
                    Tracer.Launch.Trace(TraceKind.Info, "Wait until in progress launch completes...");
                    Monitor.Enter(ICALaunchMutex);
                }
            }

            // The sleep happens while holding the lock, so queued launches wait in turn. Example:
            // a 5 s delay with the last launch finished 2 s ago sleeps 3 s; one finished 7 s ago
            // gives a negative span and no sleep.
            TimeSpan timeToSleep = LastLaunchCompleteTime + Config.DelayBetweenICALaunchs - DateTime.Now;
            if (timeToSleep.Ticks > 0)
            {
                Tracer.Launch.Trace(TraceKind.Info, "Sleep for {0}ms", timeToSleep.TotalMilliseconds);
                Thread.Sleep(timeToSleep);
            }
        }

        /// <summary>
        /// Config.DelayBetweenICALaunchs must read the same as it did in LaunchThrottlerInit, since
        /// the zero check decides both whether the lock was taken and whether Monitor.Exit runs.
        /// Exit throws SynchronizationLockException on a thread that does not hold the lock.
        /// </summary>
        protected void LaunchThrottlerDeInit()
        {
            if (Config.DelayBetweenICALaunchs.Ticks != 0)
            {
                // The completion time is set before the lock is released, so the next holder
                // measures its delay from this launch.
                LastLaunchCompleteTime = DateTime.Now;
                Monitor.Exit(ICALaunchMutex);
            }
        }

        /// <summary>
        /// Replaces each line break with character references and wraps the result in quotes:
        /// "A=1\r\nB=2" becomes "A=1&amp;#13&amp;#10B=2" in quotes. Text with no CRLF has each LF
        /// replaced by &amp;#10. A null argument throws NullReferenceException from IndexOf.
        /// </summary>
        public static string EncodeICAForCmdlineArg(string icaContents)
        {
            var lineSeparator = "\r\n";
            var icaFileLineSeparator = "&#13&#10";
            if (icaContents.IndexOf(lineSeparator, StringComparison.Ordinal) == -1)
            {
                lineSeparator = "\n";
                icaFileLineSeparator = "&#10";
            }

            return "\"" + icaContents.Replace(lineSeparator, icaFileLineSeparator) + "\"";
        }

        /// <summary>
        /// Edits launcherContext.Content by a fixed sequence of string splices, then copies the
        /// result to icaContents_. Later steps search for keys that earlier steps insert: Launcher=
        /// comes before HideDesktopWindow=, and LaunchType= before the timestamps. Reordering the
        /// steps changes the output.
        /// </summary>
        protected void UpdateICAContents(LauncherContext launcherContext)
        {
            // Appending encoding access name to the begininig of the ica file
            string separator = "\r\n";

            // Every inserted line uses this separator, so the rewritten contents keep the style of
            // the incoming text.
            if (launcherContext.Content.IndexOf(separator, StringComparison.Ordinal) == -1)
            {
                separator = "\n";
            }

            if (launcherContext.CmdLine != null)
            {
                // Only the first ":\" is handled: "C:\docs\a.txt" finds it at index 1, so posDrive
                // becomes 0 and the result is \\Client\C:\docs\a.txt. A ":\" at index 0 is left
                // alone.
                int posDrive = launcherContext.CmdLine.IndexOf(":\\", StringComparison.Ordinal);
                if (posDrive > 0)
                {
                    posDrive -= 1;
                    launcherContext.CmdLine = launcherContext.CmdLine.Substring(0, posDrive) + "\\\\Client\\" + launcherContext.CmdLine.Substring(posDrive);
                }
            }

            // A null or empty command line becomes two double-quote characters, so cmdLine_ and
            // the WfcPath insert below always have text.
            if (launcherContext.CmdLine == null || launcherContext.CmdLine.Length == 0)
            {
                launcherContext.CmdLine = "\"\"";
            }

            cmdLine_ = launcherContext.CmdLine;

            // Only WfcPath carries the command line inside the file. LongCommandLine= is
            // preferred, then CommandLine=, and the text is spliced in right after the = of the
            // key found; with neither key, a new LongCommandLine line goes just before the first
            // Address=.
            if (Config.ICALaunchMethod == ICALaunchMethod.WfcPath)
            {
                //Attempt to find existing longcommandline first
                int paramPos = Lanrora.Utils.IndexOfEnd(launcherContext.Content, "LongCommandLine=");
                if (paramPos == -1)
                {
                    //adding commandline if not available
                    paramPos = Lanrora.Utils.IndexOfEnd(launcherContext.Content, "CommandLine=");
                }

                if (paramPos == -1)
                {
                    paramPos = launcherContext.Content.IndexOf("Address=", StringComparison.Ordinal);
                    launcherContext.Content = launcherContext.Content.Substring(0, paramPos) + "LongCommandLine=" +
                                              launcherContext.CmdLine + separator + launcherContext.Content.Substring(paramPos);
                }
                else
                {
                    launcherContext.Content = launcherContext.Content.Substring(0, paramPos) + launcherContext.CmdLine + launcherContext.Content.Substring(paramPos);
                }
            }

            // StoreURL, StoreServiceRecordId and StoreUsername are each handled alike when
            // non-null: the value is spliced right after the = of an existing key, or added as a
            // new line before the first Address=. The trace call writes the user name to the
            // launch log.
            if (Config.ObrotroReceiverAnalytics == true)
            {
                Tracer.Launch.Trace("Appending store info to ICA file. Store : {0} StoreServiceRecordId : {1} StoreUsername : {2} ",
                    launcherContext.StoreURL, launcherContext.StoreSR, launcherContext.Username);

                if (launcherContext.StoreURL != null)
                {
                    int paramPos = Lanrora.Utils.IndexOfEnd(launcherContext.Content, "StoreURL=");

                    if (paramPos == -1)
                    {
                        paramPos = launcherContext.Content.IndexOf("Address=", StringComparison.Ordinal);
                        launcherContext.Content = launcherContext.Content.Substring(0, paramPos) + "StoreURL=" +
                                              launcherContext.StoreURL + separator + launcherContext.Content.Substring(paramPos);
                    }
                    else
                    {
                        launcherContext.Content = launcherContext.Content.Substring(0, paramPos) + launcherContext.StoreURL + launcherContext.Content.Substring(paramPos);
                    }
                }

                if (launcherContext.StoreSR != null)
                {
                    int paramPos = Lanrora.Utils.IndexOfEnd(launcherContext.Content, "StoreServiceRecordId=");

                    if (paramPos == -1)
                    {
                        paramPos = launcherContext.Content.IndexOf("Address=", StringComparison.Ordinal);
                        launcherContext.Content = launcherContext.Content.Substring(0, paramPos) + "StoreServiceRecordId=" +
                                              launcherContext.StoreSR + separator + launcherContext.Content.Substring(paramPos);
                    }
                    else
                    {
                        launcherContext.Content = launcherContext.Content.Substring(0, paramPos) + launcherContext.StoreSR + launcherContext.Content.Substring(paramPos);
                    }
                }

                if(launcherContext.Username != null)
                {
                    int paramPos = Lanrora.Utils.IndexOfEnd(launcherContext.Content, "StoreUsername=");

                    if (paramPos == -1)
                    {
                        paramPos = launcherContext.Content.IndexOf("Address=", StringComparison.Ordinal);
                        launcherContext.Content = launcherContext.Content.Substring(0, paramPos) + "StoreUsername=" +
                                              launcherContext.Username + separator + launcherContext.Content.Substring(paramPos);
                    }
                    else
                    {
                        launcherContext.Content = launcherContext.Content.Substring(0, paramPos) + launcherContext.Username + launcherContext.Content.Substring(paramPos);
                    }
                }
            }
            else
            {
                Tracer.Launch.Trace("Obrotro Analytics service has been disabled.");
            }

            // A leading [Encoding] section is dropped by keeping the text from the first
            // [WFClient] on (case-insensitive), so the header prepended further down is the only
            // one at the start. An [Encoding] section anywhere else is left in place.
            if (launcherContext.Content.StartsWith("[Encoding]", StringComparison.Ordinal))
            {
                var trimStart = launcherContext.Content.IndexOf("[WFClient]", StringComparison.OrdinalIgnoreCase);

                launcherContext.Content = launcherContext.Content.Substring(trimStart);
               
            }

            // make ICA contents conducive for Live in the Desktop mode.
            if (Config.LiveInDesktopMode && Config.RewriteICAForLiveInDesktopMode)
            {
                // Every listed key ends up set to (none). The [WFClient] position is looked up
                // again for each key because each edit shifts the text. When the section is
                // missing, the first key creates it and the later keys then find it.
                var hotkeyList = new List<string>
                {
                    "Hotkey1Char", "Hotkey1Shift", "Hotkey2Char", "Hotkey2Shift", "Hotkey3Char", "Hotkey3Shift",
                    "Hotkey5Char", "Hotkey5Shift", "Hotkey6Char", "Hotkey6Shift", "Hotkey7Char", "Hotkey7Shift",
                    "Hotkey8Char", "Hotkey8Shift", "Hotkey9Char", "HotKey9Shift", "Hotkey10Char", "HotKey10Shift",
                    "Hotkey11Char", "Hotkey11Shift", "Hotkey12Char", "Hotkey12Shift", "Hotkey13Char", "Hotkey13Shift"
                };

                for (int hotkeyIndex = 0; hotkeyIndex < hotkeyList.Count; hotkeyIndex++)
                {
                    var posWFClient = launcherContext.Content.IndexOf("[WFClient]", StringComparison.OrdinalIgnoreCase);
                    if (posWFClient != -1)
                    {
                        // wfa group already present in ica file.
                        var posNoneParam = launcherContext.Content.IndexOf(hotkeyList[hotkeyIndex],
                            StringComparison.OrdinalIgnoreCase);
                        // The first case-insensitive match anywhere in the text keeps its
                        // spelling, and everything after it up to the line end is replaced; for
                        // example "Hotkey1Char=F1\r\n" becomes "Hotkey1Char=(none)\r\n".
                        if (posNoneParam != -1)
                        {
                            // none param already present in wfa group
                            var posEol = launcherContext.Content.IndexOf(separator, posNoneParam,
                                StringComparison.Ordinal);
                            if (posEol == -1)
                            {
                                posEol = launcherContext.Content.Length;
                            }
                            launcherContext.Content = launcherContext.Content.Substring(0,
                                                              posNoneParam + hotkeyList[hotkeyIndex].Length) + "=(none)" +
                                                      launcherContext.Content.Substring(posEol);
                        }
                        else
                        {
                            // none param not present, edit the wfa group
                            var posEol = launcherContext.Content.IndexOf(separator, posWFClient, StringComparison.Ordinal);
                            // A missing key is added as the first line under the [WFClient]
                            // header.
                            launcherContext.Content = launcherContext.Content.Substring(0,
                                                              posEol + separator.Length) + hotkeyList[hotkeyIndex] +
                                                      "=(none)" + separator + launcherContext.Content.Substring(posEol);
                        }
                    }
                    else
                    {
                        // wfa group not present, append a new wfa group with none option
                        launcherContext.Content = "[WFClient]" + separator + hotkeyList[hotkeyIndex] + "=(none)" +
                                                  separator + separator + launcherContext.Content;
                    }
                }

            }

            // Always prepended, after the stripping above; the UTF8 declaration matches the UTF-8
            // bytes that CreateICAFile in ICAFileLauncher writes.
            launcherContext.Content = "[Encoding]" + separator + "InputEncoding=UTF8" + separator + separator + launcherContext.Content;

            if (Config.DisableSessionSharing == true)
            {
                // Only the first case-sensitive SessionsharingKey= is renamed to
                // Disabled_SessionsharingKey=, so its value stays but the key no longer carries
                // that name.
                var posParam = launcherContext.Content.IndexOf("SessionsharingKey=", StringComparison.Ordinal);
                if (posParam != -1)
                {
                    launcherContext.Content = launcherContext.Content.Substring(0, posParam) + "Disabled_" + launcherContext.Content.Substring(posParam);
                }
            }

            // Runs only when no Launcher= key exists and a LaunchReference= key does.
            // Launcher=SSP, plus SessionInitTime when a launch time is set, goes in as new lines
            // just before LaunchReference.
            if (launcherContext.Content.IndexOf("Launcher=", StringComparison.Ordinal) == -1)
            {
                var posParam = launcherContext.Content.IndexOf("LaunchReference=", StringComparison.Ordinal);
                if (posParam != -1)
                {
                    if (launcherContext.LaunchTime != null)
                    {
                        launcherContext.Content = launcherContext.Content.Substring(0, posParam) + "Launcher=SSP" + separator + "SessionInitTime=" +
                            launcherContext.LaunchTime + separator + launcherContext.Content.Substring(posParam);
                    }
                    else
                    {
                        launcherContext.Content = launcherContext.Content.Substring(0, posParam) + "Launcher=SSP" + separator + launcherContext.Content.Substring(posParam);
                    }
                }
            }

            // Must follow the step above. HideDesktopWindow=1 is placed just before Launcher=,
            // which may be the line just inserted, and nothing is added when no Launcher= exists.
            if (launcherContext.IsBackgroundSilentLaunch && launcherContext.Content.IndexOf("HideDesktopWindow=", StringComparison.Ordinal) == -1)
            {
                var posParam = launcherContext.Content.IndexOf("Launcher=", StringComparison.Ordinal);
                if (posParam != -1)
                {
                    launcherContext.Content = launcherContext.Content.Substring(0, posParam) + "HideDesktopWindow=1" + separator + launcherContext.Content.Substring(posParam);
                }
            }

            // Added before LaunchReference= only when the key is absent, LaunchReference exists,
            // and a cancel url was supplied.
            if (launcherContext.Content.IndexOf("LaunchCancelUrl=", StringComparison.Ordinal) == -1)
            {
                var posParam = launcherContext.Content.IndexOf("LaunchReference=", StringComparison.Ordinal);
                if (posParam != -1 && launcherContext.LaunchCancelUrl != null)
                {
                    launcherContext.Content = launcherContext.Content.Substring(0, posParam) + "LaunchCancelUrl=" + launcherContext.LaunchCancelUrl + separator + launcherContext.Content.Substring(posParam);
                }
            }

            if (Utils.LaunchUtility.EUEMTimestamps != null)
            {
                // update EUEM timestamps only if Performance Metric feature is enabled.
                var section = "[Session Launch Telemetry]";
                // A missing section is created with LaunchType just before [Compress], and an
                // existing one gets LaunchType as the line right after its header. With neither
                // the section nor [Compress], no LaunchType line is added here.
                if (launcherContext.Content.IndexOf(section, StringComparison.Ordinal) == -1)
                {
                    var posParam = launcherContext.Content.IndexOf("[Compress]", StringComparison.Ordinal);
                    if (posParam != -1)
                    {
                        launcherContext.Content = launcherContext.Content.Substring(0, posParam) + section + separator
                                                    + "LaunchType=Native_Application" + separator + separator + launcherContext.Content.Substring(posParam);
                    }
                }
                else
                {
                    var posParam = launcherContext.Content.IndexOf(section, StringComparison.Ordinal);
                    if (posParam != -1)
                    {
                        launcherContext.Content = launcherContext.Content.Substring(0, posParam + section.Length) + separator
                                                    + "LaunchType=Native_Application" + launcherContext.Content.Substring(posParam + section.Length);
                    }
                }
                
                // Each timestamp key absent from the text is inserted before the first
                // LaunchType=, so it sits above that line; when no LaunchType= exists, the entry
                // is skipped. The presence test is a plain substring search for the key. A failure
                // on one entry is logged and the rest still run.
                foreach (var keyValue in Utils.LaunchUtility.EUEMTimestamps)
                {
                    try
                    {
                        if (launcherContext.Content.IndexOf(keyValue.Key, StringComparison.Ordinal) == -1)
                        {
                            var posParam = launcherContext.Content.IndexOf("LaunchType=", StringComparison.Ordinal);
                            if (posParam != -1)
                            {
                                launcherContext.Content = launcherContext.Content.Substring(0, posParam) + keyValue.Key + "=" +
                                                          keyValue.Value + separator + launcherContext.Content.Substring(posParam);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Tracer.Launch.Error("Failed to update ICA file with EUEM timestamps with Exception :" + ex.Message);
                    }

                }
            }

            // Fix for SFPE Store
            if (!string.IsNullOrEmpty(launcherContext.StoreURL) && ConfigUtils.CheckToDisableSSON(launcherContext.StoreURL))
            {
                // For a store where CheckToDisableSSON is true, UseLocalUserAndPassword and
                // EnableSSOnThruICAFile are both forced to Off. An existing key, found
                // case-insensitively, is rewritten up to its line end, and a missing one is
                // inserted before the first Address=. An existing key on the final line with no
                // line break after it is left unchanged.
                var posParamSSO = launcherContext.Content.IndexOf("UseLocalUserAndPassword=", StringComparison.OrdinalIgnoreCase);

                // update UseLocalUserAndPassword
                if (posParamSSO != -1)
                {
                    var posEol = launcherContext.Content.IndexOf(separator, posParamSSO, StringComparison.OrdinalIgnoreCase);
                    if (posEol != -1)
                    {
                        launcherContext.Content = launcherContext.Content.Substring(0, posParamSSO) + "UseLocalUserAndPassword=Off" +
                                                  launcherContext.Content.Substring(posEol);
                    }   
                }
                else
                {
                    var posAddress = launcherContext.Content.IndexOf("Address=", StringComparison.Ordinal);
                    launcherContext.Content = launcherContext.Content.Substring(0, posAddress) + "UseLocalUserAndPassword = Off" +
                                                  separator + launcherContext.Content.Substring(posAddress);
                }

                // update EnableSSOnThruICAFile
                var posParamSSOnICAFile = launcherContext.Content.IndexOf("EnableSSOnThruICAFile=", StringComparison.OrdinalIgnoreCase);
                if (posParamSSOnICAFile != -1)
                {
                    var posEol = launcherContext.Content.IndexOf(separator, posParamSSOnICAFile, StringComparison.OrdinalIgnoreCase);
                    if (posEol != -1)
                    {
                        launcherContext.Content = launcherContext.Content.Substring(0, posParamSSOnICAFile) + "EnableSSOnThruICAFile=Off" +
                                                  launcherContext.Content.Substring(posEol);
                    }
                }
                else
                {
                    var posAddress = launcherContext.Content.IndexOf("Address=", StringComparison.Ordinal);
                    launcherContext.Content = launcherContext.Content.Substring(0, posAddress) + "EnableSSOnThruICAFile = Off" +
                                                  separator + launcherContext.Content.Substring(posAddress);
                }
            }

            // launcherContext itself is also left changed: callers see the rewritten Content and
            // CmdLine.
            icaContents_ = launcherContext.Content;
        }

        /// <summary>
        /// Loops until content is returned, the launch is cancelled, or an exception other than a
        /// RetryException propagates. A RetryException keeps retrying with no cap.
        /// </summary>
        public string GetICAFileRetryLoop(IICAProvider icastore, global::LaunchUtils.IcaFetchContext icaFetchContext,
            out string url, out string originalIcaContent)
        {
            Tracer.Launch.Trace(TraceKind.Info, "GetICAFileRetryLoop: Entry");
            // Advanced only by ResourceUnavailable retries and never reset; RetryException passes
            // leave it unchanged.
            int resourceUnavailableAttempt = 1;
            url = string.Empty;
            // A zero span lets the first Sleep return at once, and a null key asks for a fresh
            // fetch. After a RetryException, the thrown object replaces this one, so its span
            // becomes the next wait and its key goes to the next GetICAFile call.
            var retryEx = new RetryException {
                retryKey = null,
                retrySpan = new TimeSpan(0),
                retryReason = null,
            };
            while (true)
            {
                Thread.Sleep(retryEx.retrySpan);
                // Checked after every wait and before every fetch. The CommsError is thrown
                // outside the try, so it leaves the loop without passing through the catch blocks.
                if (icaFetchContext.IsLaunchCancelled.Invoke())
                {
                    throw new CommsError(icastore, "Launch cancelled");
                }

                try
                {
                    if (icastore != null)
                    {
                        icastore.SetLaunchParam(icaFetchContext.StrJasonLaunchParam);
                    }

                    // Assigned on every pass to satisfy the out parameter. It receives the
                    // provider's raw text before GetChangedIcaFileWithEndIFDCD alters the returned
                    // copy, and null when icastore is null.
                    originalIcaContent = null;
                    var icaFileContents = icastore?.GetICAFile(
                        icaFetchContext.LaunchUrl, retryEx.retryKey, true, ref url,
                        icaFetchContext.IsRequestForPreLaunch,
                        icaFetchContext.TransactionId);
                    originalIcaContent = icaFileContents;
                    icaFileContents = Utils.LaunchUtility.GetChangedIcaFileWithEndIFDCD(icaFileContents);

                    if (icaFetchContext.IsRequestForPreLaunch)
                    {
                        // Add hideStatusIndicator=1 for all launches
                        var initialProgramParamPos = -1;
                        // Example: "Address=x\nInitialProgram=#App" becomes
                        // "Address=x\nHideStatusIndicator=1\nInitialProgram=#App". The first
                        // InitialProgram text anywhere is the anchor, and contents without it are
                        // returned unchanged.
                        if ((initialProgramParamPos = icaFileContents.IndexOf(ICA_PARAMETER_INITIAL_PROGRAM,
                                                          StringComparison.Ordinal)) != -1)

                        {
                            var lineSeparator = string.Empty;
                            if (icaFileContents.IndexOf("\r\n", StringComparison.Ordinal) != -1)
                            {
                                lineSeparator = "\r\n";
                            }
                            else
                            {
                                lineSeparator = "\n";
                            }

                            var updatedIcaFileContents = new StringBuilder();
                            updatedIcaFileContents.Append(icaFileContents.Substring(0, initialProgramParamPos));
                            updatedIcaFileContents.Append(ICA_PARAMETER_HIDE_STATUS_INDICATOR).Append(lineSeparator);
                            updatedIcaFileContents.Append(icaFileContents.Substring(initialProgramParamPos,
                                icaFileContents.Length - initialProgramParamPos));
                            return updatedIcaFileContents.ToString();
                        }
                    }

                    return icaFileContents;
                }
                catch (RetryException retry)
                {
                    retryEx = retry;
                    Tracer.Launch.Trace(TraceKind.Info, "GetICAFileRetryLoop: retrying due to RetryException with key: {0}, reason: {1} ", retry.retryKey, retry.retryReason);
                    // The retry reason picks the progress text: awaiting-registration and
                    // powering-on have their own messages, and any other or null reason shows the
                    // retrieving message.
                    if (retry.retryReason != null && retry.retryReason.Equals(RETRY_REASON_AWAITING_REGISTRATION, StringComparison.OrdinalIgnoreCase))
                    {
                        icaFetchContext.UpdateLaunchBox?.Invoke(icaFetchContext.LaunchId, CommonResource.LaunchProgressUI_SettingUp,
                            (uint)Progress.AwaitingRegistration, CommonResource.LaunchProgressUI_AwaitingRegistration,true);
                    }
                    else if (retry.retryReason != null && retry.retryReason.Equals(RETRY_POWERING_ON, StringComparison.OrdinalIgnoreCase))
                    {
                        icaFetchContext.UpdateLaunchBox?.Invoke(icaFetchContext.LaunchId, CommonResource.LaunchProgressUI_SettingUp,
                            (uint)Progress.PoweredOnDesktop, CommonResource.LaunchProgressUI_PoweringOnDesktop,true);
                    }
                    else
                    {
                        icaFetchContext.UpdateLaunchBox?.Invoke(icaFetchContext.LaunchId, CommonResource.LaunchProgressUI_SettingUp,
                            (uint)Progress.PoweredOnDesktop, CommonResource.LaunchProgressUI_RetrievingICAFile,true);
                    }
                }
                catch (CommsError ex) when (ex.ErrorId == "ResourceUnavailable" && resourceUnavailableAttempt < RESOURCE_UNAVAILABLE_MAX_ATTEMPTS)
                {
                    // A fresh RetryException carries the fixed two-second wait; the earlier retry
                    // object is dropped, so its key is not reused for the next fetch.
                    resourceUnavailableAttempt++;
                    Tracer.Launch.Trace(TraceKind.Info, "GetICAFileRetryLoop: retrying due to possible bogus ResourceUnavailable error");
                    Log.Write(EventLogEntryType.Warning, "Retrying application launch due to possible transient ResourceUnavailable error. Attempt {0} of {1}. Application id: {2}", resourceUnavailableAttempt, RESOURCE_UNAVAILABLE_MAX_ATTEMPTS, icaFetchContext.LaunchUrl);
                    retryEx = new RetryException();
                    retryEx.retrySpan = TimeSpan.FromSeconds(RESOURCE_UNAVAILABLE_RETRY_WAIT_SECONDS);
                }
                catch (CommsError ex)
                {
                    // Reached for any CommsError the filter above rejects. The over-limit event
                    // log entry is written whenever the counter has reached five, whatever this
                    // error's id.
                    if (resourceUnavailableAttempt >= RESOURCE_UNAVAILABLE_MAX_ATTEMPTS)
                    {
                        Log.Write(EventLogEntryType.Error, "Application launch failed due ResourceUnavailable error. Exceeded max attempts. Application id: {0}", icaFetchContext.LaunchUrl);
                    }
                    Tracer.Launch.Trace(TraceKind.Info, $"GetICAFileRetryLoop:Throwing the comms error with error ID: {ex.ErrorId},error: {ex.InnerException}, show as could not contact store: {ex.ShowAsCouldNotContactStore}");
                    throw;
                }
                catch (Exception ex)
                {
                    // Any other exception is logged and rethrown without a retry.
                    Tracer.Launch.Trace(TraceKind.Info, "GetICAFileRetryLoop: exception in {0}", ex);
                    throw;
                }

                // Reached only after a caught RetryException or ResourceUnavailable retry, since
                // every successful pass returns.
                Tracer.Launch.Trace(TraceKind.Info, "GetICAFileRetryLoop: retrying in {0}", retryEx.retrySpan);
            }

        }

        /// <summary>
        /// Keeps the caller's dictionary itself, not a copy, so later changes the caller makes show
        /// through clArguments_; a null argument is stored as is.
        /// </summary>
        public void SetCLArgsForFallback(Dictionary<string, string> args)
        {
            clArguments_ = args;
        }
    }
}
