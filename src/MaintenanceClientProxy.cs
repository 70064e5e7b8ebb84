using System;

using dus = Ixvera.Proglibs.Dus.Dus;
using dc = Ixvera.Proglibs.Ipc2.DataConversion;

using Ixvera.Proglibs.Ipc2;

namespace Ixvera.IFace.Dmmimaintenance
{
    internal class MaintenanceClientProxy:IMaintenanceClient, IProxy {
        /// <summary>
        /// Set first in ReleaseReferences, so the finalizer does not release again.
        /// </summary>
        private bool mDisposed = false;
        private ConnectionHandler mConnectionHandler;
        private readonly IInterfaceBrokers mBrokers;
        private byte mModuleId;

        public int StubId { get; }
        /// <summary>
        /// Starts at 1; each IncreaseReferenceCount adds one to the amount sent on release.
        /// </summary>
        private int mReferenceCount = 1;
        internal MaintenanceClientProxy(int stubId, ConnectionHandler connectionHandler, IInterfaceBrokers brokers) {
            this.StubId = stubId;
            mConnectionHandler = connectionHandler;
            mBrokers = brokers;
            mModuleId = mConnectionHandler.GetModuleId("dmmimaintenance");

        }
        /// <summary>
        /// Exceptions are swallowed so that none escape the finalizer thread.
        /// </summary>
        ~MaintenanceClientProxy() {
            try {
                if (!mDisposed) {
                    ReleaseReferences();
                }
            }
            catch (Exception) { }
        }
        public void ReleaseReferences() {
            this.mDisposed = true;
            // Only while connected is the 13-byte remove-ref sent; the handler entry is removed in
            // both cases.
            if(mConnectionHandler.IsConnected) {
                // allocate space and send the data
                ByteStream stream = mConnectionHandler.Allocate(13);
                // stubId
                IntMarshaller.Encode(stream.Writer, StubId, mConnectionHandler);
                // module id
                ByteMarshaller.Encode(stream.Writer, mModuleId, mConnectionHandler);
                // method id
                IntMarshaller.Encode(stream.Writer, (int)FunctionID.MAINTENANCECLIENT__REMOVE_REF, mConnectionHandler);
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
        public void EngineConnectionChanged(bool connected) {
            // 9-byte header plus the encoded size of the bool.
            int size = 9;
            size += BoolMarshaller.SizeOf(connected);
            // allocate space and send the data
            ByteStream stream = mConnectionHandler.Allocate(size);
            // convert data to bytestream
            IntMarshaller.Encode(stream.Writer, StubId, mConnectionHandler);
            // method Module Id
            ByteMarshaller.Encode(stream.Writer, mModuleId, mConnectionHandler);
            // method id
            IntMarshaller.Encode(stream.Writer, (int)FunctionID.MAINTENANCECLIENT_ENGINE_CONNECTION_CHANGED, mConnectionHandler);
            BoolMarshaller.Encode(stream.Writer, connected, mConnectionHandler);
            // send
            ByteStream response = mConnectionHandler.Send(stream, true);
            // No return value nor out parameters
            mConnectionHandler.Free(response);
            // Keeps the proxy reachable through the send, so its finalizer cannot release the stub
            // mid-call.
            GC.KeepAlive(this);
        }
    }
}
