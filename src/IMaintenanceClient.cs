/*
 * Callback that the client stub invokes when it decodes an engine connection change.
 */
using Ixvera.Proglibs.Ipc2;

namespace Ixvera.IFace.Dmmimaintenance {
	public interface IMaintenanceClient {
		void EngineConnectionChanged(bool connected);
	}
}
