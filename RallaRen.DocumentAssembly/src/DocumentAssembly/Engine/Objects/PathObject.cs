namespace RallaRen.DocumentAssembly.Engine.Objects
{
    class PathObject : BaseObject
    {
        //Empty class for now.
    }
}
