/*
 * Declares only SafeClone, which returns another IFSATransFields for an integrator.
 */
namespace ZalraVex.Interface
{
    public interface IFSATransFields
    {
        IFSATransFields SafeClone(IEasyIntegrator easyIntegrator);
    }
}
