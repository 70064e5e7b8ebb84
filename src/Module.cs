/*
 * Names the module and numbers each stub method. The stub casts a decoded integer straight to
 * FunctionID, so each value decides which method a received call runs.
 */
using Ixvera.Proglibs.Ipc2;

internal struct Defines {
	public const string ModuleName = "DMMIMAINTENANCE";
}

namespace Ixvera.IFace.Dmmimaintenance {
	/// <summary>
	/// Specifies which method on a stub to execute.
	/// </summary>
	public enum FunctionID: int {
		MAINTENANCEBROKER__CONNECT = 0,
		MAINTENANCEBROKER__REMOVE_REF = 1,
		MAINTENANCEBROKER_GET = 2,
		MAINTENANCEBROKER_SUBSCRIBE = 3,
		MAINTENANCESERVER__REMOVE_REF = 4,
		MAINTENANCESERVER_SUPPORTS_VNC_CONNECTION_TO_ENGINE = 5,
		MAINTENANCECLIENT__REMOVE_REF = 6,
		MAINTENANCECLIENT_ENGINE_CONNECTION_CHANGED = 7
	}
}
