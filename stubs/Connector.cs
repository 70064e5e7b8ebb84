// Stand-in for the maker's Ipc2 library: serves a module on a TCP port and connects to it. The port
// is read from the environment variable <NAME>_PORT (DMMIMAINTENANCE_PORT), else DefaultPort.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Ixvera.Proglibs.Ipc2
{
    public class Connector {
        public const int DefaultPort = 47190;
        private TcpListener mListener;
        private readonly List<ConnectionHandler> mConnections = new List<ConnectionHandler>();

        public string ProtocolChksum { get; private set; }

        protected void SetProtocolChksum(string chksum) {
            ProtocolChksum = chksum;
        }

        /// <summary>
        /// Listens on loopback, or on every address when allowRemote is set. Each accepted
        /// connection gets its own root stub, id 0, made by rootStubFactory with instance as key.
        /// </summary>
        protected void RegisterServerImpl(string name, bool allowRemote, Type type, object instance, StubFactory rootStubFactory, List<string> includes) {
            var listener = new TcpListener(allowRemote ? IPAddress.Any : IPAddress.Loopback, Port(name));
            listener.Start();
            mListener = listener;
            new Thread(() => {
                try {
                    while(true) {
                        var ch = new ConnectionHandler(listener.AcceptTcpClient(), true, includes);
                        ch.GetOrCreateStub(instance, type, rootStubFactory);
                        lock(mConnections) {
                            mConnections.RemoveAll(c => !c.IsConnected);
                            mConnections.Add(ch);
                        }
                        ch.Start();
                    }
                } catch(Exception e) when(e is SocketException || e is ObjectDisposedException) {
                    // The listener was stopped.
                }
            }) { IsBackground = true }.Start();
        }

        protected void UnregisterServerImpl() {
            mListener?.Stop();
            mListener = null;
            lock(mConnections) {
                foreach(var ch in mConnections) {
                    ch.Close();
                }
                mConnections.Clear();
            }
        }

        /// <summary>
        /// A null host means this machine.
        /// </summary>
        protected ConnectionHandler ConnectImpl(string name, string host, List<string> includes) {
            var ch = new ConnectionHandler(new TcpClient(host ?? "localhost", Port(name)), false, includes);
            ch.Start();
            return ch;
        }

        protected void DisconnectImpl(ConnectionHandler ch) {
            ch.Close();
        }

        private static int Port(string name) {
            string setting = Environment.GetEnvironmentVariable(name + "_PORT");
            return setting == null ? DefaultPort : int.Parse(setting);
        }
    }
}
