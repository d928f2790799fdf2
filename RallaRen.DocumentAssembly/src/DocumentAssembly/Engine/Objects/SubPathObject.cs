namespace RallaRen.DocumentAssembly.Engine.Objects
{
    class SubPathObject : BaseObject
    {
        //Empty class for now.
    }
}
