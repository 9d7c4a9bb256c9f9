/*
 * Carries FSA transaction fields; SafeClone returns a shallow copy and ignores its integrator
 * argument.
 */
using ZalraVex.Interface;

namespace HardwareLibrary
{
    public class FSATransFields : IFSATransFields
    {
        public IFSATransFields SafeClone(IEasyIntegrator easyIntegrator)
        {
            return (IFSATransFields)MemberwiseClone();
        }
    }
}
