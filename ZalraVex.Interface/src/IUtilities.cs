/*
 * Declares ShowSignature, which takes a signature as a string.
 */
namespace ZalraVex.Interface
{
    public interface IUtilities
    {
        void ShowSignature(string signature);
    }
}
