/*
 * Acts as either end of one connection, chosen by the first argument. "server" registers a Server
 * whose Get hands out one wait-info object until Enter is pressed. "client" connects, calls Get
 * twice, prints the result and releases its proxies. Exit code 1 means connecting failed and 2
 * means unknown arguments.
 */
using System;
using Ixvera.IFace.Dmmi;
using Ixvera.IFace.Dmmiwaitinfo;
using Ixvera.Proglibs.Ipc2;

namespace Example
{
    class WaitInfoServer : IWaitInfoServer
    {
    }

    class Server : IServer
    {
        /// <summary>
        /// Get returns this one instance on every call.
        /// </summary>
        private readonly IWaitInfoServer mWaitInfo = new WaitInfoServer();

        public IWaitInfoServer Get()
        {
            Console.WriteLine("Get served");
            return mWaitInfo;
        }
    }

    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length > 0 && args[0] == "server")
            {
                ServerConnector.RegisterServer(new Server(), args.Length > 1 && args[1] == "remote");
                Console.WriteLine("Serving; press Enter to stop");
                Console.ReadLine();
                ServerConnector.UnregisterServer();
                return 0;
            }
            if (args.Length > 0 && args[0] == "client")
            {
                IServer server;
                try
                {
                    server = args.Length > 1 ? ServerConnector.Connect(args[1]) : ServerConnector.Connect();
                }
                catch (Exception e)
                {
                    Console.WriteLine("Connect failed: " + e.Message);
                    return 1;
                }
                IWaitInfoServer first = server.Get();
                IWaitInfoServer second = server.Get();
                // The IProxy casts assume Get returns proxies on the client side; the comparison
                // prints whether both calls gave back the same object.
                Console.WriteLine("Wait-info stub id " + ((IProxy)first).StubId + ", same proxy: " + ReferenceEquals(first, second));
                ((IProxy)first).ReleaseReferences();
                ((IProxy)server).ReleaseReferences();
                // The wait-info proxy, obtained through the server proxy, is released first, and
                // both are released before Disconnect.
                ServerConnector.Disconnect(server);
                return 0;
            }
            Console.WriteLine("Usage: server [remote] | client [host]");
            return 2;
        }
    }
}
