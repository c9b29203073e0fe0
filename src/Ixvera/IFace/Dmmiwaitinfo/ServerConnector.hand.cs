/*
 * Registers a local server implementation or connects to a remote one, going through a single
 * static connector instance. Registration sets the protocol checksum and gives the base class a
 * factory that builds a ServerStub from key, id and connection. Connecting sends a connect
 * request, decodes the returned server reference into a proxy and asserts that the server's
 * version string equals the client's. Overloads without those arguments register local-only,
 * connect with a null host and use a new InterfaceBrokers. Disconnect accepts only a proxy
 * returned by a connect call.
 */
using System;
using System.Collections.Generic;
using Ixvera.Proglibs.Dus;
using Ixvera.Proglibs.Ipc2;

namespace Ixvera.IFace.Dmmiwaitinfo
{
    public class ServerConnector : Connector
    {
        private const string CLIENT_VERSION = "18.0.0";

        public static void RegisterServer(IServer instance)
        {
            RegisterServerUsingBrokers(instance, false, new InterfaceBrokers());
        }

        public static void RegisterServer(IServer instance, bool allowRemote)
        {
            RegisterServerUsingBrokers(instance, allowRemote, new InterfaceBrokers());
        }

        public static void RegisterServerUsingBrokers(IServer instance, IInterfaceBrokers brokers)
        {
            RegisterServerUsingBrokers(instance, false, brokers);
        }

        public static void RegisterServerUsingBrokers(IServer instance, bool allowRemote, IInterfaceBrokers brokers)
        {
            sInstance.SetProtocolChksum("AC63A1074E7772241E5940E17C8EE4AE");
            List<string> dependentModules = new List<string>();
            dependentModules.Add("dmmiwaitinfo");
            dependentModules.Add("dmmi");
            dependentModules.Add("devicecontrol");
            // The factory captures brokers and instance, and the base connector supplies key, id
            // and connection when it calls it.
            sInstance.RegisterServerImpl(Defines.ModuleName, allowRemote, typeof(IServer), instance,
                    (key, id, ch) => brokers.Dmmiwaitinfo.MakeServerStub(key, id, ch, brokers, instance), dependentModules);
        }

        public static void UnregisterServer()
        {
            sInstance.UnregisterServerImpl();
        }

        public static IServer Connect()
        {
            return ConnectUsingBrokers(null, new InterfaceBrokers());
        }

        public static IServer Connect(String host)
        {
            return ConnectUsingBrokers(host, new InterfaceBrokers());
        }

        public static IServer ConnectUsingBrokers(IInterfaceBrokers brokers)
        {
            return ConnectUsingBrokers(null, brokers);
        }

        public static IServer ConnectUsingBrokers(String host, IInterfaceBrokers brokers)
        {
            List<string> dependentModules = new List<string>();
            dependentModules.Add("dmmiwaitinfo");
            dependentModules.Add("dmmi");
            dependentModules.Add("devicecontrol");
            ConnectionHandler connection = sInstance.ConnectImpl(Defines.ModuleName, host, dependentModules);
            // 9 bytes: a 4-byte stub ID, a 1-byte module ID and a 4-byte function ID.
            ByteStream toSend = connection.Allocate(9);
            // Stub ID 0 and module ID 0 address the connect request, since no stub ID is known
            // yet.
            IntMarshaller.Encode(toSend.Writer, 0, connection);
            ByteMarshaller.Encode(toSend.Writer, 0, connection);
            IntMarshaller.Encode(toSend.Writer, (int)FunctionID.SERVER__CONNECT, connection);

            ByteStream result = connection.Send(toSend, true);
            // Read in the order ServerStub writes the SERVER__CONNECT reply: the server reference
            // first, then the version string.
            IServer server = ServerMarshaller.Decode(result.Reader, connection, brokers);

            String version = StringMarshaller.Decode(result.Reader, connection);
            // The reply is freed only after both values have been decoded from it.
            connection.Free(result);

            Dus.Assert(version == CLIENT_VERSION, "Server version differs from client version (" + version + " != " + CLIENT_VERSION + ")");

            return server;
        }

        public static void Disconnect(IServer connectorProxy)
        {
            // The cast throws InvalidCastException for any IServer that is not a ServerProxy, such
            // as a local instance.
            sInstance.DisconnectImpl(((ServerProxy)connectorProxy).GetConnectionHandler());
        }

        /// <summary>
        /// The single instance shared by every static method.
        /// </summary>
        private static ServerConnector      sInstance = new ServerConnector();
    }
}
