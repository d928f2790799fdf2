namespace RallaRen.Preprocessing
{
	/// <summary>
	/// CAD drawing types handled by AutoCadPlugin; each name lower-cased is a file extension.
	/// </summary>
	public enum AutoCadExtensions
	{
		Dwg,
		Dxf
	}
}
