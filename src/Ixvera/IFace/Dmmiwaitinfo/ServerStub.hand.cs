/*
 * Server-side receiver that passes incoming requests to the registered IServer instance. Receive
 * reads the module ID and function ID and dispatches on the function. A connect request returns a
 * reference to the instance plus the server version. A remove-reference request lowers the count
 * through the connection. A get request calls the instance and marshals its result. Each handled
 * case frees the request buffer and returns a reply buffer sized to what it writes.
 */
using System;
using Ixvera.Proglibs.Dus;
using Ixvera.Proglibs.Ipc2;

namespace Ixvera.IFace.Dmmiwaitinfo
{
    internal class ServerStub : IStub
    {
        private const string SERVER_VERSION = "18.0.0";
        /// <summary>
        /// Starts at 1, and DecreaseReferenceCount asserts that it never goes below zero.
        /// </summary>
        private int mReferenceCount = 1;
        private readonly byte mModuleId;
        private readonly ConnectionHandler mConnection;
        private readonly IInterfaceBrokers mBrokers;

        internal ServerStub(object key, int id, ConnectionHandler ch, IInterfaceBrokers brokers, IServer instance)
        {
            mModuleId = ch.GetModuleId("dmmiwaitinfo");

            Key = key;
            Id = id;
            mConnection = ch;
            Instance = instance;
            mBrokers = brokers;
        }

        internal IServer Instance { get; }

        public int Id { get; }

        public Object Key { get; }

        public bool LogCall(int methodId)
        {
            return true;
        }

        public ByteStream Receive(ByteStream data, ConnectionHandler ch)
        {
            ByteStream result = default(ByteStream);
            byte moduleId = ByteMarshaller.Decode(data.Reader, ch);
            int functionId = IntMarshaller.Decode(data.Reader, ch);
            switch ((FunctionID)functionId)
            {
                case FunctionID.SERVER__CONNECT:
                    {
                        int bufferSize = 0;
                        // The 4-byte reference plus the string's encoded size, which equals what
                        // the two Encode calls below write.
                        bufferSize += ServerMarshaller.SizeOf(Instance);
                        bufferSize += StringMarshaller.SizeOf(SERVER_VERSION);
                        result = ch.Allocate(bufferSize);
                        // Freed once the reply is allocated, because nothing more is read from the
                        // request.
                        ch.Free(data);
                        ServerMarshaller.Encode(result.Writer, this.Instance, ch, mBrokers);
                        StringMarshaller.Encode(result.Writer, SERVER_VERSION, ch);
                    }
                    break;
                case FunctionID.SERVER__REMOVE_REF:
                    {
                        // The proxy's accumulated count, for example 3 after two
                        // IncreaseReferenceCount calls on a proxy that started at 1.
                        int ref_count = IntMarshaller.Decode(data.Reader, ch);
                        DecreaseReferenceCountLocked(ref_count);
                        // An empty reply, which the client frees without reading.
                        result = ch.Allocate(0);
                        ch.Free(data);
                    }
                    break;
                case FunctionID.SERVER_GET:
                    {
                        // Freed before the call because SERVER_GET carries no arguments.
                        ch.Free(data);

                        Ixvera.IFace.Dmmi.IWaitInfoServer waitInfoServer = this.Instance.Get();

                        int bufferSize = 0;
                        bufferSize += Ixvera.IFace.Dmmi.WaitInfoServerMarshaller.SizeOf(waitInfoServer);
                        result = ch.Allocate(bufferSize);
                        Ixvera.IFace.Dmmi.WaitInfoServerMarshaller.Encode(result.Writer, waitInfoServer, ch, mBrokers);
                    }
                    break;
                default:
                    Dus.Fatal($@"Unsupported method: {functionId}");
                    break;
            }

            return result;
        }

        public void IncreaseReferenceCount()
        {
            ++mReferenceCount;
        }

        /// <summary>
        /// Returns the remaining count. For example, 3 minus an amount of 3 gives 0, and any result
        /// below zero fails the assertion.
        /// </summary>
        public int DecreaseReferenceCount(int amount)
        {
            mReferenceCount -= amount;
            Dus.Assert(mReferenceCount >= 0, "Negative reference count");
            return mReferenceCount;
        }

        /// <summary>
        /// Hands the stub, the amount and the interface type to the connection instead of changing
        /// mReferenceCount here.
        /// </summary>
        private void DecreaseReferenceCountLocked(int amount)
        {
            mConnection.DecreaseStubReferenceCount(this, amount, typeof(IServer));
        }
    }
}
