using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel.Description;
using System.Threading;
using System.Threading.Tasks;
using CALBEREL.Atlas.Connection;
using CALBEREL.Atlas.Connection.WcfExtensions;
using CALBEREL.Atlas.StandIn;
using Unity;
using Xunit;
using static CALBEREL.Atlas.Tests.ConnectorTests;

namespace CALBEREL.Atlas.Tests
{
    public class CallbackTests
    {
        /// <summary>
        /// Records callback data under locks because callbacks may arrive on other threads. Running
        /// counts calls in flight, and Overlaps counts every call that started while another was
        /// still running.
        /// </summary>
        private class OrderHandler : IStandInCallback
        {
            public readonly List<int> Numbers = new List<int>();
            public readonly List<string> Tags = new List<string>();
            public int Running;
            public int Overlaps;

            public void OnOrdered(int a_number)
            {
                // Increment returns the new count, so a value above 1 means another OnOrdered is
                // still inside.
                if (Interlocked.Increment(ref Running) > 1)
                {
                    Interlocked.Increment(ref Overlaps);
                }
                // The sleep widens each call so that concurrent dispatch would show up as an
                // overlap.
                Thread.Sleep(20);
                lock (Numbers) Numbers.Add(a_number);
                Interlocked.Decrement(ref Running);
            }

            public void OnMessage(string a_text)
            {
                // Stores ATConnectionContext.Tag as seen on the callback's thread, so the test can
                // compare it with the tag the server returned.
                lock (Tags) Tags.Add(ATConnectionContext.Tag);
            }

            public void ConnectionClosingByServer(string a_disconnectReason, int a_reconnectTryInSeconds) { }
            public void ServerInfoStateFlagsChanged(ATServerInfoStateFlags a_serverInfoStateFlags) { }
        }

        [Fact]
        public async Task OrderedCallbacks_RunInSendOrder_OneAtATime_AlsoWhenTheyArriveReversed()
        {
            using (var server = StartServer())
            using (var connector = ATClientConnector.CreateWithCustomLogin<IStandInContract>(server.Address.ToString(), Login("alice", "secret"), false))
            {
                var handler = new OrderHandler();
                connector.Unity.RegisterInstance<IStandInCallback>(handler);
                connector.OpenInstantly();
                var contract = connector.Unity.Resolve<IStandInSampleContract>();

                // Sends two batches of five ordered callbacks that differ only in the flag. The
                // assertions expect 0 to 4 twice in send order with no overlap, whatever the flag
                // does.
                contract.SendOrdered(5, true);
                contract.SendOrdered(5, false);

                // The condition reads Numbers under the same lock the handler writes under. Ten
                // entries means both batches have arrived.
                Assert.True(await Eventually(() => { lock (handler.Numbers) return handler.Numbers.Count == 10; }));
                Assert.Equal(new[] { 0, 1, 2, 3, 4, 0, 1, 2, 3, 4 }, handler.Numbers);
                Assert.Equal(0, handler.Overlaps);
            }
        }

        [Fact]
        public async Task ConnectionTag_IsKnownOnBothSides()
        {
            using (var server = StartServer())
            using (var connector = ATClientConnector.CreateWithCustomLogin<IStandInContract>(server.Address.ToString(), Login("alice", "secret"), false))
            {
                var handler = new OrderHandler();
                connector.Unity.RegisterInstance<IStandInCallback>(handler);
                connector.OpenInstantly();
                var contract = connector.Unity.Resolve<IStandInSampleContract>();

                string tag = contract.GetConnectionTag();
                contract.SendMessage("tagged");

                // The tag must not be empty, otherwise an empty tag on both sides would also pass
                // the equality check.
                Assert.False(string.IsNullOrEmpty(tag));
                Assert.True(await Eventually(() => { lock (handler.Tags) return handler.Tags.Count == 1; }));
                Assert.Equal(tag, handler.Tags[0]);
            }
        }

