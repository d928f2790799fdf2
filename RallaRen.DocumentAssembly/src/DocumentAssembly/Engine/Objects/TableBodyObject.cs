namespace RallaRen.DocumentAssembly.Engine.Objects
{
    class TableBodyObject : TableComponent
    {
        //Empty class for now.
    }
}
