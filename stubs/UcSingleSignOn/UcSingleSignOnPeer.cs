// Stand-in for the single sign-on peer process (UcSingleSignOn.exe): one per user, reached under
// the address that ATUcSingleSignOnHelper names. It serves IATUcSingleSignOnContract to all apps
// of the user: one lock for connecting (a wrong lock id is refused with
// ATUcSingleSignOnWrongIdException), the online/offline mode shared by the apps and told to all of
// them when it changes, the session flags, the time of the last connection try, the apps' state
// reports and the broadcast of client methods. An app that has gone is dropped and its lock freed.
// It ends when no app was connected for a while.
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
using System.Threading.Tasks;
using System.Xml;
using CALBEREL.Atlas.Connection;
using CALBEREL.Atlas.Connection.UcSingleSignOn;
using CALBEREL.Atlas.ExternalProcess.Shared;
using CALBEREL.Atlas.StandIn;

namespace CALBEREL.Atlas.UcSingleSignOn
{
    /// <summary>
    /// The peer's side of IATUcSingleSignOnContract, with the same messages. Mono's service reads
    /// the answer to a two-way callback from the channel where the app's own calls arrive, and
    /// mixes the two; within a call of the app, that app's messages wait until the call ends. So
    /// the peer takes ExecuteMethodOnAllClients one-way and answers it later with the message
    /// ExecuteMethodOnAllClientsResponse, sends ExecuteMethod one-way, and takes the app's
    /// answer, the message ExecuteMethodResponse, as a call of the app.
    /// </summary>
    [ServiceContract(Name = nameof(IATUcSingleSignOnContract), SessionMode = SessionMode.Required, CallbackContract = typeof(IPeerCallback))]
    public interface IPeerContract
    {
        [OperationContract] void Initialize();
        [OperationContract] void Deinitialize();
        [OperationContract] bool IsConnectionAlive();
        [OperationContract] int Lock(TimeSpan a_wait);
        [OperationContract] void Unlock(int a_lockId);
        [OperationContract] ATUcSsoSessionStateFlags GetSessionFlags(int a_lockId);
        [OperationContract] ATAllowedConnectionMode GetConnectionAllowed();
        [OperationContract] void SetConnectionAllowed(int a_lockId, ATAllowedConnectionMode a_mode);
        [OperationContract] void SetConnectionState(ATConnectionState a_state, string a_connectedUsername, string a_clientName, string a_errorDescription);
        [OperationContract] long GetTimeOfLastConnectionTryInSeconds(int a_lockId);
        [OperationContract] void SetConnectionTryTime(int a_lockId);
        [OperationContract] void SwitchToOnlineOrOfflineMode(bool a_isOnline);
        [OperationContract(IsOneWay = true)] void ExecuteMethodOnAllClients(ATUcSingleSignOnMethodParam a_param);
        [OperationContract] void ShowConnectionSettings();
        [OperationContract(IsOneWay = true)] void ExecuteMethodResponse(ATUcSingleSignOnMethodResult ExecuteMethodResult);
    }

    public interface IPeerCallback
    {
        [OperationContract(IsOneWay = true)]
        void IsConnectionAllowedByUserChanged(ATAllowedConnectionMode a_connectionAllowedStateNew);

        [OperationContract(IsOneWay = true)]
        void ExecuteMethod(ATUcSingleSignOnMethodParam a_param);

