/*
 * Runs a console demonstration of the maintenance module in one of two roles. With "server", it
 * registers an ExampleBroker that reports VNC support only for the names listed after "server",
 * then passes each "up" or "down" line from standard input to every subscribed client until input
 * ends. With "client", it connects and, for each name, prints the VNC answer of the server object
 * the broker returns and subscribes an ExampleClient under that name. The client then waits for
 * end of input before disconnecting. Any other arguments print the usage and return 1.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ixvera.IFace.Dmmimaintenance;

// Plays the module's caller: "server [NAME...]" is a back end serving a broker, "client NAME..."
// uses it.
if(args.Length > 0 && args[0] == "server") {
    var broker = new ExampleBroker(args.Skip(1));
    MaintenanceBrokerConnector.RegisterServer(broker);
    string line;
    // ReadLine gives null at end of input, which ends serving and unregisters the broker; lines
    // other than "up" and "down" are ignored.
    while((line = Console.ReadLine()) != null) {
        if(line == "up" || line == "down") {
            broker.EngineConnectionChanged(line == "up");
        }
    }
    MaintenanceBrokerConnector.UnregisterServer();
} else if(args.Length > 1 && args[0] == "client") {
    IMaintenanceBroker broker = MaintenanceBrokerConnector.Connect();
    foreach(string name in args.Skip(1)) {
        Console.WriteLine(name + ": SupportsVncConnectionToEngine " + broker.Get(name).SupportsVncConnectionToEngine());
        broker.Subscribe(name, new ExampleClient(name));
    }
    // Keeps the connection and subscriptions alive so that change notifications keep printing
    // until input ends.
    while(Console.ReadLine() != null) {
    }
    MaintenanceBrokerConnector.Disconnect(broker);
} else {
    Console.Error.WriteLine("usage: server [NAME...] | client NAME...");
    return 1;
}
return 0;

class ExampleServer : IMaintenanceServer {
    private readonly bool mVnc;
    public ExampleServer(bool vnc) {
        mVnc = vnc;
    }
    public bool SupportsVncConnectionToEngine() {
        return mVnc;
    }
}

class ExampleBroker : IMaintenanceBroker {
    private readonly HashSet<string> mVncNames;
    private readonly List<IMaintenanceClient> mClients = new List<IMaintenanceClient>();
    public ExampleBroker(IEnumerable<string> vncNames) {
        mVncNames = new HashSet<string>(vncNames);
    }
    public IMaintenanceServer Get(string clientName) {
        Console.WriteLine("Get " + clientName);
        // A new server object is made on each call, and its answer is fixed by the names given on
        // the server's command line.
        return new ExampleServer(mVncNames.Contains(clientName));
    }
    public void Subscribe(string clientName, IMaintenanceClient client) {
        Console.WriteLine("Subscribe " + clientName);
        // The lock keeps Subscribe from changing the list while EngineConnectionChanged walks it;
        // a client subscribed during a notification waits until that loop ends.
        lock(mClients) {
            mClients.Add(client);
        }
    }
    public void EngineConnectionChanged(bool connected) {
        lock(mClients) {
            foreach(IMaintenanceClient client in mClients) {
                client.EngineConnectionChanged(connected);
            }
        }
    }
}

class ExampleClient : IMaintenanceClient {
    private readonly string mName;
    public ExampleClient(string name) {
        mName = name;
    }
    public void EngineConnectionChanged(bool connected) {
        Console.WriteLine(mName + ": EngineConnectionChanged " + connected);
    }
}
