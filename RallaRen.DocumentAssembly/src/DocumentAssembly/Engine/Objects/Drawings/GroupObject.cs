namespace RallaRen.DocumentAssembly.Engine.Objects.Drawings
{
    /// <summary>
    /// Group of shapes inside a drawing; marks a drawing that can still be drawn from its path.
    /// </summary>
    class GroupObject : BaseObject
    {
    }
}
