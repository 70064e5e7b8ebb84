/*
 * Static entry points for both ends. A server process calls RegisterServer with its broker
 * implementation; this registers a factory that wraps the implementation in a
 * MaintenanceBrokerStub for each connection. A client calls Connect, which opens a
 * ConnectionHandler and sends a connect request. It then decodes the reply into a broker proxy and
 * checks the server's version string. All calls share the single sInstance connector, and
 * Disconnect expects the proxy that Connect returned.
 */
using System.Collections.Generic;

using dus = Ixvera.Proglibs.Dus.Dus;
using dc = Ixvera.Proglibs.Ipc2.DataConversion;

using Ixvera.Proglibs.Ipc2;

namespace Ixvera.IFace.Dmmimaintenance
{
    public class MaintenanceBrokerConnector : Connector {
        /// <summary>
        /// Must equal the stub's SERVER_VERSION exactly, or Connect fails its assertion.
        /// </summary>
        private const string CLIENT_VERSION = "19.0.0";

        /// <summary>
        /// Overloads without allowRemote pass false; those without brokers build a fresh
        /// InterfaceBrokers.
        /// </summary>
        public static void RegisterServer(IMaintenanceBroker instance) {
            RegisterServerUsingBrokers(instance, false, new InterfaceBrokers());
        }
        public static void RegisterServer(IMaintenanceBroker instance, bool allowRemote) {
            RegisterServerUsingBrokers(instance, allowRemote, new InterfaceBrokers());
        }
        public static void RegisterServerUsingBrokers(IMaintenanceBroker instance, IInterfaceBrokers brokers) {
            RegisterServerUsingBrokers(instance, false, brokers);
        }
        public static void RegisterServerUsingBrokers(IMaintenanceBroker instance, bool allowRemote, IInterfaceBrokers brokers) {
            sInstance.SetProtocolChksum("29A7DB096E4D023B2691755F2CC11B1B");
            var includes = new List<string>();
            includes.Add("dmmimaintenance");
            // The lambda captures instance and brokers, so every stub created for a connection
            // wraps the same implementation. The module name matches the one Connect sends and the
            // one proxies and stubs look up with GetModuleId.
            sInstance.RegisterServerImpl("DMMIMAINTENANCE", allowRemote, typeof(IMaintenanceBroker), instance, (key, id, ch) => { return brokers.Dmmimaintenance.MakeMaintenanceBrokerStub(key, id, ch, brokers, instance); }, includes);
        }
        public static void UnregisterServer() {
            sInstance.UnregisterServerImpl();
        }

        public static IMaintenanceBroker Connect() {
            return ConnectUsingBrokers(null, new InterfaceBrokers());
        }
        public static IMaintenanceBroker Connect(string host) {
            return ConnectUsingBrokers(host, new InterfaceBrokers());
        }

        public static IMaintenanceBroker ConnectUsingBrokers(IInterfaceBrokers brokers) {
            return ConnectUsingBrokers(null, brokers);
        }
        public static IMaintenanceBroker ConnectUsingBrokers(string host, IInterfaceBrokers brokers) {
            var includes = new List<string>();
            includes.Add("dmmimaintenance");
            ConnectionHandler ch = sInstance.ConnectImpl("DMMIMAINTENANCE", host, includes);
            // 9 bytes: a 4-byte stub id, a 1-byte module id and a 4-byte function id. Here the
            // stub id and module id are written as zero, unlike later calls, which use a proxy's
            // values.
            ByteStream stream = ch.Allocate(9);

            IntMarshaller.Encode(stream.Writer, 0, ch);
            ByteMarshaller.Encode(stream.Writer, 0, ch);
            IntMarshaller.Encode(stream.Writer, (int)FunctionID.MAINTENANCEBROKER__CONNECT, ch);

            ByteStream result = ch.Send(stream, true);

            // The reply holds the broker's stub id, then the version string, in the order
            // MaintenanceBrokerStub writes them. Decoding the id creates the client-side broker
            // proxy.
            IMaintenanceBroker ret = MaintenanceBrokerMarshaller.Decode(result.Reader, ch, brokers);
            string describedVersion = StringMarshaller.Decode(result.Reader, ch);
            ch.Free(result);
            // An exact string comparison, so 19.0.0 against 19.0.1 fails even though only the last
            // part differs.
            dus.Assert(describedVersion == CLIENT_VERSION, "Server version differs from client version (" + describedVersion + " != " + CLIENT_VERSION + ")");

            return ret;
        }

        public static void Disconnect(IMaintenanceBroker connectorProxy) {
            // Any object other than a MaintenanceBrokerProxy makes the as-cast yield null, and the
            // call throws.
            sInstance.DisconnectImpl((connectorProxy as MaintenanceBrokerProxy).GetConnectionHandler());
        }

        private static MaintenanceBrokerConnector sInstance = new MaintenanceBrokerConnector();
    }
}
