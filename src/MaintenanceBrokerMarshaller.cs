/*
 * Converts a broker reference to and from a 4-byte id on the wire. The client side holds proxies,
 * so it writes the proxy's remote stub id. The server side looks up or creates a stub for its
 * local object and writes that stub's id. Decode reverses this: the client gets a proxy for the
 * id, and the server gets back its original implementation.
 */
using System.IO;

using dus = Ixvera.Proglibs.Dus.Dus;
using dc = Ixvera.Proglibs.Ipc2.DataConversion;

using Ixvera.Proglibs.Ipc2;

namespace Ixvera.IFace.Dmmimaintenance
{
    public static class MaintenanceBrokerMarshaller {
        /// <summary>
        /// Fixed size: only the int id is sent, never the object's state.
        /// </summary>
        public static int SizeOf(IMaintenanceBroker value) {
            // int
            return 4;
        }

        public static void Encode(BinaryWriter toSend, IMaintenanceBroker maintenanceBroker, ConnectionHandler ch, IInterfaceBrokers brokers) {
            // On the client side the value must be a proxy; a plain local object yields null here
            // and throws.
            if(!ch.IsServer) {
                IProxy proxy = (maintenanceBroker as IProxy);
                toSend.Write(proxy.StubId);
            } else {
                IStub stub = ch.GetOrCreateStub(maintenanceBroker, typeof(IMaintenanceBroker), (key, id, handler) => { return brokers.Dmmimaintenance.MakeMaintenanceBrokerStub(key, id, handler, brokers, maintenanceBroker); });
                toSend.Write(stub.Id);
            }
        }

        public static IMaintenanceBroker Decode(BinaryReader data, ConnectionHandler ch, IInterfaceBrokers brokers) {
            IMaintenanceBroker dataResult = null;
            int stubId = data.ReadInt32();
            if(!ch.IsServer) {
                dataResult = ch.GetOrCreateProxy(stubId, (id, handler) => { return brokers.Dmmimaintenance.MakeMaintenanceBrokerProxy(id, handler, brokers); }) as IMaintenanceBroker;
            } else {
                // On the server side the id must name an existing stub; the instance is pulled out
                // of it.
                IStub stub = ch.GetStub(stubId);
                dataResult = brokers.Dmmimaintenance.GetMaintenanceBrokerInstance(stub);
            }
            return dataResult;
        }
    }
}
