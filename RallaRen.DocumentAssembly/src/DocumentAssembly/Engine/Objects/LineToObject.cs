namespace RallaRen.DocumentAssembly.Engine.Objects
{
    /// <summary>
    /// Placeholder in the object model with no behaviour beyond BaseObject.
    /// </summary>
    class LineToObject : BaseObject
    {
        //Empty class for now.
    }
}
