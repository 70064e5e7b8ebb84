/*
 * Tests the maintenance module within one process: each test registers a local Broker through
 * MaintenanceBrokerConnector and connects to it as a client. The tests check answers passed
 * through proxies, errors after unregistering or disconnecting, a callback made while the caller
 * still waits for its reply, which broker makes each proxy and stub on each side, and that
 * releasing or dropping a proxy removes its stub on the server. Dispose unregisters after each
 * test so that the next test can register again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using Ixvera.IFace.Dmmimaintenance;
using Ixvera.Proglibs.Ipc2;
using Xunit;

// MaintenanceBrokerConnector keeps one static connector per process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Ixvera.IFace.Dmmimaintenance.Tests
{
    public class MaintenanceTests : IDisposable {
        private class Server : IMaintenanceServer {
            public bool Vnc;
            public bool SupportsVncConnectionToEngine() { return Vnc; }
        }

        private class Broker : IMaintenanceBroker {
            /// <summary>
            /// One shared instance, so repeated Gets of "alice" return the same object; any other
            /// name gets a new Server whose Vnc is false.
            /// </summary>
            public readonly Server Alice = new Server { Vnc = true };
            /// <summary>
            /// Holds what Subscribe received, so a test can call the subscriber from the server
            /// side.
            /// </summary>
            public IMaintenanceClient Client;
            public IMaintenanceServer Get(string clientName) {
                return clientName == "alice" ? Alice : new Server();
            }
            public void Subscribe(string clientName, IMaintenanceClient client) {
                Client = client;
                // Calls back while the client still waits for Subscribe's reply.
                client.EngineConnectionChanged(true);
            }
        }

        private class Client : IMaintenanceClient {
            public readonly List<bool> Changes = new List<bool>();
            public void EngineConnectionChanged(bool connected) {
                // Calls may come from a thread other than the test's, so appends are locked.
                lock(Changes) {
                    Changes.Add(connected);
                }
            }
        }

        /// <summary>
        /// Records every proxy and stub it makes, with the connection it was made on.
        /// </summary>
        private class RecordingBroker : InterfaceBroker {
            /// <summary>
            /// Kept in creation order for one side, so tests can index it; for example, Made[0] is
            /// the broker stub made when the connection is accepted.
            /// </summary>
            public readonly List<(object made, ConnectionHandler ch)> Made = new List<(object, ConnectionHandler)>();
            /// <summary>
            /// Returns its argument so that each override below stays one expression.
            /// </summary>
            private T Record<T>(T made, ConnectionHandler ch) {
                lock(Made) {
                    Made.Add((made, ch));
                }
                return made;
            }
            public override IProxy MakeMaintenanceBrokerProxy(int id, ConnectionHandler ch, IInterfaceBrokers brokers) { return Record(base.MakeMaintenanceBrokerProxy(id, ch, brokers), ch); }
            public override IStub MakeMaintenanceBrokerStub(object key, int id, ConnectionHandler ch, IInterfaceBrokers brokers, IMaintenanceBroker instance) { return Record(base.MakeMaintenanceBrokerStub(key, id, ch, brokers, instance), ch); }
            public override IProxy MakeMaintenanceServerProxy(int id, ConnectionHandler ch, IInterfaceBrokers brokers) { return Record(base.MakeMaintenanceServerProxy(id, ch, brokers), ch); }
            public override IStub MakeMaintenanceServerStub(object key, int id, ConnectionHandler ch, IInterfaceBrokers brokers, IMaintenanceServer instance) { return Record(base.MakeMaintenanceServerStub(key, id, ch, brokers, instance), ch); }
            public override IProxy MakeMaintenanceClientProxy(int id, ConnectionHandler ch, IInterfaceBrokers brokers) { return Record(base.MakeMaintenanceClientProxy(id, ch, brokers), ch); }
            public override IStub MakeMaintenanceClientStub(object key, int id, ConnectionHandler ch, IInterfaceBrokers brokers, IMaintenanceClient instance) { return Record(base.MakeMaintenanceClientStub(key, id, ch, brokers, instance), ch); }
            /// <summary>
            /// Type names in creation order, compared whole in OwnBrokersMakeEveryProxyAndStub.
            /// </summary>
            public string[] MadeNames() {
                lock(Made) {
                    return Made.Select(m => m.made.GetType().Name).ToArray();
                }
            }
        }

        private class RecordingBrokers : IInterfaceBrokers {
            public readonly RecordingBroker Broker = new RecordingBroker();
            /// <summary>
            /// Hands this module's make calls on that side to the recording broker.
            /// </summary>
            InterfaceBroker IInterfaceBrokers.Dmmimaintenance => Broker;
        }

        private readonly Broker mBroker = new Broker();

        /// <summary>
        /// Runs after every test, including those that have already unregistered.
        /// </summary>
        public void Dispose() {
            MaintenanceBrokerConnector.UnregisterServer();
        }

        [Fact]
        public void ServesUntilUnregistered() {
            MaintenanceBrokerConnector.RegisterServer(mBroker, true);
            IMaintenanceBroker broker = MaintenanceBrokerConnector.Connect("localhost");
            IMaintenanceServer server = broker.Get("alice");
            Assert.True(server.SupportsVncConnectionToEngine());

            MaintenanceBrokerConnector.UnregisterServer();
            // Once unregistered, a proxy obtained earlier fails with a lost-connection error
            // rather than answering.
            var lost = Assert.Throws<InvalidOperationException>(() => server.SupportsVncConnectionToEngine());
            Assert.Contains("connection was lost", lost.Message);
            // Nothing listens any more, so a new connection is refused.
            Assert.Throws<SocketException>(() => MaintenanceBrokerConnector.Connect());
        }

        [Fact]
        public void GetAnswersWhatTheServerObjectAnswers() {
            MaintenanceBrokerConnector.RegisterServer(mBroker);
            IMaintenanceBroker broker = MaintenanceBrokerConnector.Connect();
            Assert.True(broker.Get("alice").SupportsVncConnectionToEngine());
            Assert.False(broker.Get("bob").SupportsVncConnectionToEngine());
            MaintenanceBrokerConnector.Disconnect(broker);
        }

        [Fact]
        public void CallAfterDisconnectFailsWithConnectionLost() {
            MaintenanceBrokerConnector.RegisterServer(mBroker);
            IMaintenanceBroker broker = MaintenanceBrokerConnector.Connect();
            MaintenanceBrokerConnector.Disconnect(broker);
            // Disconnecting on the client side alone is enough to make the broker proxy unusable.
            var lost = Assert.Throws<InvalidOperationException>(() => broker.Get("alice"));
            Assert.Contains("connection was lost", lost.Message);
        }

        [Fact]
        public void SubscribedClientReceivesEngineConnectionChanges() {
            MaintenanceBrokerConnector.RegisterServer(mBroker);
            IMaintenanceBroker broker = MaintenanceBrokerConnector.Connect();
            var client = new Client();
            broker.Subscribe("alice", client);
            mBroker.Client.EngineConnectionChanged(false);
            // Subscribe's own callback gives true before Subscribe returns, and the server-side
            // call then adds false, so no waiting is needed before the check.
            Assert.Equal(new[] { true, false }, client.Changes);
            MaintenanceBrokerConnector.Disconnect(broker);
        }

        [Fact]
        public void OwnBrokersMakeEveryProxyAndStub() {
            var serverBrokers = new RecordingBrokers();
            var clientBrokers = new RecordingBrokers();
            MaintenanceBrokerConnector.RegisterServerUsingBrokers(mBroker, serverBrokers);
            IMaintenanceBroker broker = MaintenanceBrokerConnector.ConnectUsingBrokers(clientBrokers);
            broker.Get("alice").SupportsVncConnectionToEngine();
            broker.Subscribe("alice", new Client());

            // Server side: the broker stub made on accept, a server stub when Get returns alice,
            // and a proxy for the client passed to Subscribe. The client side mirrors this: the
            // broker proxy made on connect, the server proxy made by Get, and a stub for the local
            // Client.
            Assert.Equal(new[] { "MaintenanceBrokerStub", "MaintenanceServerStub", "MaintenanceClientProxy" }, serverBrokers.Broker.MadeNames());
            Assert.Equal(new[] { "MaintenanceBrokerProxy", "MaintenanceServerProxy", "MaintenanceClientStub" }, clientBrokers.Broker.MadeNames());
            MaintenanceBrokerConnector.Disconnect(broker);
        }

        /// <summary>
        /// Kept out of line so that the proxy is referenced only in this frame and can be collected
        /// once it returns.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void GetAndDrop(IMaintenanceBroker broker) {
            broker.Get("alice").SupportsVncConnectionToEngine();
        }

        [Fact]
        public void ReleasedProxiesDropTheirStub() {
            var serverBrokers = new RecordingBrokers();
            MaintenanceBrokerConnector.RegisterServerUsingBrokers(mBroker, serverBrokers);
            IMaintenanceBroker broker = MaintenanceBrokerConnector.Connect();

            // Two Gets of one object: one stub counted twice, one proxy counted twice.
            IMaintenanceServer first = broker.Get("alice");
            Assert.Same(first, broker.Get("alice"));
            // Made[1] is alice's server stub made by the first Get; ch is the server side of the
            // connection.
            var (stub, ch) = serverBrokers.Broker.Made[1];
            Assert.Same(stub, ch.GetStub(((IStub)stub).Id));
            ((IProxy)first).ReleaseReferences();
            // One ReleaseReferences gives up both counts, and the stub is gone afterwards.
            Assert.Null(ch.GetStub(((IStub)stub).Id));

            // A dropped proxy is finalized and releases the stub made for it.
            GetAndDrop(broker);
            // The earlier stub was removed, so this Get made a new one, Made[2].
            var (dropped, _) = serverBrokers.Broker.Made[2];
            GC.Collect();
            // Lets the dropped proxy's finalizer run before the stub is checked.
            GC.WaitForPendingFinalizers();
            Assert.Null(ch.GetStub(((IStub)dropped).Id));
            MaintenanceBrokerConnector.Disconnect(broker);
        }
    }
}
