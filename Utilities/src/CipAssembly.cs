/*
 * An empty class with no members, state or behaviour.
 */
namespace Utilities
{
    public class CipAssembly
    {
    }
}
