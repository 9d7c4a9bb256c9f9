/*
 * An empty class; it declares no fields or methods.
 */
namespace Utilities
{
    public class SoftwareUpdate
    {
    }
}
