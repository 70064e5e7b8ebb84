/*
 * Unpacks incoming calls for a local IMaintenanceClient. Receive reads a header byte and a
 * FunctionID, then either forwards an engine connection change to the wrapped instance or releases
 * references. Counting starts at one, and remove-ref requests are passed to the connection handler
 * along with this stub and the interface type.
 */
using Ixvera.Proglibs.Ipc2;
using Dus = Ixvera.Proglibs.Dus;

namespace Ixvera.IFace.Dmmimaintenance {
	internal class MaintenanceClientStub: IStub {
		public int Id { get; }

		public object Key { get; }

		internal MaintenanceClientStub(object key, int id, ConnectionHandler ch,
			IInterfaceBrokers brokers, IMaintenanceClient instance) {
			mModuleId = ch.GetModuleId("dmmimaintenance");
			Key = key;
			Id = id;
			mConnection = ch;
			mBrokers = brokers;
			Instance = instance;
		}

		internal IMaintenanceClient Instance { get; }

		public bool LogCall(int methodId) {
			return true;
		}

		public ByteStream Receive(ByteStream data, ConnectionHandler ch) {
			ByteStream outputStream = null;
			// The leading byte is read only to move the reader forward, and its value is
			// discarded.
			ByteMarshaller.Decode(data.Reader, ch);
			var functionID = (FunctionID)IntMarshaller.Decode(data.Reader, ch);
			switch (functionID) {
				case FunctionID.MAINTENANCECLIENT__REMOVE_REF: {
					var amount = IntMarshaller.Decode(data.Reader, ch);
					DecreaseReferenceCountLocked(amount);
					outputStream = ch.Allocate(0);
					ch.Free(data);
					break;
				}
				case FunctionID.MAINTENANCECLIENT_ENGINE_CONNECTION_CHANGED: {
					var connected = BoolMarshaller.Decode(data.Reader, ch);
					// The request is freed before the callback runs, because the flag has already
					// been decoded from it.
					ch.Free(data);

					Instance.EngineConnectionChanged(connected);
					outputStream = ch.Allocate(0);
					break;
				}
				default:
					Dus.Dus.Fatal("Unsupported method: " + (int)functionID, "DUS");
					break;
			}

			return outputStream;
		}

		public void IncreaseReferenceCount() {
			mReferenceCount++;
		}

		public int DecreaseReferenceCount(int amount) {
			mReferenceCount -= amount;
			// For example, a count of 1 becomes 2 after one increase, and removing 2 returns 0,
			// while removing 3 trips this assertion.
			Dus.Dus.Assert(mReferenceCount >= 0, "Negative reference count", "DUS");
			return mReferenceCount;
		}

		private void DecreaseReferenceCountLocked(int amount) {
			mConnection.DecreaseStubReferenceCount(this, amount, typeof(IMaintenanceClient));
		}

		private readonly byte mModuleId;
		private readonly ConnectionHandler mConnection;
		private readonly IInterfaceBrokers mBrokers;

		private int mReferenceCount = 1;
	}
}
