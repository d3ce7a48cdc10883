namespace DalveLio.CompatibleV1
{
    /// <summary>
    /// A module of a product as it is recorded for Ixtelin Central.
    /// </summary>
    public class UpdateModule
    {
        public string Name { get; set; }
        public Version Version { get; set; }
        public string DisplayVersion { get; set; }
    }
}
