// Stand-in for the maker's Ipc2 library: one TCP connection, with the stubs this side exports on it
// and the proxies it holds for the peer's stubs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace Ixvera.Proglibs.Ipc2
{
    /// <summary>
    /// Each frame is the payload length, a call id, whether it is a reply, then the payload. A
    /// request's payload starts with the stub id; its reply carries the same call id.
    /// </summary>
    public class ConnectionHandler {
        private readonly TcpClient mClient;
        private readonly BinaryWriter mWriter;
        private readonly List<string> mIncludes;
        private readonly Dictionary<int, TaskCompletionSource<ByteStream>> mPendingReplies = new Dictionary<int, TaskCompletionSource<ByteStream>>();
        private readonly Dictionary<int, IStub> mStubs = new Dictionary<int, IStub>();
        private readonly Dictionary<(object, Type), IStub> mStubsByKey = new Dictionary<(object, Type), IStub>();
        private readonly Dictionary<int, WeakReference<IProxy>> mProxies = new Dictionary<int, WeakReference<IProxy>>();
        private volatile bool mConnected = true;
        private int mNextStubId = 0;
        private int mNextCallId = 0;

        internal ConnectionHandler(TcpClient client, bool isServer, List<string> includes) {
            mClient = client;
            mClient.NoDelay = true;
            mWriter = new BinaryWriter(client.GetStream());
            mIncludes = includes;
            IsServer = isServer;
        }

        /// <summary>
        /// True on the side that accepted the connection.
        /// </summary>
        public bool IsServer { get; }
        public bool IsConnected => mConnected;

        public byte GetModuleId(string name) {
            return (byte)mIncludes.IndexOf(name);
        }

        public ByteStream Allocate(int size) {
            return new ByteStream(new MemoryStream(size));
        }
        public void Free(ByteStream stream) {
            stream?.Stream.Dispose();
        }

        /// <summary>
        /// Sends the request and, when waitForReply is set, returns the peer's reply ready to read,
        /// or null when the connection is lost first.
        /// </summary>
        public ByteStream Send(ByteStream request, bool waitForReply) {
            var reply = new TaskCompletionSource<ByteStream>(TaskCreationOptions.RunContinuationsAsynchronously);
            int callId;
            lock(mPendingReplies) {
                if(!mConnected) {
                    return null;
                }
                callId = ++mNextCallId;
                if(waitForReply) {
                    mPendingReplies[callId] = reply;
                }
            }
            WriteFrame(callId, false, request.Stream.ToArray());
            return waitForReply ? reply.Task.Result : null;
        }

        public IStub GetOrCreateStub(object key, Type type, StubFactory factory) {
            lock(mStubs) {
                if(mStubsByKey.TryGetValue((key, type), out IStub stub)) {
                    stub.IncreaseReferenceCount();
                    return stub;
                }
                stub = factory(key, mNextStubId++, this);
                mStubs[stub.Id] = stub;
                mStubsByKey[(key, type)] = stub;
                return stub;
            }
        }
        public IStub GetStub(int id) {
            lock(mStubs) {
                mStubs.TryGetValue(id, out IStub stub);
                return stub;
            }
        }
        public void DecreaseStubReferenceCount(IStub stub, int amount, Type type) {
            lock(mStubs) {
                if(stub.DecreaseReferenceCount(amount) == 0) {
                    mStubs.Remove(stub.Id);
                    mStubsByKey.Remove((stub.Key, type));
                }
            }
        }

        /// <summary>
        /// Proxies are held weakly, so one the caller drops is finalized and releases its stub.
        /// </summary>
        public IProxy GetOrCreateProxy(int stubId, ProxyFactory factory) {
            lock(mProxies) {
                if(mProxies.TryGetValue(stubId, out WeakReference<IProxy> entry) && entry.TryGetTarget(out IProxy proxy)) {
                    proxy.IncreaseReferenceCount();
                    return proxy;
                }
                proxy = factory(stubId, this);
                mProxies[stubId] = new WeakReference<IProxy>(proxy);
                return proxy;
            }
        }
        public void RemoveProxy(int stubId) {
            lock(mProxies) {
                mProxies.Remove(stubId);
            }
        }

        internal void Start() {
            new Thread(ReadFrames) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Closes the connection; every Send still waiting returns null.
        /// </summary>
        internal void Close() {
            List<TaskCompletionSource<ByteStream>> pending;
            lock(mPendingReplies) {
                if(!mConnected) {
                    return;
                }
                mConnected = false;
                pending = new List<TaskCompletionSource<ByteStream>>(mPendingReplies.Values);
                mPendingReplies.Clear();
            }
            mClient.Close();
            foreach(var reply in pending) {
                reply.TrySetResult(null);
            }
        }

        private void WriteFrame(int callId, bool isReply, byte[] payload) {
            try {
                lock(mWriter) {
                    mWriter.Write(payload.Length);
                    mWriter.Write(callId);
                    mWriter.Write(isReply);
                    mWriter.Write(payload);
                    mWriter.Flush();
                }
            } catch(Exception e) when(e is IOException || e is ObjectDisposedException) {
                Close();
            }
        }

        private void ReadFrames() {
            try {
                var reader = new BinaryReader(mClient.GetStream());
                while(true) {
                    int length = reader.ReadInt32();
                    int callId = reader.ReadInt32();
                    bool isReply = reader.ReadBoolean();
                    var data = new ByteStream(new MemoryStream(reader.ReadBytes(length)));
                    if(isReply) {
                        TaskCompletionSource<ByteStream> reply;
                        lock(mPendingReplies) {
                            mPendingReplies.Remove(callId, out reply);
                        }
                        reply?.TrySetResult(data);
                    } else {
                        // On a pool thread, so that the stub may call back over this connection
                        // while the peer waits for the reply.
                        ThreadPool.QueueUserWorkItem(_ => Dispatch(callId, data));
                    }
                }
            } catch(Exception e) when(e is IOException || e is ObjectDisposedException) {
                Close();
            }
        }

        private void Dispatch(int callId, ByteStream request) {
            try {
                IStub stub = GetStub(request.Reader.ReadInt32());
                ByteStream reply = stub.Receive(request, this);
                WriteFrame(callId, true, reply.Stream.ToArray());
            } catch(Exception) {
                // A stub that fails (Dus.Fatal, Dus.Assert) stops this side of the connection.
                Close();
            }
        }
    }
}
