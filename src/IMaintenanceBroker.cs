/*
 * Declares the remote broker contract: Get maps a client name to a server object, and Subscribe
 * registers a client callback object under a name.
 */
using System;

using dus = Ixvera.Proglibs.Dus.Dus;
using dc = Ixvera.Proglibs.Ipc2.DataConversion;

using Ixvera.Proglibs.Ipc2;

namespace Ixvera.IFace.Dmmimaintenance
{
    public partial interface IMaintenanceBroker {
        IMaintenanceServer Get(String clientName);
        void Subscribe(String clientName, IMaintenanceClient client);
    }
}
