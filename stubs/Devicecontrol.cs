// Stand-in for the Devicecontrol interface module: its brokers interface, which nothing here calls.
namespace Ixvera.IFace.Devicecontrol
{
    public interface IInterfaceBrokers
    {
    }
}
