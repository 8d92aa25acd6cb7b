// Stand-in for the single sign-on peer process (UcSingleSignOn.exe): one per user, reached under
// the address that ATUcSingleSignOnHelper names. It serves IATUcSingleSignOnContract to all apps
// of the user: one lock for connecting (a wrong lock id is refused with
// ATUcSingleSignOnWrongIdException), the online/offline mode shared by the apps and told to all of
// them when it changes, the session flags, the time of the last connection try, the apps' state
// reports and the broadcast of client methods. It ends when no app was connected for a while.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.Threading;
using CALBEREL.Atlas.Connection;
using CALBEREL.Atlas.Connection.UcSingleSignOn;
using CALBEREL.Atlas.ExternalProcess.Shared;
using CALBEREL.Atlas.StandIn;

namespace CALBEREL.Atlas.UcSingleSignOn
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerSession, ConcurrencyMode = ConcurrencyMode.Multiple, UseSynchronizationContext = false)]
    public class UcSingleSignOnPeer : IATUcSingleSignOnContract
    {
        private static readonly object s_lock = new object();
        private static readonly ConcurrentDictionary<UcSingleSignOnPeer, IATUcSingleSignOnCallbackContract> s_sessions = new ConcurrentDictionary<UcSingleSignOnPeer, IATUcSingleSignOnCallbackContract>();
        private static int s_lastLockId;
        private static int s_lockId;
        private static UcSingleSignOnPeer s_lockOwner;
        private static ATAllowedConnectionMode s_mode = ATAllowedConnectionMode.Online;
        private static bool s_connectedInThisSession;
        private static DateTime s_lastConnectionTry;
        private static DateTime s_lastSession = DateTime.UtcNow;

        private readonly IATUcSingleSignOnCallbackContract m_callback;

        public UcSingleSignOnPeer()
        {
            m_callback = OperationContext.Current.GetCallbackChannel<IATUcSingleSignOnCallbackContract>();
            OperationContext.Current.Channel.Closed += (s, e) => Leave();
            OperationContext.Current.Channel.Faulted += (s, e) => Leave();
        }

        public void Initialize()
        {
            s_sessions[this] = m_callback;
        }

        public void Deinitialize() => Leave();

        public bool IsConnectionAlive() => true;

        public int Lock(TimeSpan a_wait)
        {
            lock (s_lock)
            {
                DateTime end = DateTime.UtcNow + a_wait;
                while (s_lockId != 0 && DateTime.UtcNow < end)
                {
                    Monitor.Wait(s_lock, end - DateTime.UtcNow);
                }
                if (s_lockId != 0)
                {
                    return 0;
                }
                s_lockId = ++s_lastLockId;
                s_lockOwner = this;
                return s_lockId;
            }
        }

        public void Unlock(int a_lockId)
        {
            lock (s_lock)
            {
                CheckLock(a_lockId);
                Release();
            }
        }

        public ATUcSsoSessionStateFlags GetSessionFlags(int a_lockId)
        {
            lock (s_lock)
            {
                CheckLock(a_lockId);
                var flags = ATUcSsoSessionStateFlags.None;
                if (ATClientConnectorUcSsoConfigManager.Instance.WasConnectedBeforeOnThisMachine == true)
                {
                    flags |= ATUcSsoSessionStateFlags.WasUserConnectedBefore;
                }
                if (s_connectedInThisSession)
                {
                    flags |= ATUcSsoSessionStateFlags.WasUserConnectedBeforeInThisSession;
                }
                return flags;
            }
        }

        public ATAllowedConnectionMode GetConnectionAllowed() => s_mode;

        public void SetConnectionAllowed(int a_lockId, ATAllowedConnectionMode a_mode)
        {
            lock (s_lock)
            {
                CheckLock(a_lockId);
            }
            ChangeMode(a_mode);
        }

        public void SetConnectionState(ATConnectionState a_state, string a_connectedUsername, string a_clientName, string a_errorDescription)
        {
            Console.WriteLine($"{a_clientName}: {a_state} {a_connectedUsername} {a_errorDescription}");
            if (a_state == ATConnectionState.Connected)
            {
                s_connectedInThisSession = true;
                ATClientConnectorUcSsoConfigManager.Instance.WasConnectedBeforeOnThisMachine = true;
            }
        }

        public long GetTimeOfLastConnectionTryInSeconds(int a_lockId)
        {
            lock (s_lock)
            {
                CheckLock(a_lockId);
                return (long)(DateTime.UtcNow - s_lastConnectionTry).TotalSeconds;
            }
        }

        public void SetConnectionTryTime(int a_lockId)
        {
            lock (s_lock)
            {
                CheckLock(a_lockId);
                s_lastConnectionTry = DateTime.UtcNow;
            }
        }

        public void SwitchToOnlineOrOfflineMode(bool a_isOnline) => ChangeMode(a_isOnline ? ATAllowedConnectionMode.Online : ATAllowedConnectionMode.Offline);

        /// <summary>
        /// Runs the method on every app. Mono matches the answer of a callback to another session
        /// only within a call of that session, so there the other apps answer only within a short
        /// wait, else their result says why not.
        /// </summary>
        public List<ATUcSingleSignOnMethodResult> ExecuteMethodOnAllClients(ATUcSingleSignOnMethodParam a_param)
        {
            var results = new List<ATUcSingleSignOnMethodResult>();
            foreach (KeyValuePair<UcSingleSignOnPeer, IATUcSingleSignOnCallbackContract> session in s_sessions.ToArray())
            {
                try
                {
                    if (session.Key != this)
                    {
                        ((IContextChannel)session.Value).OperationTimeout = TimeSpan.FromSeconds(2);
                    }
                    results.Add(session.Value.ExecuteMethod(a_param) ?? new ATUcSingleSignOnMethodResult { MethodId = a_param.MethodId });
                }
                catch (Exception ex)
                {
                    results.Add(new ATUcSingleSignOnMethodResult { MethodId = a_param.MethodId, Result = false, ErrorMessage = ex.Message });
                }
            }
            return results;
        }

        public void ShowConnectionSettings()
        {
            Console.WriteLine("The connection settings would be shown.");
        }

        private void ChangeMode(ATAllowedConnectionMode a_mode)
        {
            s_mode = a_mode;
            foreach (KeyValuePair<UcSingleSignOnPeer, IATUcSingleSignOnCallbackContract> session in s_sessions.ToArray())
            {
                try
                {
                    session.Value.IsConnectionAllowedByUserChanged(a_mode);
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"The mode change did not reach an app: {ex.Message}");
                }
            }
        }

        private void CheckLock(int a_lockId)
        {
            if (a_lockId == 0 || a_lockId != s_lockId)
            {
                throw new ATUcSingleSignOnWrongIdException();
            }
        }

        private void Leave()
        {
            s_sessions.TryRemove(this, out _);
            s_lastSession = DateTime.UtcNow;
            lock (s_lock)
            {
                if (s_lockOwner == this)
                {
                    Release();
                }
            }
        }

        private static void Release()
        {
            s_lockId = 0;
            s_lockOwner = null;
            Monitor.PulseAll(s_lock);
        }

        /// <summary>
        /// Serves until no app was connected for a_idleExit.
        /// </summary>
        public static void Serve(TimeSpan a_idleExit)
        {
            Uri address = ATExternalProcessHelper.CreateAddress(ATUcSingleSignOnHelper.CreateUcSingleSignOnAddressName());
            var host = new ServiceHost(typeof(UcSingleSignOnPeer));
            host.Description.Behaviors.Find<ServiceDebugBehavior>().IncludeExceptionDetailInFaults = true;
            host.AddServiceEndpoint(typeof(IATUcSingleSignOnContract), ShortAcceptBindingElement.Wrap(ATExternalProcessHelper.CreateBinding()), address);
            host.Open();
            Console.WriteLine($"Serving on {address}");
            while (!s_sessions.IsEmpty || DateTime.UtcNow - s_lastSession < a_idleExit)
            {
                Thread.Sleep(500);
            }
            // Listeners first: aborting Mono's host while a TCP accept is pending ends the process
            // with an exception.
            foreach (ChannelDispatcherBase dispatcher in host.ChannelDispatchers)
            {
                ((ChannelDispatcher)dispatcher).Listener.Close();
            }
            host.Abort();
        }

        public static void Run(string[] a_args)
        {
            int idleSeconds = a_args.Length == 2 && a_args[0] == "--idle-exit" ? int.Parse(a_args[1]) : 30;
            Serve(TimeSpan.FromSeconds(idleSeconds));
        }
    }

    public static class Program
    {
        /// <summary>
        /// Bundled with the runtime, the peer looks for its libraries in the working folder; they
        /// are beside the executable.
        /// </summary>
        public static int Main(string[] a_args)
        {
            string folder = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);
            AppDomain.CurrentDomain.AssemblyResolve += (s, e) =>
            {
                string path = Path.Combine(folder, new AssemblyName(e.Name).Name + ".dll");
                return File.Exists(path) ? Assembly.LoadFrom(path) : null;
            };
            Run(a_args);
            return 0;
        }

        // Compiled only once the folder is known.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void Run(string[] a_args) => UcSingleSignOnPeer.Run(a_args);
    }
}
