// Stand-in for the maker's Ipc2 library: the types the DMMIMAINTENANCE module's proxies and stubs
// are built on.
using System.IO;

namespace Ixvera.Proglibs.Ipc2
{
    /// <summary>
    /// Only named by the modules' "dc" aliases.
    /// </summary>
    public static class DataConversion {
    }

    /// <summary>
    /// The local side of an object that lives behind the stub StubId of the peer.
    /// </summary>
    public interface IProxy {
        int StubId { get; }
        void ReleaseReferences();
        void IncreaseReferenceCount();
    }

    /// <summary>
    /// Receives the calls made on the peer's proxies for the object Key.
    /// </summary>
    public interface IStub {
        int Id { get; }
        object Key { get; }
        ByteStream Receive(ByteStream data, ConnectionHandler ch);
        void IncreaseReferenceCount();
        int DecreaseReferenceCount(int amount);
    }

    public delegate IStub StubFactory(object key, int id, ConnectionHandler ch);
    public delegate IProxy ProxyFactory(int id, ConnectionHandler ch);

    /// <summary>
    /// A request or reply buffer: written through Writer, read through Reader.
    /// </summary>
    public class ByteStream {
        internal ByteStream(MemoryStream stream) {
            Stream = stream;
            Writer = new BinaryWriter(stream);
            Reader = new BinaryReader(stream);
        }
        internal MemoryStream Stream { get; }
        public BinaryWriter Writer { get; }
        public BinaryReader Reader { get; }
    }
}
