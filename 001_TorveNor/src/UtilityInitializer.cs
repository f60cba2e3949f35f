/*
 * Implements IInitializable with an Initialize method whose body is empty.
 */
using TorveNor.ServiceLayer;
using TorveNor.Design.ConfigurationStorage.Attributes;
using TorveNor.Design.Flow;

namespace TorveNor
{
    public class UtilityInitializer : IInitializable
    {
        public void Initialize()
        {
        }
    }
}
