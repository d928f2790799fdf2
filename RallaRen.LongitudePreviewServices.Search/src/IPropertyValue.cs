/*
 * A named value that also exposes its runtime type.
 */
using System;

namespace RallaRen.LongitudePreviewServices.Search
{
    public interface IPropertyValue
    {
        string Name { get; }
        Object Value { get; }
        Type Type { get; }
    }
}
