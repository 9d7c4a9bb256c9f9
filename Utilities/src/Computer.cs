/*
 * An empty class, with nothing to construct or call.
 */
namespace Utilities
{
    public class Computer
    {
    }
}
