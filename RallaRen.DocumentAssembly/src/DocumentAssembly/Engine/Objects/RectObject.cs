namespace RallaRen.DocumentAssembly.Engine.Objects
{
    class RectObject : BaseObject
    {
        //Empty class for now.
    }
}
