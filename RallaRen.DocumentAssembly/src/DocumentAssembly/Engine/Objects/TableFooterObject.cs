namespace RallaRen.DocumentAssembly.Engine.Objects
{
    class TableFooterObject : TableComponent
    {
        //Empty class for now.
    }
}
