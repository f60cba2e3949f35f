using TorveNor.ServiceLayer;
using TorveNor.ServiceLayer.Services.Resource;
using TorveNor.Design.Form;
using TorveNor.Design.ConfigurationStorage.Attributes;
using TorveNor.Design.Outline;
using TorveNor.Design.Flow;
using TorveNor.Design.ConfigurationStorage.Drivers;

namespace TorveNor
{
    /// <summary>
    /// Initialization does nothing, so the steps here depend only on their registration attributes.
    /// </summary>
    public class UtilityInitializer : IInitializable
    {
        public void Initialize()
        {
        }
    }
}
