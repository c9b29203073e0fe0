using System;
using Ixvera.Proglibs.Dus;
using Ixvera.Proglibs.Ipc2;

namespace Ixvera.IFace.Dmmiwaitinfo
{
    class ServerProxy : IServer, IProxy
    {
        public int StubId { get; }
        private bool mDisposed = false;
        private ConnectionHandler mConnectionHandler;
        /// <summary>
        /// Starts at 1, and each IncreaseReferenceCount adds one. The whole total is returned in a
        /// single SERVER__REMOVE_REF message.
        /// </summary>
        private int mReferenceCount = 1;
        private readonly IInterfaceBrokers mBrokers;
        private byte mModuleId;

        internal ServerProxy(int stubId, ConnectionHandler connectionHandler, IInterfaceBrokers brokers)
        {
            StubId = stubId;
            mConnectionHandler = connectionHandler;
            mBrokers = brokers;
            // Looked up once by module name and sent as the second field of every request.
            mModuleId = mConnectionHandler.GetModuleId("dmmiwaitinfo");
        }

        ~ServerProxy()
        {
            // Exceptions are swallowed because an exception escaping a finalizer would end the
            // process.
            try
            {
                if (!mDisposed)
                {
                    ReleaseReferences();
                }
            }
            catch (Exception)
            {
              
            }
        }

        public void ReleaseReferences()
        {
            // Set first so the finalizer does not release a second time.
            mDisposed = true;

            // When disconnected no message is sent, but the proxy is still removed from the
            // connection.
            if (mConnectionHandler.IsConnected)
            {
                // 13 bytes: the 9-byte header plus the 4-byte reference count.
                int messageSize = 13;
                ByteStream toSend = mConnectionHandler.Allocate(messageSize);
                IntMarshaller.Encode(toSend.Writer, StubId, mConnectionHandler);
                ByteMarshaller.Encode(toSend.Writer, mModuleId, mConnectionHandler);
                IntMarshaller.Encode(toSend.Writer, (int)FunctionID.SERVER__REMOVE_REF, mConnectionHandler);
                IntMarshaller.Encode(toSend.Writer, mReferenceCount, mConnectionHandler);
                ByteStream toRecv = mConnectionHandler.Send(toSend, true);
                mConnectionHandler.Free(toRecv);
            }
            mConnectionHandler.RemoveProxy(StubId);
        }

        public void IncreaseReferenceCount()
        {
            lock (this)
            {
                ++mReferenceCount;
            }
        }

        public ConnectionHandler GetConnectionHandler()
        {
            return mConnectionHandler;
        }

        public Ixvera.IFace.Dmmi.IWaitInfoServer Get()
        {
            int messageSize = 9;
            ByteStream toSend = mConnectionHandler.Allocate(messageSize);
            IntMarshaller.Encode(toSend.Writer, StubId, mConnectionHandler);
            ByteMarshaller.Encode(toSend.Writer, mModuleId, mConnectionHandler);
            IntMarshaller.Encode(toSend.Writer, (int)FunctionID.SERVER_GET, mConnectionHandler);
            ByteStream toRecv = mConnectionHandler.Send(toSend, true);
            // A null reply means the connection dropped, and a result cannot be produced without
            // it.
            Dus.Assert((toRecv != null), "The connection was lost unexpectedly during method call but 'Server.Get' has a return value or out params!");
            Ixvera.IFace.Dmmi.IWaitInfoServer result = Ixvera.IFace.Dmmi.WaitInfoServerMarshaller.Decode(toRecv.Reader, mConnectionHandler, mBrokers);
            mConnectionHandler.Free(toRecv);

            // Keeps the proxy reachable until the reply is decoded, so its finalizer cannot
            // release the remote reference during the call.
            GC.KeepAlive(this);
            return result;
        }

    }
}
