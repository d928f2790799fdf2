/*
 * Document kinds told apart during import, with Unknown for anything else.
 */
namespace RallaRen.Longitude 
{ 
	public enum DocumentType
	{
		Text, 
		MSWord,
		MSPowerPoint,
		MSExcel,
		HTML,
		PDF,
		TIFF,
		Unknown
	}

    
}
