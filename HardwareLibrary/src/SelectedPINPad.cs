namespace HardwareLibrary
{
    /// <summary>
    /// The device family a signature came from, which decides how it is drawn.
    /// </summary>
    public enum SelectedPINPad
    {
        Ingenico,
        Magtek,
        Ecr,
        Clover
    }
}
