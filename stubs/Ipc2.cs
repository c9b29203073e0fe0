// Stand-in for the Ipc2 IPC library: buffers, marshallers, stub and proxy interfaces, and a
// Connector that serves and connects over TCP.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Ixvera.Proglibs.Ipc2
{
    public class ByteStream
    {
        internal ByteStream(MemoryStream stream)
        {
            Stream = stream;
            Reader = new BinaryReader(stream, Encoding.UTF8);
            Writer = new BinaryWriter(stream, Encoding.UTF8);
        }

        internal MemoryStream Stream { get; }
        public BinaryReader Reader { get; }
        public BinaryWriter Writer { get; }
    }

    public static class IntMarshaller
    {
        public static void Encode(BinaryWriter toSend, int value, ConnectionHandler ch)
        {
            toSend.Write(value);
        }

        public static int Decode(BinaryReader data, ConnectionHandler ch)
        {
            return data.ReadInt32();
        }
    }

    public static class ByteMarshaller
    {
        public static void Encode(BinaryWriter toSend, byte value, ConnectionHandler ch)
        {
            toSend.Write(value);
        }

        public static byte Decode(BinaryReader data, ConnectionHandler ch)
        {
            return data.ReadByte();
        }
    }

    public static class StringMarshaller
    {
        public static int SizeOf(string value)
        {
            return 4 + Encoding.UTF8.GetByteCount(value);
        }

        public static void Encode(BinaryWriter toSend, string value, ConnectionHandler ch)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(value);
            toSend.Write(bytes.Length);
            toSend.Write(bytes);
        }

        public static string Decode(BinaryReader data, ConnectionHandler ch)
        {
            return Encoding.UTF8.GetString(data.ReadBytes(data.ReadInt32()));
        }
    }

    public interface IStub
    {
        int Id { get; }
        object Key { get; }
        bool LogCall(int methodId);
        ByteStream Receive(ByteStream data, ConnectionHandler ch);
        void IncreaseReferenceCount();
        int DecreaseReferenceCount(int amount);
    }

    public interface IProxy
    {
        int StubId { get; }
        void IncreaseReferenceCount();
        void ReleaseReferences();
    }

    public class Connector
    {
        private string mProtocolChksum;
        private TcpListener mListener;
        private readonly List<ConnectionHandler> mConnections = new List<ConnectionHandler>();

        /// <summary>
        /// Server and client work out the same port from the module name.
        /// </summary>
        private static int PortOf(string name)
        {
            int port = 0;
            foreach (char c in name)
            {
                port = (port * 31 + c) % 10000;
            }
            return 20000 + port;
        }

        protected void SetProtocolChksum(string chksum)
        {
            mProtocolChksum = chksum;
        }

        protected void RegisterServerImpl(string name, bool allowRemote, Type type, object instance,
                Func<object, int, ConnectionHandler, IStub> stubFactory, List<string> modules)
        {
            TcpListener listener = new TcpListener(allowRemote ? IPAddress.Any : IPAddress.Loopback, PortOf(name));
            listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            listener.Start();
            mListener = listener;
            Thread acceptor = new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        ConnectionHandler ch = new ConnectionHandler(listener.AcceptTcpClient(), true, modules);
                        lock (mConnections)
                        {
                            mConnections.Add(ch);
                        }
                        Thread server = new Thread(() =>
                        {
                            ch.Serve(instance, stubFactory);
                            lock (mConnections)
                            {
                                mConnections.Remove(ch);
                            }
                        });
                        server.IsBackground = true;
                        server.Start();
                    }
                }
                catch (Exception e) when (e is SocketException || e is InvalidOperationException)
                {
                    // The listener was stopped.
                }
            });
            acceptor.IsBackground = true;
            acceptor.Start();
        }

        protected void UnregisterServerImpl()
        {
            mListener?.Stop();
            mListener = null;
            lock (mConnections)
            {
                foreach (ConnectionHandler ch in mConnections)
                {
                    ch.Close();
                }
                mConnections.Clear();
            }
        }

        protected ConnectionHandler ConnectImpl(string name, string host, List<string> modules)
        {
            return new ConnectionHandler(new TcpClient(host ?? "localhost", PortOf(name)), false, modules);
        }

        protected void DisconnectImpl(ConnectionHandler ch)
        {
            ch.Close();
        }
    }
}
