/*
 * Converts a server object reference to and from a 4-byte id. The client side writes the id of its
 * MaintenanceServerProxy and decodes ids into such proxies. The server side creates or reuses a
 * stub for its local object when encoding. When decoding, it looks up the existing stub and
 * returns the wrapped instance.
 */
using System.IO;

using dus = Ixvera.Proglibs.Dus.Dus;
using dc = Ixvera.Proglibs.Ipc2.DataConversion;

using Ixvera.Proglibs.Ipc2;

namespace Ixvera.IFace.Dmmimaintenance
{
    public static class MaintenanceServerMarshaller {
        public static int SizeOf(IMaintenanceServer value) {
            // int
            return 4;
        }

        public static void Encode(BinaryWriter toSend, IMaintenanceServer maintenanceServer, ConnectionHandler ch, IInterfaceBrokers brokers) {
            // On the client side the value must be a proxy; a local object yields null and throws.
            if(!ch.IsServer) {
                IProxy proxy = (maintenanceServer as IProxy);
                toSend.Write(proxy.StubId);
            } else {
                // Server side: the stub is created on first use, and its id goes on the wire.
                IStub stub = ch.GetOrCreateStub(maintenanceServer, typeof(IMaintenanceServer), (key, id, handler) => { return brokers.Dmmimaintenance.MakeMaintenanceServerStub(key, id, handler, brokers, maintenanceServer); });
                toSend.Write(stub.Id);
            }
        }

        public static IMaintenanceServer Decode(BinaryReader data, ConnectionHandler ch, IInterfaceBrokers brokers) {
            IMaintenanceServer dataResult = null;
            int stubId = data.ReadInt32();
            if(!ch.IsServer) {
                dataResult = ch.GetOrCreateProxy(stubId, (id, handler) => { return brokers.Dmmimaintenance.MakeMaintenanceServerProxy(id, handler, brokers); }) as IMaintenanceServer;
            } else {
                // Server side: the id must name a stub already registered on this connection.
                IStub stub = ch.GetStub(stubId);
                dataResult = brokers.Dmmimaintenance.GetMaintenanceServerInstance(stub);
            }
            return dataResult;
        }
    }
}
