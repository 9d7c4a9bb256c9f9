/*
 * Emulator message that adds a captured signature string to the shared emulator transaction
 * fields.
 */
namespace Implementations
{
    public class EmulatorSignatureCaptured: EmulatorFields
    {
        public string Signature { get; set; }
    }
}
