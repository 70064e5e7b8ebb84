/*
 * Gives access to the maintenance interface broker, which client stub constructors receive and
 * store.
 */
using Ixvera.Proglibs.Ipc2;

namespace Ixvera.IFace.Dmmimaintenance {
	public interface IInterfaceBrokers {
		InterfaceBroker Dmmimaintenance { get; }
	}
}
