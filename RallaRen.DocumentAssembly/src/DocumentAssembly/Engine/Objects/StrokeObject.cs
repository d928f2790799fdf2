namespace RallaRen.DocumentAssembly.Engine.Objects
{
    class StrokeObject : BaseObject
    {
        //Empty class for now.
    }
}
