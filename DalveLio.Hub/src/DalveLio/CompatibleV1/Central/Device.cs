namespace DalveLio.CompatibleV1.Central
{
    /// <summary>
    /// A device registered with Ixtelin Central. No caller sets any detail of it yet.
    /// </summary>
    public class Device
    {
    }
}
