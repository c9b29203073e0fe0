/*
 * Default broker set with new Dmmi and Dmmiwaitinfo brokers. The connector overloads that take no
 * brokers argument build one per call.
 */
namespace Ixvera.IFace.Dmmiwaitinfo
{
    public class InterfaceBrokers : IInterfaceBrokers
    {
        public InterfaceBrokers()
        {
            Dmmi = new Ixvera.IFace.Dmmi.InterfaceBroker();
            Dmmiwaitinfo = new InterfaceBroker();
        }

        public Ixvera.IFace.Dmmi.InterfaceBroker Dmmi { get; }
        public InterfaceBroker Dmmiwaitinfo { get; }
    }
}
