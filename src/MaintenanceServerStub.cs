/*
 * Server-side dispatcher for one server implementation. Receive skips the module byte, reads the
 * function id and handles one of two requests. A remove-ref applies the proxy's accumulated count
 * through the connection handler. The bool query calls the wrapped instance and writes its answer
 * into a newly allocated reply. Other ids end in dus.Fatal.
 */
using dus = Ixvera.Proglibs.Dus.Dus;
using dc = Ixvera.Proglibs.Ipc2.DataConversion;

using Ixvera.Proglibs.Ipc2;

namespace Ixvera.IFace.Dmmimaintenance
{
    internal class MaintenanceServerStub : IStub {
        private readonly byte mModuleId;
        private readonly ConnectionHandler mConnection;
        private readonly IInterfaceBrokers mBrokers;
        /// <summary>
        /// Starts at 1; DecreaseReferenceCount asserts that it never drops below zero.
        /// </summary>
        private int mReferenceCount = 1;
        internal MaintenanceServerStub(object key, int id, ConnectionHandler ch, IInterfaceBrokers brokers, IMaintenanceServer instance) {
            mModuleId = ch.GetModuleId("dmmimaintenance");
            this.Key = key;
            this.Id = id;
            this.mConnection = ch;
            this.mBrokers = brokers;
            this.Instance = instance;
        }
        internal IMaintenanceServer Instance { get; }

        // IStub interface implementation:
        public int Id { get; }
        public object Key { get; }
        public bool LogCall(int methodId) {
            return true;
        }
        public ByteStream Receive(ByteStream data, ConnectionHandler ch) {
            ByteStream result = null;

            // Module Id
            ByteMarshaller.Decode(data.Reader, ch);

            // method id
            int method = IntMarshaller.Decode(data.Reader, ch);
            FunctionID function = (FunctionID)method;
            switch(function) {
                case FunctionID.MAINTENANCESERVER__REMOVE_REF: {
                    int amount = IntMarshaller.Decode(data.Reader, ch);
                    // The amount is the count the client proxy accumulated before release.
                    DecreaseReferenceCountLocked(amount);
                    // allocate space and send the data
                    result = ch.Allocate(0);
                    ch.Free(data);
                }
                break;
                case FunctionID.MAINTENANCESERVER_SUPPORTS_VNC_CONNECTION_TO_ENGINE: {
                    // The query has no arguments, so the request buffer is freed before the
                    // instance call.
                    ch.Free(data);
                    bool __result = Instance.SupportsVncConnectionToEngine();
                    int __size = 0;
                    __size += BoolMarshaller.SizeOf(__result);
                    // The reply size is just the bool's encoded size.
                    result = ch.Allocate(__size);
                    BoolMarshaller.Encode(result.Writer, __result, ch);
                }
                break;
                default:
                dus.Fatal("Unsupported method: " + method);
                break;
            }
            return result;
        }
        public void IncreaseReferenceCount() {
            mReferenceCount = mReferenceCount + 1;
        }
        /// <summary>
        /// Returns the remaining count, e.g. 3 - 3 = 0 after a proxy releases three references.
        /// </summary>
        public int DecreaseReferenceCount(int amount) {
            mReferenceCount = mReferenceCount - amount;
            dus.Assert(mReferenceCount >= 0, "Negative reference count");
            return mReferenceCount;
        }
        /// <summary>
        /// Hands the decrease to the connection handler with the interface type, not to
        /// DecreaseReferenceCount directly.
        /// </summary>
        private void DecreaseReferenceCountLocked(int amount) {
            mConnection.DecreaseStubReferenceCount(this, amount, typeof(IMaintenanceServer));
        }
    }
}
