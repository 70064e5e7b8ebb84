using Ixvera.Proglibs.Ipc2;

namespace Ixvera.IFace.Dmmimaintenance {
	public interface IMaintenanceServer {
		/// <summary>
		/// Reports whether the print engine can be reached over VNC.
		/// </summary>
		bool SupportsVncConnectionToEngine();
	}
}
