/*
 * Exercises the IServer connection end to end: tests register a Server, connect, and check proxy
 * identity, reference release, version checking and marshalling. Dispose undoes the registration
 * after every test so the next one can register again. TestBrokers puts a TestStub in place of the
 * normal server stub and records the client's ConnectionHandler, so tests can send hand-built
 * requests made by GetRequest.
 */
using System;
using System.Runtime.CompilerServices;
using Ixvera.IFace.Dmmi;
using Ixvera.Proglibs.Ipc2;
using Xunit;

namespace Ixvera.IFace.Dmmiwaitinfo.Tests
{
    /// <summary>
    /// The tests share the module's port, so they stay in this one class and run one at a time.
    /// </summary>
    public class ServerConnectorTests : IDisposable
    {
        class WaitInfo : IWaitInfoServer
        {
        }

        class Server : IServer
        {
            private readonly IWaitInfoServer mWaitInfo = new WaitInfo();

            /// <summary>
            /// Counts Get calls on the server side, so a test can tell whether a call reached the
            /// instance.
            /// </summary>
            public int Calls { get; private set; }

            public IWaitInfoServer Get()
            {
                ++Calls;
                return mWaitInfo;
            }
        }

        /// <summary>
        /// Answers the connect call as ServerStub does, but with its own version; any other call
        /// decodes an IServer reference and answers whether it is the registered instance.
        /// </summary>
        class TestStub : IStub
        {
            private readonly IInterfaceBrokers mBrokers;
            private readonly string mVersion;

            internal TestStub(object key, int id, IInterfaceBrokers brokers, IServer instance, string version)
            {
                Key = key;
                Id = id;
                mBrokers = brokers;
                Instance = instance;
                mVersion = version;
            }

            internal IServer Instance { get; }

            public int Id { get; }

            public object Key { get; }

            public bool LogCall(int methodId)
            {
                return false;
            }

            public ByteStream Receive(ByteStream data, ConnectionHandler ch)
            {
                // The byte read and dropped is the module id, which comes before the function id
                // in the layout that GetRequest also writes.
                ByteMarshaller.Decode(data.Reader, ch);
                ByteStream result = ch.Allocate(0);
                // Only the connect call gets the registered instance plus this stub's version
                // string. Every other function id, SERVER_GET included, takes the else branch and
                // never calls Get on the instance.
                if (IntMarshaller.Decode(data.Reader, ch) == (int)FunctionID.SERVER__CONNECT)
                {
                    ServerMarshaller.Encode(result.Writer, Instance, ch, mBrokers);
                    StringMarshaller.Encode(result.Writer, mVersion, ch);
                }
                else
                {
                    // The reply is one bool: whether the IServer reference encoded after the
                    // header decodes to the very instance this stub serves.
                    result.Writer.Write(ServerMarshaller.Decode(data.Reader, ch, mBrokers) == Instance);
                }
                return result;
            }

            public void IncreaseReferenceCount()
            {
            }

            /// <summary>
            /// Ignores the amount and always returns 1, so a count falling to zero is never
            /// reported for this stub.
            /// </summary>
            public int DecreaseReferenceCount(int amount)
            {
                return 1;
            }
        }

        class TestBroker : InterfaceBroker
        {
            private readonly string mVersion;

            internal TestBroker(string version)
            {
                mVersion = version;
            }

            /// <summary>
            /// Set by MakeServerProxy. Tests read it after ConnectUsingBrokers to reach the
            /// client's ConnectionHandler.
            /// </summary>
            internal ConnectionHandler Connection { get; private set; }

            public override IProxy MakeServerProxy(int id, ConnectionHandler ch, IInterfaceBrokers brokers)
            {
                Connection = ch;
                return base.MakeServerProxy(id, ch, brokers);
            }

            public override IStub MakeServerStub(object key, int id, ConnectionHandler ch, IInterfaceBrokers brokers, IServer instance)
            {
                return new TestStub(key, id, brokers, instance, mVersion);
            }

            public override IServer GetServerInstance(IStub stub)
            {
                return ((TestStub)stub).Instance;
            }
        }

        class TestBrokers : IInterfaceBrokers
        {
            internal TestBrokers(string version)
            {
                Dmmiwaitinfo = new TestBroker(version);
            }

            /// <summary>
            /// Unqualified InterfaceBroker here resolves to a different class than Dmmi's, so the
            /// unchanged Dmmi broker is named in full.
            /// </summary>
            public Ixvera.IFace.Dmmi.InterfaceBroker Dmmi { get; } = new Ixvera.IFace.Dmmi.InterfaceBroker();

            public InterfaceBroker Dmmiwaitinfo { get; }
        }

        public void Dispose()
        {
            ServerConnector.UnregisterServer();
        }

