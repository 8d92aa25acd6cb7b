// Part of the stand-in hosts (the stand-in server and the single sign-on peer): a binding element
// that works around Mono's net.tcp listener. Its accept waits for a wake-up that a connection
// coming in at the same moment can miss; the connection then waits in the queue until the wait
// ends, which is the binding's receive time-out (the hosts' sessions need an endless one). Here the
// listener's accept waits in short turns, each of which looks at the queue again; the sessions
// keep the binding's time-outs. Mono's listener also keeps the channels it handed out in a list
// that each accept walks; a channel closing at that moment makes the accept fail and lose the
// connection it took, so the channels are taken off that list as they are handed out.
using System;
using System.Collections;
using System.Diagnostics;
using System.Reflection;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Threading.Tasks;

namespace CALBEREL.Atlas.StandIn
{
    public sealed class ShortAcceptBindingElement : BindingElement
    {
        private static readonly TimeSpan s_turn = TimeSpan.FromSeconds(1);

        /// <summary>
        /// The binding with its listeners accepting in short turns.
        /// </summary>
        public static Binding Wrap(Binding a_binding)
        {
            BindingElementCollection elements = a_binding.CreateBindingElements();
            elements.Insert(0, new ShortAcceptBindingElement());
            return new CustomBinding(elements) { OpenTimeout = a_binding.OpenTimeout, CloseTimeout = a_binding.CloseTimeout, SendTimeout = a_binding.SendTimeout, ReceiveTimeout = a_binding.ReceiveTimeout };
        }

        public override BindingElement Clone() => new ShortAcceptBindingElement();

        public override T GetProperty<T>(BindingContext a_context) => a_context.GetInnerProperty<T>();

        public override bool CanBuildChannelListener<TChannel>(BindingContext a_context) => a_context.CanBuildInnerChannelListener<TChannel>();

        public override IChannelListener<TChannel> BuildChannelListener<TChannel>(BindingContext a_context)
        {
            Binding outer = a_context.Binding;
            var inner = new CustomBinding(a_context.RemainingBindingElements) { OpenTimeout = outer.OpenTimeout, CloseTimeout = outer.CloseTimeout, SendTimeout = outer.SendTimeout, ReceiveTimeout = s_turn };
            var innerContext = new BindingContext(inner, a_context.BindingParameters, a_context.ListenUriBaseAddress, a_context.ListenUriRelativeAddress, a_context.ListenUriMode);
            return new Listener<TChannel>(innerContext.BuildInnerChannelListener<TChannel>(), outer);
        }

        private sealed class Listener<TChannel> : ChannelListenerBase<TChannel> where TChannel : class, IChannel
        {
            private readonly IChannelListener<TChannel> m_inner;
            private readonly IList m_handedOut;

            public Listener(IChannelListener<TChannel> a_inner, IDefaultCommunicationTimeouts a_timeouts)
                : base(a_timeouts)
            {
                m_inner = a_inner;
                for (object listener = a_inner; listener != null && m_handedOut == null; listener = Field(listener, "inner_listener"))
                {
                    m_handedOut = Field(listener, "accepted_channels") as IList;
                }
            }

            private static object Field(object a_object, string a_name) => a_object.GetType().GetField(a_name, BindingFlags.Instance | BindingFlags.NonPublic)?.GetValue(a_object);

            public override Uri Uri => m_inner.Uri;

            public override T GetProperty<T>() => m_inner.GetProperty<T>() ?? base.GetProperty<T>();

            protected override TChannel OnAcceptChannel(TimeSpan a_timeout)
            {
                for (var watch = Stopwatch.StartNew(); ; )
                {
                    TChannel channel = null;
                    try
                    {
                        channel = m_inner.AcceptChannel(s_turn);
                    }
                    catch (TimeoutException)
                    {
                    }
                    if (channel != null)
                    {
                        m_handedOut?.Remove(channel);
                    }
                    if (channel != null || State != CommunicationState.Opened || watch.Elapsed >= a_timeout)
                    {
                        return channel;
                    }
                }
            }

            protected override IAsyncResult OnBeginAcceptChannel(TimeSpan a_timeout, AsyncCallback a_callback, object a_state)
            {
                Task<TChannel> accept = Task.Factory.StartNew(_ => OnAcceptChannel(a_timeout), a_state, TaskCreationOptions.LongRunning);
                if (a_callback != null)
                {
                    accept.ContinueWith(a_callback.Invoke);
                }
                return accept;
            }

            protected override TChannel OnEndAcceptChannel(IAsyncResult a_result) => ((Task<TChannel>)a_result).GetAwaiter().GetResult();

            protected override bool OnWaitForChannel(TimeSpan a_timeout) => m_inner.WaitForChannel(a_timeout);

            protected override IAsyncResult OnBeginWaitForChannel(TimeSpan a_timeout, AsyncCallback a_callback, object a_state) => m_inner.BeginWaitForChannel(a_timeout, a_callback, a_state);

            protected override bool OnEndWaitForChannel(IAsyncResult a_result) => m_inner.EndWaitForChannel(a_result);

            protected override void OnOpen(TimeSpan a_timeout) => m_inner.Open(a_timeout);

            protected override IAsyncResult OnBeginOpen(TimeSpan a_timeout, AsyncCallback a_callback, object a_state) => m_inner.BeginOpen(a_timeout, a_callback, a_state);

            protected override void OnEndOpen(IAsyncResult a_result) => m_inner.EndOpen(a_result);

            protected override void OnClose(TimeSpan a_timeout) => m_inner.Close(a_timeout);

            protected override IAsyncResult OnBeginClose(TimeSpan a_timeout, AsyncCallback a_callback, object a_state) => m_inner.BeginClose(a_timeout, a_callback, a_state);

            protected override void OnEndClose(IAsyncResult a_result) => m_inner.EndClose(a_result);

            protected override void OnAbort() => m_inner.Abort();
        }
    }
}
