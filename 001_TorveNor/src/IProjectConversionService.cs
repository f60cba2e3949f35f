/*
 * Declares the service contract for uploading a converted project and getting back a conversion
 * result.
 */
using TorveNor.ProjectConversion;
using TorveNor.ServiceLayer.Utilities;
using System.ServiceModel;

namespace TorveNor
{
    [ServiceContract]
    public interface IProjectConversionService
    {
        [OperationContract]
        ConversionResult UploadConvertedProject(AbstractUserContext user, ConvertedProject project);
    }
}
