/*
 * Checks for, and ends, processes named "UcSingleSignOn", but only those in the same Windows
 * session as the current process, so processes in other sessions are left alone. Both public
 * methods catch any failure and log it at information level, and IsRunning reports such a failure
 * as null rather than false. Errors on a single process, such as one exiting during the scan, are
 * skipped so the rest of the list is still checked.
 */
using System;
using System.Diagnostics;
using CALBEREL.Atlas.Log;

namespace CALBEREL.Atlas.Connection.UcSingleSignOn
{
	internal static class ATUcSingleSignOnProcessObserver
	{
		/// <summary>
		/// Returns null if the state of the ucsso process could not be determined
		/// </summary>
		public static bool? IsRunning()
		{
			try
			{
				int sessionId = GetCurrentProcessSessionId();
				return IsAnyProcessRunning(sessionId, "UcSingleSignOn");
			}
			catch (Exception e)
			{
				AtlasCltLog.Connection.TRACE(e, null, ATLogEventType.Information);
				return null;
			}
		}

		public static void KillIfExist()
		{
			try
			{
				int sessionId = GetCurrentProcessSessionId();
				KillAllProcessByName(sessionId, "UcSingleSignOn");
			}
			catch (Exception e)
			{
				AtlasCltLog.Connection.TRACE(e, null, ATLogEventType.Information);
			}
		}

		private static int GetCurrentProcessSessionId()
		{
			using (var process = Process.GetCurrentProcess())
			{
				return process.SessionId;
			}
		}

		private static bool IsAnyProcessRunning(int a_sessionId, string a_name)
		{
			bool ret = false;
			var processes = Process.GetProcessesByName(a_name);
			foreach (var process in processes)
			{
				// Each Process returned by GetProcessesByName holds a handle, so each one is
				// disposed after it is checked.
				using (process)
				{
					try
					{
						// A process listed by name may already have exited, so HasExited is
						// checked as well as the session.
						if (process.SessionId == a_sessionId && !process.HasExited)
						{
							ret = true;
						}
					}
					catch { continue; }
				}
			}

			return ret;
		}

		private static void KillAllProcessByName(int a_sessionId, string a_name)
		{
			var processes = Process.GetProcessesByName(a_name);
			foreach (var process in processes)
			{
				using (process)
				{
					try
					{
						// Every process in the session is killed, whether or not it has exited; a
						// failure on one is ignored and the loop moves to the next.
						if (process.SessionId == a_sessionId)
						{
							process.Kill();
						}
					}
					catch { continue; }
				}
			}
		}
	}
}
