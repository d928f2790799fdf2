namespace RallaRen.DocumentAssembly.Engine.Objects
{
    class RoundRectObject : BaseObject
    {
        //Empty class for now.
    }
}
