/*
 * Converts a subscriber client reference to and from a 4-byte id. The roles are reversed from the
 * broker and server marshallers because client objects live on the client side. There the
 * marshaller registers a stub for the local object and writes its id. On the server side it writes
 * or decodes the id of a MaintenanceClientProxy.
 */
using System.IO;

using dus = Ixvera.Proglibs.Dus.Dus;
using dc = Ixvera.Proglibs.Ipc2.DataConversion;

using Ixvera.Proglibs.Ipc2;

namespace Ixvera.IFace.Dmmimaintenance
{
    public static class MaintenanceClientMarshaller {
        public static int SizeOf(IMaintenanceClient value) {
            // int
            return 4;
        }

        public static void Encode(BinaryWriter toSend, IMaintenanceClient maintenanceClient, ConnectionHandler ch, IInterfaceBrokers brokers) {
            // Server side: the value must be a client proxy received earlier; any other object
            // yields null and throws.
            if(ch.IsServer) {
                IProxy proxy = (maintenanceClient as IProxy);
                toSend.Write(proxy.StubId);
            } else {
                // Client side: the local callback object is wrapped in a stub so the server can
                // call it.
                IStub stub = ch.GetOrCreateStub(maintenanceClient, typeof(IMaintenanceClient), (key, id, handler) => { return brokers.Dmmimaintenance.MakeMaintenanceClientStub(key, id, handler, brokers, maintenanceClient); });
                toSend.Write(stub.Id);
            }
        }

        public static IMaintenanceClient Decode(BinaryReader data, ConnectionHandler ch, IInterfaceBrokers brokers) {
            IMaintenanceClient dataResult = null;
            int stubId = data.ReadInt32();
            // Server side: decoding creates or reuses a proxy that forwards calls back to the
            // client.
            if(ch.IsServer) {
                dataResult = ch.GetOrCreateProxy(stubId, (id, handler) => { return brokers.Dmmimaintenance.MakeMaintenanceClientProxy(id, handler, brokers); }) as IMaintenanceClient;
            } else {
                IStub stub = ch.GetStub(stubId);
                dataResult = brokers.Dmmimaintenance.GetMaintenanceClientInstance(stub);
            }
            return dataResult;
        }
    }
}
