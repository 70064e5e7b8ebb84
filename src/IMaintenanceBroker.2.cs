using Ixvera.Proglibs.Ipc2;

namespace Ixvera.IFace.Dmmimaintenance {
	public interface IMaintenanceBroker {
		/// <summary>
		/// Returns the server handle for the named client.
		/// </summary>
		IMaintenanceServer Get(string clientName);
		void Subscribe(string clientName, IMaintenanceClient client);
	}
}
