namespace DalveLio.Core.Bigdata.IxtelinData
{
    /// <summary>
    /// The event label: whether the installer was started for a device.
    /// </summary>
    public enum IxtelinEventLabel
    {
        HaveDevice,
        NoDevice
    }
}
