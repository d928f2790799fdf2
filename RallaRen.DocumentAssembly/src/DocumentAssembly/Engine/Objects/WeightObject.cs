namespace RallaRen.DocumentAssembly.Engine.Objects
{
    class WeightObject : BaseObject
    {
        //Empty class for now.
    }
}
