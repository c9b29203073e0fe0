/*
 * Declares the remote server contract, the function IDs its messages carry, and the broker set
 * needed to marshal it.
 */
namespace Ixvera.IFace.Dmmiwaitinfo
{
    /// <summary>
    /// Each request carries one of these values as its int function ID, and ServerStub.Receive
    /// switches on it.
    /// </summary>
    public enum FunctionID
    {
        SERVER__CONNECT = 0,
        SERVER__REMOVE_REF = 1,
        SERVER_GET = 2,
    }

    public interface IInterfaceBrokers : Ixvera.IFace.Dmmi.IInterfaceBrokers, Ixvera.IFace.Devicecontrol.IInterfaceBrokers
    {
        InterfaceBroker Dmmiwaitinfo { get; }
    }

    public interface IServer
    {
        Ixvera.IFace.Dmmi.IWaitInfoServer Get();
    }
}
