/*
 * Every product call names its product. In UpdateUtil, each product call reads that product's
 * record, changes only its own fields, and writes the record back.
 */
using System.Threading.Tasks;
using DalveLio.CompatibleV1.Central;

namespace DalveLio.CompatibleV1
{
    /// <summary>
    /// Registers installed products, their modules and devices with Ixtelin Central.
    /// </summary>
    public interface IUpdateUtil
    {
        /// <summary>
        /// In UpdateUtil, version.ToString() serves as the display version and the icon path is
        /// left empty.
        /// </summary>
        Task RegisterProduct(string productName, Version version);
        Task RegisterProductWithDisplayVersion(string productName, Version version, string displayVersion, string iconPath);
        Task SetEndpoint(string productName, string endpointName);
        void SetLaunchDetails(string productName, string launchPath, string launchParameters);
        /// <summary>
        /// In UpdateUtil, the module is stored under moduleName, replacing any module already
        /// stored by that name.
        /// </summary>
        Task RegisterModule(string productName, string moduleName, Version version, UpdateModule module);
        Task RemoveModule(string productName, string moduleName);
        Task RegisterDevice(Device device);
    }
}
