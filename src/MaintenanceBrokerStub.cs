/*
 * Server-side dispatcher for one broker implementation. Receive starts reading at the module byte,
 * which it skips, then reads the function id. It then does one of three things: answers the
 * connect handshake with its own id and version, applies a remote reference release, or unpacks
 * arguments, calls the wrapped instance and packs the result into a newly allocated buffer. The
 * reference count changes only by way of the connection handler.
 */
using System;

using dus = Ixvera.Proglibs.Dus.Dus;
using dc = Ixvera.Proglibs.Ipc2.DataConversion;

using Ixvera.Proglibs.Ipc2;

namespace Ixvera.IFace.Dmmimaintenance
{
    internal class MaintenanceBrokerStub : IStub {
        private readonly byte mModuleId;
        private readonly ConnectionHandler mConnection;
        private readonly IInterfaceBrokers mBrokers;
        /// <summary>
        /// Returned on connect; the connector asserts it equals its own CLIENT_VERSION.
        /// </summary>
        private const string SERVER_VERSION = "19.0.0";
        private int mReferenceCount = 1;
        internal MaintenanceBrokerStub(object key, int id, ConnectionHandler ch, IInterfaceBrokers brokers, IMaintenanceBroker instance) {
            mModuleId = ch.GetModuleId("dmmimaintenance");
            this.Key = key;
            this.Id = id;
            this.mConnection = ch;
            this.mBrokers = brokers;
            this.Instance = instance;
        }
        internal IMaintenanceBroker Instance { get; }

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
                // The handshake reply is this broker encoded as a 4-byte stub id, followed by the
                // version string.
                case FunctionID.MAINTENANCEBROKER__CONNECT: {
                    int size = 0;

                    size += MaintenanceBrokerMarshaller.SizeOf(Instance);
                    size += StringMarshaller.SizeOf(SERVER_VERSION);
                    // allocate space and send the data
                    result = ch.Allocate(size);
                    // The request has no arguments, so its buffer can be freed before the reply is
                    // written.
                    ch.Free(data);

                    MaintenanceBrokerMarshaller.Encode(result.Writer, Instance, ch, mBrokers);
                    StringMarshaller.Encode(result.Writer, SERVER_VERSION, ch);
                }
                break;
                case FunctionID.MAINTENANCEBROKER__REMOVE_REF: {
                    int amount = IntMarshaller.Decode(data.Reader, ch);
                    // The amount is the count the proxy accumulated, e.g. 3 after two increases.
                    DecreaseReferenceCountLocked(amount);
                    // allocate space and send the data
                    result = ch.Allocate(0);
                    ch.Free(data);
                }
                break;
                case FunctionID.MAINTENANCEBROKER_GET: {
                    string clientName = StringMarshaller.Decode(data.Reader, ch);
                    // The argument is read out before the request buffer is freed; the buffer is
                    // not held during the instance call.
                    ch.Free(data);
                    IMaintenanceServer __Get_result = Instance.Get(clientName);
                    int __Get_size = 0;
                    // The reply is just the 4-byte id of a stub for the returned server object.
                    __Get_size += MaintenanceServerMarshaller.SizeOf(__Get_result);
                    result = ch.Allocate(__Get_size);
                    MaintenanceServerMarshaller.Encode(result.Writer, __Get_result, ch, mBrokers);
                }
                break;
                case FunctionID.MAINTENANCEBROKER_SUBSCRIBE: {
                    string clientName = StringMarshaller.Decode(data.Reader, ch);
                    // On the server side this yields a MaintenanceClientProxy, through which the
                    // implementation can call the subscriber back.
                    IMaintenanceClient client = MaintenanceClientMarshaller.Decode(data.Reader, ch, mBrokers);
                    ch.Free(data);
                    Instance.Subscribe(clientName, client);
                    int __Subscribe_size = 0;
                    // Subscribe has no result, so the reply is zero bytes.
                    result = ch.Allocate(__Subscribe_size);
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
        /// Subtracts the amount and returns what remains. The assertion catches releasing more than
        /// was counted, e.g. 1 - 2 = -1.
        /// </summary>
        public int DecreaseReferenceCount(int amount) {
            mReferenceCount = mReferenceCount - amount;
            dus.Assert(mReferenceCount >= 0, "Negative reference count");
            return mReferenceCount;
        }
        /// <summary>
        /// Routes the decrease through the connection handler with the interface type, instead of
        /// calling DecreaseReferenceCount directly.
        /// </summary>
        private void DecreaseReferenceCountLocked(int amount) {
            mConnection.DecreaseStubReferenceCount(this, amount, typeof(IMaintenanceBroker));
        }
    }
}
