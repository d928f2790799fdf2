namespace RallaRen.Data
{
	/// <summary>
	/// A rule or rule collection of the import rules; ToString gives its condition text.
	/// </summary>
	public interface IRule
	{
		string ToString();
	}
}
