/*
 * Declares the remote server contract, a single query that returns a bool.
 */
using dus = Ixvera.Proglibs.Dus.Dus;
using dc = Ixvera.Proglibs.Ipc2.DataConversion;

using Ixvera.Proglibs.Ipc2;

namespace Ixvera.IFace.Dmmimaintenance
{
    public partial interface IMaintenanceServer {
        bool SupportsVncConnectionToEngine();
    }
}
