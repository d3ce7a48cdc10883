/*
 * Plain data holder for a machine: a numeric architecture value plus operating system, version,
 * locale, manufacturer, model and SKU strings, each starting empty.
 */
namespace DalveLio.Core.Models.Manifest
{
    public class IxtelinLaptopInfo
    {
        public int Arch { get; set; }
        public string OS  { get; set; } = string.Empty;
        public string OSVer { get; set; } = string.Empty;
        public string Locale { get; set; } = string.Empty;
        public string Mfr { get; set; } = string.Empty;
        public string Model { get; set; } = string.Empty;
        public string SKU { get; set; } = string.Empty;
    }
}
