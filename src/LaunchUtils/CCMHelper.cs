/*
 * Collects sessions and applications through an enumeration callback that yields a count and a
 * pointer to a contiguous native array, copying each element into a managed struct.
 * GetCCMICASessions and GetCCMICAApplications pass their CCM enumerators to the generic reader.
 * GetEnumeratedResources calls them in that order and wraps both kinds in EnumeratedResource, so
 * sessions come before applications. Errors are traced rather than thrown, so callers get an empty
 * or partial list on failure.
 */
using System.Runtime.InteropServices;

using Lanrora.LaunchUtils.CCM;
using Lanrora.Logger;

namespace LaunchUtils;

public class CCMHelper
{
    /// <summary>
    /// Returns 0 on success, with count elements laid out back to back from ptrToArrayOfStruct; any
    /// other value is treated as an error code.
    /// </summary>
    public delegate int EnumerateAppsOrSessions(out ulong count, out IntPtr ptrToArrayOfStruct);

    public static IList<T> GetCCMICAGenericList<T>(EnumerateAppsOrSessions EnumerateAppsOrSessions)
    {
        Tracer.Launch.Trace("Entering GetCCMICAGenericList to Get Applications and Desktops list");

        IList<T> output = new List<T>();
        try
        {
            IntPtr ptr = IntPtr.Zero;
            ulong count = 0;

            int result = EnumerateAppsOrSessions(out count, out ptr);
            int structureSize = Marshal.SizeOf(typeof(T));

            if (result == 0)
            {
                // The count is cast to int, and a count of 0 leaves the list empty.
                for (int i = 0; i < (int)count; ++i)
                {
                    T structure = (T)Marshal.PtrToStructure(ptr, typeof(T));
                    // Steps by the marshaled size of T, so the native elements must sit at exactly
                    // that stride. With a 40-byte struct, the third element is read at ptr + 80.
                    ptr = new IntPtr(ptr.ToInt64() + structureSize);
                    output.Add(structure);
                }
            }
            else
            {
                Tracer.Launch.Trace($"Enumerate Sessions/Applications failed with error Code : {result}");
            }
        }
        catch (Exception ex)
        {
            Tracer.Launch.Trace($"Error while Calling Enumerate Sessions/Applications : {ex}");
        }
        // An exception partway through the loop still returns the elements already copied.
        return output;
    }

    public static IList<EnumeratedResource> GetEnumeratedResources()
    {
        List<EnumeratedResource> result = new();
        
        try
        {
            var sessions = GetCCMICASessions();
            var apps = GetCCMICAApplications();

            Tracer.Launch.Trace($"Sessions: {sessions.Count}, Apps: {apps.Count}");

            foreach (CCMICASession session in sessions)
                result.Add(new(session));

            foreach (CCMICAApplication app in apps)
                result.Add(new(app));
        }
        catch (Exception ex)
        {
            Tracer.Launch.Trace($"Error while getting Current Session and Apps Ids : {ex}");
        }

        return result;
    }

    public static IList<CCMICASession> GetCCMICASessions()
    {
        Tracer.Launch.Trace("Enumerating all sessions.");
        return GetCCMICAGenericList<CCMICASession>(CCM.EnumerateSessionsList);
    }

    public static IList<CCMICAApplication> GetCCMICAApplications()
    {
        Tracer.Launch.Trace("Enumerating all apps.");
        return GetCCMICAGenericList<CCMICAApplication>(CCM.EnumerateApplicationsList);
    }
}

public class EnumeratedResource
{
    public EnumeratedResource(CCMICASession icaSession)
    {
        this.SessionId = icaSession.SessionID;
        this.FriendlyName = icaSession.FriendlyName;
        this.ServerName = icaSession.ServerName;

        Tracer.PersistentICA.Trace($"EnumeratedSession: {icaSession.FriendlyName}, {icaSession.ConnectionID}, {icaSession.NonSeamlessAppTitle}, {icaSession.HRes}");
    }

    /// <summary>
    /// ServerName is not set here, so it stays null for applications.
    /// </summary>
    public EnumeratedResource(CCMICAApplication icaApp)
    {
        this.SessionId = icaApp.SessionID;
        this.FriendlyName = icaApp.FriendlyName;

        Tracer.PersistentICA.Trace($"EnumeratedApp: {icaApp.FriendlyName}, {icaApp.ApplicationID}, {icaApp.ClassName}, {icaApp.Title}");
    }

    public int SessionId { get; set; }
    public string FriendlyName { get; set; }
    public string ServerName { get; set; }

    public override string ToString()
    {
        return $"SessionId: {SessionId}, FriendlyName: {FriendlyName}, Server: {ServerName}";
    }
}
