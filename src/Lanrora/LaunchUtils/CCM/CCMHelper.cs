/*
 * Reads session and application arrays returned by the CCM enumeration calls into managed lists.
 * GetCCMICAGenericList calls one of CCM's enumerate methods through a delegate, then copies count
 * structs out of the unmanaged block. GetEnumeratedResources merges both lists, sessions first,
 * into EnumeratedResource items.
 */
using System;
using System.Collections.Generic;

namespace Lanrora.LaunchUtils.CCM {
using Lanrora.Logger;
using System.Runtime.InteropServices;

public class CCMHelper
{
	/// <summary>
	/// Matches the signatures of CCM.EnumerateSessionsList and CCM.EnumerateApplicationsList.
	/// </summary>
	public delegate int EnumerateAppsOrSessions(out ulong count, out nint ptrToArrayOfStruct);

	public static IList<T> GetCCMICAGenericList<T>(EnumerateAppsOrSessions EnumerateAppsOrSessions)
	{
		Tracer.Launch.Trace("Entering GetCCMICAGenericList to Get Applications and Desktops list");
		IList<T> items = new List<T>();
		try
		{
			nint current = IntPtr.Zero;
			ulong count = 0ul;
			int result = EnumerateAppsOrSessions(out count, out current);
			int size = Marshal.SizeOf(typeof(T));
			// A nonzero result, including int.MaxValue when the SDK was never initialized, leaves
			// the list empty.
			if (result == 0)
			{
				// Walks a contiguous native array: with count 3 and a 24-byte struct, items are
				// read at offsets 0, 24 and 48.
				for (int i = 0; i < (int)count; i++)
				{
					T item = (T)Marshal.PtrToStructure(current, typeof(T));
					current = IntPtr.Add(current, size);
					items.Add(item);
				}
			}
			else
			{
				Tracer.Launch.Trace($"Enumerate Sessions/Applications failed with error Code : {result}");
			}
		}
		catch (Exception ex)
		{
			// Items read before an exception stay in the returned list.
			Tracer.Launch.Trace($"Error while Calling Enumerate Sessions/Applications : {ex}");
		}
		return items;
	}

	public static IList<EnumeratedResource> GetEnumeratedResources()
	{
		List<EnumeratedResource> resources = new List<EnumeratedResource>();
		try
		{
			IList<CCMICASession> sessions = GetCCMICASessions();
			IList<CCMICAApplication> applications = GetCCMICAApplications();
			Tracer.Launch.Trace($"Sessions: {sessions.Count}, Apps: {applications.Count}");
			foreach (CCMICASession session in sessions)
			{
				resources.Add(new EnumeratedResource(session));
			}
			foreach (CCMICAApplication application in applications)
			{
				resources.Add(new EnumeratedResource(application));
			}
		}
		catch (Exception ex)
		{
			Tracer.Launch.Trace($"Error while getting Current Session and Apps Ids : {ex}");
		}
		return resources;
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
}
