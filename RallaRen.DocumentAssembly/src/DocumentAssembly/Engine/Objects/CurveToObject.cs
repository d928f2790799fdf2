namespace RallaRen.DocumentAssembly.Engine.Objects
{
    /// <summary>
    /// Placeholder in the object model with no behaviour beyond BaseObject.
    /// </summary>
    class CurveToObject : BaseObject
    {
        //Empty class for now.
    }
}
