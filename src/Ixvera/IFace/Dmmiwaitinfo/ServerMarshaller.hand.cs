/*
 * Writes and reads a server reference as a 4-byte integer ID. The side is chosen by ch.IsServer. A
 * client sends its proxy's stub ID and turns a received ID into a proxy it gets or creates. A
 * server sends the ID of the stub it gets or creates for the object, and turns a received ID back
 * into the local instance.
 */
using System.IO;
using Ixvera.Proglibs.Ipc2;

namespace Ixvera.IFace.Dmmiwaitinfo
{
    static public class ServerMarshaller
    {
        static public int SizeOf(IServer value)
        {
            int result = 0;

            // encoded type is reference
            result += 4;

            return result;
        }

        static public void Encode(BinaryWriter toSend, IServer server, ConnectionHandler ch, IInterfaceBrokers brokers)
        {
            if (!ch.IsServer)
            {
                IProxy serverProxy = server as IProxy;
                // On the client the value must be a proxy. A local object makes serverProxy null
                // and this line throws.
                toSend.Write(serverProxy.StubId);
            }
            else
            {
                IStub stub = ch.GetOrCreateStub(server, typeof(IServer), (key, id, handler) => brokers.Dmmiwaitinfo.MakeServerStub(key, id, handler, brokers, server));
                toSend.Write(stub.Id);
            }
        }

        static public IServer Decode(BinaryReader data, ConnectionHandler ch, IInterfaceBrokers brokers)
        {
            IServer result = default(IServer);

            // encoded type is reference
            int stubId = data.ReadInt32();
            if (!ch.IsServer)
            {
                result = ch.GetOrCreateProxy(stubId, (i, handler) => brokers.Dmmiwaitinfo.MakeServerProxy(i, handler, brokers)) as IServer;
            }
            else
            {
                IStub serverStub = ch.GetStub(stubId);
                result = brokers.Dmmiwaitinfo.GetServerInstance(serverStub);
            }

            return result;
        }
    }
}
