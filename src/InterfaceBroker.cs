/*
 * Factory that the connector and marshallers call to build proxies and stubs for the three remote
 * interfaces, and to get the wrapped object back out of a stub. InterfaceBrokers bundles one such
 * factory under Dmmimaintenance. That bundle is passed into every proxy and stub, so objects they
 * receive or return are built with the same factory. The methods are virtual, so an
 * IInterfaceBrokers implementation could hand out a subclass that overrides them.
 */
using dus = Ixvera.Proglibs.Dus.Dus;
using dc = Ixvera.Proglibs.Ipc2.DataConversion;

using Ixvera.Proglibs.Ipc2;

namespace Ixvera.IFace.Dmmimaintenance
{
    public class InterfaceBroker {
        public virtual IProxy MakeMaintenanceBrokerProxy(int id, ConnectionHandler ch, IInterfaceBrokers brokers) {
             return new MaintenanceBrokerProxy(id, ch, brokers);
        }

        public virtual IStub MakeMaintenanceBrokerStub(object key, int id, ConnectionHandler ch, IInterfaceBrokers brokers, IMaintenanceBroker instance) {
             return new MaintenanceBrokerStub(key, id, ch, brokers, instance);
        }

        /// <summary>
        /// The as-cast yields null for a stub of another type, so the member access then throws;
        /// callers must pass a MaintenanceBrokerStub.
        /// </summary>
        public virtual IMaintenanceBroker GetMaintenanceBrokerInstance(IStub stub) {
             return (stub as MaintenanceBrokerStub).Instance;
        }

        public virtual IProxy MakeMaintenanceServerProxy(int id, ConnectionHandler ch, IInterfaceBrokers brokers) {
             return new MaintenanceServerProxy(id, ch, brokers);
        }

        public virtual IStub MakeMaintenanceServerStub(object key, int id, ConnectionHandler ch, IInterfaceBrokers brokers, IMaintenanceServer instance) {
             return new MaintenanceServerStub(key, id, ch, brokers, instance);
        }

        /// <summary>
        /// Same precondition as above: the stub must be a MaintenanceServerStub.
        /// </summary>
        public virtual IMaintenanceServer GetMaintenanceServerInstance(IStub stub) {
             return (stub as MaintenanceServerStub).Instance;
        }

        public virtual IProxy MakeMaintenanceClientProxy(int id, ConnectionHandler ch, IInterfaceBrokers brokers) {
             return new MaintenanceClientProxy(id, ch, brokers);
        }

        public virtual IStub MakeMaintenanceClientStub(object key, int id, ConnectionHandler ch, IInterfaceBrokers brokers, IMaintenanceClient instance) {
             return new MaintenanceClientStub(key, id, ch, brokers, instance);
        }

        /// <summary>
        /// Same precondition: the stub must be a MaintenanceClientStub.
        /// </summary>
        public virtual IMaintenanceClient GetMaintenanceClientInstance(IStub stub) {
             return (stub as MaintenanceClientStub).Instance;
        }
    }

    public class InterfaceBrokers:IInterfaceBrokers {
        public InterfaceBrokers() {
            // Created once per bundle and never replaced, since the property has no setter.
            this.Dmmimaintenance = new InterfaceBroker();
        }
        public InterfaceBroker Dmmimaintenance { get; }
    }
}
