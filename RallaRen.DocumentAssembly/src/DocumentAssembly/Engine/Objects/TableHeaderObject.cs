namespace RallaRen.DocumentAssembly.Engine.Objects
{
    class TableHeaderObject : TableComponent
    {
        //Empty class for now.
    }
}
