using Brimerel.MIP.Platform.Domain;
using Brimerel.MIP.Platform.Domain.FileSerialization;

namespace Brimerel.MIP.Platform.FileStorage
{
    /// <summary>
    /// Provides access to various information related to <c>Curve</c>s.
    /// </summary>
    public class CurveStorage : EntityPersistor<Curve>
    {

    }
}