        [Fact]
        public async Task Synchronizer_RunsPostAndSendThroughOneQueue()
        {
            var synchronizer = new ATClientConnectionSynchronizer();
            var order = new List<string>();
            var running = 0;
            var overlaps = 0;
            SendOrPostCallback work = s =>
            {
                if (Interlocked.Increment(ref running) > 1) Interlocked.Increment(ref overlaps);
                Thread.Sleep(10);
                lock (order) order.Add((string)s);
                Interlocked.Decrement(ref running);
            };

            synchronizer.Post(work, "post 1");
            // The expected order puts "send inside" before "post 2", so a Send issued from work
            // already running on the queue runs at once instead of queueing.
            synchronizer.Post(_ => synchronizer.Send(work, "send inside"), null);
            synchronizer.Post(work, "post 2");
            // Send from another thread returns only after its work has run behind the earlier
            // posts, so order is complete once the await returns.
            await Task.Run(() => synchronizer.Send(work, "send"));

            Assert.Equal(new[] { "post 1", "send inside", "post 2", "send" }, order);
            Assert.Equal(0, overlaps);
        }

        public interface ITwoWayCallback
        {
            [System.ServiceModel.OperationContract]
            int Ask();
        }

        [System.ServiceModel.ServiceContract(CallbackContract = typeof(ITwoWayCallback))]
        public interface ITwoWayContract
        {
            [System.ServiceModel.OperationContract]
            void Call();
        }

        public interface IOrderedCallback
        {
            [System.ServiceModel.OperationContract(IsOneWay = true, Name = "Ordered")]
            [ATDynamicCallbackInvokerOperationBehavior(SyncContextName = "ordered")]
            void Ordered();
        }

        [System.ServiceModel.ServiceContract(Namespace = "urn:calberel:test", Name = "Named", CallbackContract = typeof(IOrderedCallback))]
        public interface IOwnNamespaceContract
        {
            [System.ServiceModel.OperationContract]
            void Call();
        }

        private class OwnNamespaceService : IOwnNamespaceContract
        {
            public void Call() { }
        }

        [Fact]
        public void SendOrder_KnowsTheCallbackActionOfAContractWithItsOwnNamespaceAndName()
        {
            // Port 1 is never opened. The host is only built for its description, and Open is
            // never called.
            var host = new System.ServiceModel.ServiceHost(typeof(OwnNamespaceService), new Uri("net.tcp://127.0.0.1:1/"));
            host.AddServiceEndpoint(typeof(IOwnNamespaceContract), new System.ServiceModel.NetTcpBinding(), "");
            // WCF derives this action from the contract's Namespace and Name together with the
            // callback operation name, Ordered.
            string action = host.Description.Endpoints[0].Contract.Operations.Single(o => o.Name == "Ordered").Messages[0].Action;

            // Applying the behaviour fills the static lookup from callback action to the
            // SyncContextName of each callback operation.
            new ATSendOrderNumberServiceBehaviorAttribute().ApplyDispatchBehavior(host.Description, host);

            Assert.True(ATSendOrderActionToSyncContextNameLookup.TryGetSyncContextName(action, out string name), action);
            Assert.Equal("ordered", name);
        }

        [Fact]
        public void CallbackBehavior_RefusesTwoWayOperations_UnlessTold()
        {
            // Ask is a callback operation without IsOneWay, so it is request-reply.
            OperationDescription ask = ContractDescription.GetContract(typeof(ITwoWayContract)).Operations.Single(o => o.Name == "Ask");

            // With VerifyOneWay at its default, Validate throws for the two-way operation. With
            // VerifyOneWay false, the same call returns without throwing.
            Assert.Throws<ATConnectionException>(() => new ATDynamicCallbackInvokerOperationBehavior { SyncContextName = "x" }.Validate(ask));
            new ATDynamicCallbackInvokerOperationBehavior { SyncContextName = "x", VerifyOneWay = false }.Validate(ask);
        }
    }
}
