/*
 * Starts a connection-lease launch, or a telemetry launch, by passing the argument dictionary to
 * CCM.LaunchViaCL. A non-zero result throws CCMErrorException. When a delay between launches is
 * configured, a static mutex serializes launches across all instances. Each launch then waits
 * until that delay has passed since the previous one completed. The completion time is stamped and
 * the mutex released in finally, so this also happens after a failed launch.
 */
using Lanrora;
using Lanrora.BaseClassLibrary.CustomException;
using Lanrora.LaunchUtils.CCM;
using Lanrora.Logger;
using System;
using System.Collections.Generic;
using System.Threading;

namespace LaunchUtils.Launcher
{
    public class CLLauncher
    {
        public virtual void LaunchViaCLFile(Dictionary<string, string> launchArgs, ref long clSessionId)
        {
            Lanrora.LaunchUtils.LaunchTriggers.RegisterEventHandlerToSessionManager();

            // delay any new launch until previous launch successful and specified delay has elapsed since last one
            if (Config.DelayBetweenICALaunchs.Ticks != 0)
            {
                // TryEnter is tried first only so a trace line is written before blocking on a
                // launch already in progress.
                if (!Monitor.TryEnter(CLLaunchMutex))
                {
                    Tracer.Launch.Trace(TraceKind.Verbose, "Wait until in progress launch completes...");
                    Monitor.Enter(CLLaunchMutex);
                }

                // Example: last completion at 10:00:00.000, delay 2 s, now 10:00:01.500 gives a
                // 500 ms sleep. The sleep happens while the mutex is held, so queued launches wait
                // as well. On the first launch the MinValue start makes the result negative, so
                // there is no sleep.
                var sleepTime = LastLaunchCompleteTime + Config.DelayBetweenICALaunchs - DateTime.Now;
                if (sleepTime.Ticks > 0)
                {
                    Tracer.Launch.Trace(TraceKind.Verbose, "Sleep for {0}ms", sleepTime.TotalMilliseconds);
                    Thread.Sleep(sleepTime);
                }
            }

            try
            {
                string launchType = "Connection lease";
                // The array is sized to the dictionary count and filled in the dictionary's
                // enumeration order.
                var args = new NameValuePair[launchArgs.Count];
                int index = 0;
                foreach (KeyValuePair<string, string> kvp in launchArgs)
                {
                    // This key only changes the label used in the trace and in the exception
                    // message. It is still passed on like any other argument.
                    if (string.Equals(kvp.Key, "CL_TELEMETRY_LAUNCH"))
                    {
                        launchType = "Telemetry";
                    }
                    args[index].Name = kvp.Key;
                    args[index].Value = kvp.Value;
                    index++;
                }

                // clSessionId is passed by ref, so the caller's variable receives the session id
                // that the call sets.
                int result = CCM.LaunchViaCL(args.Length, args, ref clSessionId);

                if (result == 0)
                {
                    // A missing correlation, resource key or sync folder key is traced as empty.
                    Tracer.ConnectionLeasing.Trace(TraceKind.Verbose, $"{launchArgs.GetValueOrDefault("CL_CORRELATIONID")}:Initiated {launchType} Launch for" +
                        $"Resource Key - {launchArgs.GetValueOrDefault("CL_RESOURCEKEY")}  with " +
                        $"CL Sync Folder - {launchArgs.GetValueOrDefault("CL_CLSYNCFOLDER")} " +
                        $"and CL session id - {clSessionId.ToString()}");
                }
                else
                {
                    Tracer.ConnectionLeasing.Trace(TraceKind.Verbose | TraceKind.Error, "Launch error code: {0}", result);
                    throw new CCMErrorException(launchType + " Launch Failed", result);
                }
            }
            finally
            {
                if (Config.DelayBetweenICALaunchs.Ticks != 0)
                {
                    LastLaunchCompleteTime = DateTime.Now;
                    Monitor.Exit(CLLaunchMutex);
                }
            }
        }

        /// <summary>
        /// Static, so every CLLauncher instance shares one lock and one timestamp.
        /// </summary>
        private static readonly object CLLaunchMutex = new object();
        /// <summary>
        /// MinValue makes the first launch after start-up skip the delay.
        /// </summary>
        private static DateTime LastLaunchCompleteTime = DateTime.MinValue;
    }
}
