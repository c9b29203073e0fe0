// Stand-in for the Ipc2 IPC library: one TCP connection carrying length-prefixed frames, with
// the stub table of the server side and the proxy table of the client side.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;

namespace Ixvera.Proglibs.Ipc2
{
    public class ConnectionHandler
    {
        private readonly TcpClient mClient;
        private readonly NetworkStream mStream;
        private readonly List<string> mModules;
        private readonly Dictionary<int, IStub> mStubs = new Dictionary<int, IStub>();
        private readonly Dictionary<(object, Type), IStub> mStubsByKey = new Dictionary<(object, Type), IStub>();
        private readonly Dictionary<int, WeakReference<IProxy>> mProxies = new Dictionary<int, WeakReference<IProxy>>();
        private int mNextStubId = 1;

        internal ConnectionHandler(TcpClient client, bool isServer, List<string> modules)
        {
            client.NoDelay = true;
            mClient = client;
            mStream = client.GetStream();
            mModules = modules;
            IsServer = isServer;
            IsConnected = true;
        }

        public bool IsServer { get; }

        public bool IsConnected { get; private set; }

        public byte GetModuleId(string name)
        {
            return (byte)mModules.IndexOf(name);
        }

        public ByteStream Allocate(int size)
        {
            return new ByteStream(new MemoryStream(size));
        }

        public void Free(ByteStream stream)
        {
            stream?.Stream.Dispose();
        }

        /// <summary>
        /// Returns the reply, or null when the connection is or goes down.
        /// </summary>
        public ByteStream Send(ByteStream request, bool waitForReply)
        {
            lock (mStream)
            {
                try
                {
                    WriteFrame(request);
                    return waitForReply ? ReadFrame() : null;
                }
                catch (Exception e) when (e is IOException || e is ObjectDisposedException)
                {
                    Close();
                    return null;
                }
            }
        }

        public void Close()
        {
            IsConnected = false;
            mClient.Close();
        }

        public IStub GetStub(int id)
        {
            mStubs.TryGetValue(id, out IStub stub);
            return stub;
        }

        public IStub GetOrCreateStub(object key, Type type, Func<object, int, ConnectionHandler, IStub> factory)
        {
            if (mStubsByKey.TryGetValue((key, type), out IStub stub))
            {
                stub.IncreaseReferenceCount();
                return stub;
            }
            stub = factory(key, mNextStubId++, this);
            mStubs[stub.Id] = stub;
            mStubsByKey[(key, type)] = stub;
            return stub;
        }

        public void DecreaseStubReferenceCount(IStub stub, int amount, Type type)
        {
            if (stub.DecreaseReferenceCount(amount) == 0)
            {
                mStubs.Remove(stub.Id);
                mStubsByKey.Remove((stub.Key, type));
            }
        }

        public IProxy GetOrCreateProxy(int stubId, Func<int, ConnectionHandler, IProxy> factory)
        {
            lock (mProxies)
            {
                if (mProxies.TryGetValue(stubId, out WeakReference<IProxy> weak) && weak.TryGetTarget(out IProxy proxy))
                {
                    proxy.IncreaseReferenceCount();
                    return proxy;
                }
                proxy = factory(stubId, this);
                mProxies[stubId] = new WeakReference<IProxy>(proxy);
                return proxy;
            }
        }

        public void RemoveProxy(int stubId)
        {
            lock (mProxies)
            {
                mProxies.Remove(stubId);
            }
        }

        /// <summary>
        /// Answers one request after another until the connection closes. Stub id 0 with module
        /// id 0 is the connect call, served by a stub made for that call only.
        /// </summary>
        internal void Serve(object instance, Func<object, int, ConnectionHandler, IStub> stubFactory)
        {
            try
            {
                while (true)
                {
                    ByteStream request = ReadFrame();
                    int stubId = request.Reader.ReadInt32();
                    byte moduleId = request.Reader.ReadByte();
                    int functionId = request.Reader.ReadInt32();
                    request.Stream.Position = 4;
                    IStub stub = (stubId == 0 && moduleId == 0) ? stubFactory(instance, 0, this) : GetStub(stubId);
                    if (stub == null)
                    {
                        break;
                    }
                    if (stub.LogCall(functionId))
                    {
                        Console.Error.WriteLine($"{mModules[moduleId]}: stub {stubId}, function {functionId}");
                    }
                    ByteStream reply = stub.Receive(request, this);
                    WriteFrame(reply);
                }
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException)
            {
                // The peer closed the connection.
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e);
            }
            finally
            {
                Close();
                mStubs.Clear();
                mStubsByKey.Clear();
            }
        }

        private void WriteFrame(ByteStream data)
        {
            mStream.Write(BitConverter.GetBytes((int)data.Stream.Length));
            mStream.Write(data.Stream.GetBuffer(), 0, (int)data.Stream.Length);
            Free(data);
        }

        private ByteStream ReadFrame()
        {
            byte[] length = new byte[4];
            mStream.ReadExactly(length);
            byte[] data = new byte[BitConverter.ToInt32(length)];
            mStream.ReadExactly(data);
            return new ByteStream(new MemoryStream(data));
        }
    }
}
