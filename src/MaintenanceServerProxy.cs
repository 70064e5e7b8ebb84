using System;

using dus = Ixvera.Proglibs.Dus.Dus;
using dc = Ixvera.Proglibs.Ipc2.DataConversion;

using Ixvera.Proglibs.Ipc2;

namespace Ixvera.IFace.Dmmimaintenance
{
    internal class MaintenanceServerProxy:IMaintenanceServer, IProxy {
        /// <summary>
        /// Marks that release has happened, so the finalizer skips it.
        /// </summary>
        private bool mDisposed = false;
        private ConnectionHandler mConnectionHandler;
        private readonly IInterfaceBrokers mBrokers;
        private byte mModuleId;

        public int StubId { get; }
        /// <summary>
        /// Starts at 1; after one IncreaseReferenceCount, release reports 2.
        /// </summary>
        private int mReferenceCount = 1;
        internal MaintenanceServerProxy(int stubId, ConnectionHandler connectionHandler, IInterfaceBrokers brokers) {
            this.StubId = stubId;
            mConnectionHandler = connectionHandler;
            mBrokers = brokers;
            mModuleId = mConnectionHandler.GetModuleId("dmmimaintenance");

        }
        /// <summary>
        /// Last-chance release; errors are swallowed because the finalizer must not throw.
        /// </summary>
        ~MaintenanceServerProxy() {
            try {
                if (!mDisposed) {
                    ReleaseReferences();
                }
            }
            catch (Exception) { }
        }
        public void ReleaseReferences() {
            this.mDisposed = true;
            // When disconnected the message is skipped, but the proxy is still removed from the
            // handler.
            if(mConnectionHandler.IsConnected) {
                // allocate space and send the data
                ByteStream stream = mConnectionHandler.Allocate(13);
                // stubId
                IntMarshaller.Encode(stream.Writer, StubId, mConnectionHandler);
                // module id
                ByteMarshaller.Encode(stream.Writer, mModuleId, mConnectionHandler);
                // method id
                IntMarshaller.Encode(stream.Writer, (int)FunctionID.MAINTENANCESERVER__REMOVE_REF, mConnectionHandler);
                // amount of references removed
                IntMarshaller.Encode(stream.Writer, mReferenceCount, mConnectionHandler);
                ByteStream response = mConnectionHandler.Send(stream, true);
                mConnectionHandler.Free(response);
            }
            mConnectionHandler.RemoveProxy(StubId);
        }

        public void IncreaseReferenceCount() {
            lock(this) {
                mReferenceCount++;
            }
        }
        // methods
        public bool SupportsVncConnectionToEngine() {
            // Header only: 4 stub id + 1 module id + 4 function id, with no arguments.
            int size = 9;
            // allocate space and send the data
            ByteStream stream = mConnectionHandler.Allocate(size);
            // convert data to bytestream
            IntMarshaller.Encode(stream.Writer, StubId, mConnectionHandler);
            // Module Id
            ByteMarshaller.Encode(stream.Writer, mModuleId, mConnectionHandler);
            // method id
            IntMarshaller.Encode(stream.Writer, (int)FunctionID.MAINTENANCESERVER_SUPPORTS_VNC_CONNECTION_TO_ENGINE, mConnectionHandler);
            // send
            ByteStream response = mConnectionHandler.Send(stream, true);
            // Return parameter
            dus.Assert(response != null, "The connection was lost unexpectedly during method call but 'MaintenanceServer.SupportsVncConnectionToEngine' has a return value or out params!");
            // Reading the bool requires a reply; the assertion above stops a lost connection from
            // reaching a null reader.
            bool __result__value = BoolMarshaller.Decode(response.Reader, mConnectionHandler);
            mConnectionHandler.Free(response);
            // Keeps the proxy alive until the result is read, so a finalizer cannot release the
            // stub during the call.
            GC.KeepAlive(this);
            return __result__value;
        }
    }
}