        [OperationContract(IsOneWay = true)]
        void ExecuteMethodOnAllClientsResponse(List<ATUcSingleSignOnMethodResult> ExecuteMethodOnAllClientsResult);
    }

    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerSession, ConcurrencyMode = ConcurrencyMode.Multiple, UseSynchronizationContext = false)]
    public class UcSingleSignOnPeer : IPeerContract
    {
        private static readonly object s_lock = new object();
        private static readonly ConcurrentDictionary<UcSingleSignOnPeer, IPeerCallback> s_sessions = new ConcurrentDictionary<UcSingleSignOnPeer, IPeerCallback>();
        private static int s_lastLockId;
        private static int s_lockId;
        private static UcSingleSignOnPeer s_lockOwner;
        private static ATAllowedConnectionMode s_mode = ATAllowedConnectionMode.Online;
        private static bool s_connectedInThisSession;
        private static DateTime s_lastConnectionTry;
        private static DateTime s_lastSession = DateTime.UtcNow;

        private readonly IPeerCallback m_callback;
        private DateTime m_lastCall = DateTime.UtcNow;
        private readonly ConcurrentQueue<TaskCompletionSource<ATUcSingleSignOnMethodResult>> m_answers = new ConcurrentQueue<TaskCompletionSource<ATUcSingleSignOnMethodResult>>();

        public UcSingleSignOnPeer()
        {
            m_callback = OperationContext.Current.GetCallbackChannel<IPeerCallback>();
            OperationContext.Current.Channel.Closed += (s, e) => Leave();
            OperationContext.Current.Channel.Faulted += (s, e) => Leave();
        }

        public void Initialize()
        {
            s_sessions[this] = m_callback;
        }

        public void Deinitialize() => Leave();

        /// <summary>
        /// Each app asks every 10 s (its keep-alive). Mono raises neither Closed nor Faulted for
        /// an app that went away, so an app silent for three of those is taken as gone.
        /// </summary>
        public bool IsConnectionAlive()
        {
            m_lastCall = DateTime.UtcNow;
            return true;
        }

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
                if (ATClientConnectorUcSsoConfigManager.Instance.WasConnectedBeforeOnThisMachine)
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
        /// Runs the method on every app, and answers the request with their results once all have
        /// answered; an app that does not answer within 20 s is reported so.
        /// </summary>
        public void ExecuteMethodOnAllClients(ATUcSingleSignOnMethodParam a_param)
        {
            UniqueId request = OperationContext.Current.IncomingMessageHeaders.MessageId;
            var answers = new List<Task<ATUcSingleSignOnMethodResult>>();
            foreach (KeyValuePair<UcSingleSignOnPeer, IPeerCallback> session in s_sessions.ToArray())
            {
                var answer = new TaskCompletionSource<ATUcSingleSignOnMethodResult>();
                session.Key.m_answers.Enqueue(answer);
                answers.Add(answer.Task);
                try
                {
                    session.Value.ExecuteMethod(a_param);
                }
                catch (Exception ex)
                {
                    session.Key.Leave();
                    answer.TrySetResult(new ATUcSingleSignOnMethodResult { MethodId = a_param.MethodId, ErrorMessage = ex.Message });
                }
            }
            Task.Run(() =>
            {
                List<ATUcSingleSignOnMethodResult> results = answers
                    .Select(a => a.Wait(TimeSpan.FromSeconds(20)) ? a.Result : new ATUcSingleSignOnMethodResult { MethodId = a_param.MethodId, ErrorMessage = "The app did not answer." })
                    .ToList();
                using (new OperationContextScope((IContextChannel)m_callback))
                {
                    OperationContext.Current.OutgoingMessageHeaders.RelatesTo = request;
                    m_callback.ExecuteMethodOnAllClientsResponse(results);
                }
            });
        }

        /// <summary>
        /// An app's answer to ExecuteMethod; an app answers its callbacks in the order they came.
        /// </summary>
        public void ExecuteMethodResponse(ATUcSingleSignOnMethodResult ExecuteMethodResult)
        {
            if (m_answers.TryDequeue(out TaskCompletionSource<ATUcSingleSignOnMethodResult> answer))
            {
                answer.TrySetResult(ExecuteMethodResult);
            }
        }

        public void ShowConnectionSettings()
        {
            Console.WriteLine("The connection settings would be shown.");
        }

        private void ChangeMode(ATAllowedConnectionMode a_mode)
        {
            s_mode = a_mode;
            foreach (KeyValuePair<UcSingleSignOnPeer, IPeerCallback> session in s_sessions.ToArray())
            {
                try
                {
                    session.Value.IsConnectionAllowedByUserChanged(a_mode);
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"The mode change did not reach an app, which is dropped: {ex.Message}");
                    session.Key.Leave();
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
            host.AddServiceEndpoint(typeof(IPeerContract), ShortAcceptBindingElement.Wrap(ATExternalProcessHelper.CreateBinding()), address);
            host.Open();
            Console.WriteLine($"Serving on {address}");
            while (!s_sessions.IsEmpty || DateTime.UtcNow - s_lastSession < a_idleExit)
            {
                foreach (UcSingleSignOnPeer session in s_sessions.Keys.Where(s => DateTime.UtcNow - s.m_lastCall > TimeSpan.FromSeconds(30)))
                {
                    Console.WriteLine("An app that no longer asks is dropped.");
                    session.Leave();
                }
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
