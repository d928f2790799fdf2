/*
 * Arc node adding nothing to the base tree node's behaviour.
 */
namespace RallaRen.DocumentAssembly.Engine.Objects
{
    internal class ArcToObject : BaseObject
    {

    }
}