        [Fact]
        public void GetThroughTheProxyGivesOneProxyForOneObject()
        {
            Server instance = new Server();
            ServerConnector.RegisterServer(instance);
            IServer server = ServerConnector.Connect();
            IWaitInfoServer first = server.Get();
            // The same object comes back twice while Calls reaches 2, so both calls reached the
            // server and the client still gave back one proxy.
            Assert.Same(first, server.Get());
            Assert.IsAssignableFrom<IProxy>(first);
            Assert.Equal(2, instance.Calls);
            ServerConnector.Disconnect(server);
        }

        [Fact]
        public void ReleasedReferenceLeavesNoStubOnTheServer()
        {
            ServerConnector.RegisterServer(new Server(), true);
            // This test uses the remote flag and an explicit host. After the release, it expects a
            // call on the proxy to fail with a lost connection.
            IServer server = ServerConnector.Connect("localhost");
            ((IProxy)server).ReleaseReferences();
            Exception e = Assert.ThrowsAny<Exception>(() => server.Get());
            Assert.Contains("connection was lost", e.Message);
        }

        /// <summary>
        /// A SERVER_GET request for the stub, as ServerProxy.Get builds it, written by hand.
        /// </summary>
        private static ByteStream GetRequest(ConnectionHandler ch, int stubId)
        {
            // 9 bytes: a 4-byte stub id, the 1-byte module id 0 and a 4-byte function id.
            ByteStream request = ch.Allocate(9);
            IntMarshaller.Encode(request.Writer, stubId, ch);
            ByteMarshaller.Encode(request.Writer, 0, ch);
            IntMarshaller.Encode(request.Writer, (int)FunctionID.SERVER_GET, ch);
            return request;
        }

        /// <summary>
        /// Kept out of line so the proxy is referenced only inside this call and becomes
        /// unreachable once it returns; only its stub id comes back.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static int ConnectAndDropTheProxy(IInterfaceBrokers brokers)
        {
            return ((IProxy)ServerConnector.ConnectUsingBrokers(brokers)).StubId;
        }

        [Fact]
        public void FinalizerReleasesAForgottenReference()
        {
            ServerConnector.RegisterServer(new Server());
            // This version is used only by a server-side TestStub; on the client side this broker
            // just records the connection.
            TestBrokers brokers = new TestBrokers("18.0.0");
            int stubId = ConnectAndDropTheProxy(brokers);
            GC.Collect();
            GC.WaitForPendingFinalizers();
            ConnectionHandler ch = ((TestBroker)brokers.Dmmiwaitinfo).Connection;
            // After collection, a GET for the dropped proxy's stub id is expected to get null from
            // Send, meaning no reply came.
            Assert.Null(ch.Send(GetRequest(ch, stubId), true));
        }

        [Fact]
        public void ConnectRefusesAServerOfAnotherVersion()
        {
            ServerConnector.RegisterServerUsingBrokers(new Server(), new TestBrokers("18.0.1"));
            Exception e = Assert.ThrowsAny<Exception>(() => ServerConnector.Connect());
            Assert.Contains("Server version differs from client version", e.Message);
        }

        [Fact]
        public void DisconnectEndsCallsButNotRelease()
        {
            ServerConnector.RegisterServer(new Server());
            IServer server = ServerConnector.Connect();
            ServerConnector.Disconnect(server);
            // Calls fail after Disconnect, yet the ReleaseReferences that follows must not throw,
            // or the test fails.
            Exception e = Assert.ThrowsAny<Exception>(() => server.Get());
            Assert.Contains("connection was lost", e.Message);
            ((IProxy)server).ReleaseReferences();
        }

        [Fact]
        public void ServerReferenceMarshalsBothWays()
        {
            Server instance = new Server();
            // The server's TestStub answers connect with 18.0.0, which must match the client's
            // version, unlike 18.0.1 in the refusal test.
            ServerConnector.RegisterServerUsingBrokers(instance, new TestBrokers("18.0.0"));
            TestBrokers brokers = new TestBrokers("18.0.0");
            IServer server = ServerConnector.ConnectUsingBrokers(brokers);
            ConnectionHandler ch = ((TestBroker)brokers.Dmmiwaitinfo).Connection;
            ByteStream request = GetRequest(ch, ((IProxy)server).StubId);
            // Appends the client proxy after the GET header; the server's TestStub must decode it
            // to the registered instance.
            ServerMarshaller.Encode(request.Writer, server, ch, brokers);
            Assert.True(ch.Send(request, true).Reader.ReadBoolean());
            // Zero calls, because SERVER_GET only routed the request to the TestStub's else
            // branch.
            Assert.Equal(0, instance.Calls);
        }
    }
}
