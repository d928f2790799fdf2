namespace RallaRen.DocumentAssembly.Engine
{
    /// <summary>
    /// The type of resource.
    /// </summary>
    enum ResourceType
    {
        Image = 1,
        FontData = 2,
        FontReference = 3,
        Chart = 4
    }
}
