/*
 * Factory for the proxy and stub objects of the server interface, used by the connector and
 * marshaller. Every method is virtual and can be overridden in a subclass to supply other objects.
 */
namespace Ixvera.IFace.Dmmiwaitinfo
{
    public class InterfaceBroker
    {
        public virtual Ixvera.Proglibs.Ipc2.IProxy MakeServerProxy(int id, Ixvera.Proglibs.Ipc2.ConnectionHandler ch, IInterfaceBrokers brokers)
        {
            return new ServerProxy(id, ch, brokers);
        }

        public virtual Ixvera.Proglibs.Ipc2.IStub MakeServerStub(object key, int id, Ixvera.Proglibs.Ipc2.ConnectionHandler ch, IInterfaceBrokers brokers, IServer instance)
        {
            return new ServerStub(key, id, ch, brokers, instance);
        }

        public virtual IServer GetServerInstance(Ixvera.Proglibs.Ipc2.IStub stub)
        {
            // A stub of another type makes the cast null, so reading Instance then throws
            // NullReferenceException.
            return (stub as ServerStub).Instance;
        }
    }
}
