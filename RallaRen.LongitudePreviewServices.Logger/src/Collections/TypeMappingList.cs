using System.Collections.Generic;
using RallaRen.LongitudePreviewServices.Logger.ServiceLocation;

namespace RallaRen.LongitudePreviewServices.Logger.Collections
{
    /// <summary>
    /// The type mappings as the farm's property bag keeps them.
    /// </summary>
    public class TypeMappingList : List<TypeMapping>
    {
    }
}
