// Stand-in for the Dmmi interface module: IWaitInfoServer references with their broker,
// marshaller, proxy and stub, and nothing more.
using System.IO;
using Ixvera.Proglibs.Dus;
using Ixvera.Proglibs.Ipc2;

namespace Ixvera.IFace.Dmmi
{
    public interface IWaitInfoServer
    {
    }

    public interface IInterfaceBrokers
    {
        InterfaceBroker Dmmi { get; }
    }

    public class InterfaceBroker
    {
        public virtual IProxy MakeWaitInfoServerProxy(int id, ConnectionHandler ch, IInterfaceBrokers brokers)
        {
            return new WaitInfoServerProxy(id, ch);
        }

        public virtual IStub MakeWaitInfoServerStub(object key, int id, ConnectionHandler ch, IInterfaceBrokers brokers, IWaitInfoServer instance)
        {
            return new WaitInfoServerStub(key, id, instance);
        }

        public virtual IWaitInfoServer GetWaitInfoServerInstance(IStub stub)
        {
            return (stub as WaitInfoServerStub).Instance;
        }
    }

    public static class WaitInfoServerMarshaller
    {
        public static int SizeOf(IWaitInfoServer value)
        {
            return 4;
        }

        public static void Encode(BinaryWriter toSend, IWaitInfoServer value, ConnectionHandler ch, IInterfaceBrokers brokers)
        {
            if (!ch.IsServer)
            {
                toSend.Write((value as IProxy).StubId);
            }
            else
            {
                toSend.Write(ch.GetOrCreateStub(value, typeof(IWaitInfoServer), (key, id, handler) => brokers.Dmmi.MakeWaitInfoServerStub(key, id, handler, brokers, value)).Id);
            }
        }

        public static IWaitInfoServer Decode(BinaryReader data, ConnectionHandler ch, IInterfaceBrokers brokers)
        {
            int stubId = data.ReadInt32();
            if (!ch.IsServer)
            {
                return ch.GetOrCreateProxy(stubId, (i, handler) => brokers.Dmmi.MakeWaitInfoServerProxy(i, handler, brokers)) as IWaitInfoServer;
            }
            return brokers.Dmmi.GetWaitInfoServerInstance(ch.GetStub(stubId));
        }
    }

    class WaitInfoServerProxy : IWaitInfoServer, IProxy
    {
        private readonly ConnectionHandler mConnectionHandler;
        private int mReferenceCount = 1;

        internal WaitInfoServerProxy(int stubId, ConnectionHandler ch)
        {
            StubId = stubId;
            mConnectionHandler = ch;
        }

        public int StubId { get; }

        public void IncreaseReferenceCount()
        {
            lock (this)
            {
                ++mReferenceCount;
            }
        }

        /// <summary>
        /// Sends function 1 (remove-ref) with all references this proxy holds.
        /// </summary>
        public void ReleaseReferences()
        {
            if (mConnectionHandler.IsConnected)
            {
                ByteStream toSend = mConnectionHandler.Allocate(13);
                IntMarshaller.Encode(toSend.Writer, StubId, mConnectionHandler);
                ByteMarshaller.Encode(toSend.Writer, mConnectionHandler.GetModuleId("dmmi"), mConnectionHandler);
                IntMarshaller.Encode(toSend.Writer, 1, mConnectionHandler);
                IntMarshaller.Encode(toSend.Writer, mReferenceCount, mConnectionHandler);
                mConnectionHandler.Free(mConnectionHandler.Send(toSend, true));
            }
            mConnectionHandler.RemoveProxy(StubId);
        }
    }

    class WaitInfoServerStub : IStub
    {
        private int mReferenceCount = 1;

        internal WaitInfoServerStub(object key, int id, IWaitInfoServer instance)
        {
            Key = key;
            Id = id;
            Instance = instance;
        }

        internal IWaitInfoServer Instance { get; }

        public int Id { get; }

        public object Key { get; }

        public bool LogCall(int methodId)
        {
            return true;
        }

        public ByteStream Receive(ByteStream data, ConnectionHandler ch)
        {
            ByteMarshaller.Decode(data.Reader, ch);
            int functionId = IntMarshaller.Decode(data.Reader, ch);
            if (functionId != 1)
            {
                Dus.Fatal($@"Unsupported method: {functionId}");
            }
            ch.DecreaseStubReferenceCount(this, IntMarshaller.Decode(data.Reader, ch), typeof(IWaitInfoServer));
            ch.Free(data);
            return ch.Allocate(0);
        }

        public void IncreaseReferenceCount()
        {
            ++mReferenceCount;
        }

        public int DecreaseReferenceCount(int amount)
        {
            mReferenceCount -= amount;
            return mReferenceCount;
        }
    }
}
