namespace DeviceManager
{
    /// <summary>
    /// What the start (Program) calls on the controller.
    /// </summary>
    public interface IDeviceManagerService
    {
        void Disconnect(bool autoRetry);
    }
}
