using System;

using dus = Ixvera.Proglibs.Dus.Dus;
using dc = Ixvera.Proglibs.Ipc2.DataConversion;

using Ixvera.Proglibs.Ipc2;

namespace Ixvera.IFace.Dmmimaintenance
{
    internal class MaintenanceBrokerProxy:IMaintenanceBroker, IProxy {
        /// <summary>
        /// Set before any network work, so the finalizer skips a second release after
        /// ReleaseReferences has run.
        /// </summary>
        private bool mDisposed = false;
        private ConnectionHandler mConnectionHandler;
        private readonly IInterfaceBrokers mBrokers;
        private byte mModuleId;

        public int StubId { get; }
        /// <summary>
        /// Starts at 1 for the reference that created the proxy. After two calls to
        /// IncreaseReferenceCount, a release reports 3.
        /// </summary>
        private int mReferenceCount = 1;
        internal MaintenanceBrokerProxy(int stubId, ConnectionHandler connectionHandler, IInterfaceBrokers brokers) {
            this.StubId = stubId;
            mConnectionHandler = connectionHandler;
            mBrokers = brokers;
            mModuleId = mConnectionHandler.GetModuleId("dmmimaintenance");

        }
        /// <summary>
        /// Releases the server references if nobody called ReleaseReferences. Exceptions are
        /// swallowed because one escaping a finalizer would end the process.
        /// </summary>
        ~MaintenanceBrokerProxy() {
            try {
                if (!mDisposed) {
                    ReleaseReferences();
                }
            }
            catch (Exception) { }
        }
        public void ReleaseReferences() {
            this.mDisposed = true;
            // A 13-byte message (the 9-byte header plus the 4-byte count) goes out only while
            // connected. Either way, the proxy is removed from the handler afterwards.
            if(mConnectionHandler.IsConnected) {
                // allocate space and send the data
                ByteStream stream = mConnectionHandler.Allocate(13);
                // stubId
                IntMarshaller.Encode(stream.Writer, StubId, mConnectionHandler);
                // module id
                ByteMarshaller.Encode(stream.Writer, mModuleId, mConnectionHandler);
                // method id
                IntMarshaller.Encode(stream.Writer, (int)FunctionID.MAINTENANCEBROKER__REMOVE_REF, mConnectionHandler);
                // amount of references removed
                IntMarshaller.Encode(stream.Writer, mReferenceCount, mConnectionHandler);
                // The reply carries no data and is freed at once.
                ByteStream response = mConnectionHandler.Send(stream, true);
                mConnectionHandler.Free(response);
            }
            mConnectionHandler.RemoveProxy(StubId);
        }

        /// <summary>
        /// Locked so that concurrent increases are not lost.
        /// </summary>
        public void IncreaseReferenceCount() {
            lock(this) {
                mReferenceCount++;
            }
        }

        public ConnectionHandler GetConnectionHandler() {
            return mConnectionHandler;
        }
        // methods
        public IMaintenanceServer Get(String clientName) {
            // Header size of 9 bytes (4 stub id + 1 module id + 4 function id), plus the encoded
            // length of clientName.
            int size = 9;
            size += StringMarshaller.SizeOf(clientName);
            // allocate space and send the data
            ByteStream stream = mConnectionHandler.Allocate(size);
            // convert data to bytestream
            IntMarshaller.Encode(stream.Writer, StubId, mConnectionHandler);
            // Module Id
            ByteMarshaller.Encode(stream.Writer, mModuleId, mConnectionHandler);
            // method id
            IntMarshaller.Encode(stream.Writer, (int)FunctionID.MAINTENANCEBROKER_GET, mConnectionHandler);
            StringMarshaller.Encode(stream.Writer, clientName, mConnectionHandler);
            // send
            ByteStream response = mConnectionHandler.Send(stream, true);
            // Return parameter
            dus.Assert(response != null, "The connection was lost unexpectedly during method call but 'MaintenanceBroker.Get' has a return value or out params!");
            // The reply is a server stub id, which the marshaller turns into a
            // MaintenanceServerProxy on this side.
            IMaintenanceServer __result__value = MaintenanceServerMarshaller.Decode(response.Reader, mConnectionHandler, mBrokers);
            mConnectionHandler.Free(response);
            // Keeps this proxy reachable until the reply is decoded, so its finalizer cannot send
            // a remove-ref while the call is in flight.
            GC.KeepAlive(this);
            return __result__value;
        }

        public void Subscribe(String clientName, IMaintenanceClient client) {
            int size = 9;
            size += StringMarshaller.SizeOf(clientName);
            // The client argument adds 4 bytes for its stub id.
            size += MaintenanceClientMarshaller.SizeOf(client);
            // allocate space and send the data
            ByteStream stream = mConnectionHandler.Allocate(size);
            // convert data to bytestream
            IntMarshaller.Encode(stream.Writer, StubId, mConnectionHandler);
            // method Module Id
            ByteMarshaller.Encode(stream.Writer, mModuleId, mConnectionHandler);
            // method id
            IntMarshaller.Encode(stream.Writer, (int)FunctionID.MAINTENANCEBROKER_SUBSCRIBE, mConnectionHandler);
            StringMarshaller.Encode(stream.Writer, clientName, mConnectionHandler);
            // On this side the marshaller creates or reuses a local stub for client, which lets
            // the server call back into it.
            MaintenanceClientMarshaller.Encode(stream.Writer, client, mConnectionHandler, mBrokers);
            // send
            ByteStream response = mConnectionHandler.Send(stream, true);
            // No return value nor out parameters
            mConnectionHandler.Free(response);
            // Keeps client reachable until the send has completed.
            GC.KeepAlive(client);
            GC.KeepAlive(this);
        }
    }
}
