namespace RallaRen.DocumentAssembly.Engine.Objects
{
    class QuadBezToObject : BaseObject
    {
        //Empty class for now.
    }
}
