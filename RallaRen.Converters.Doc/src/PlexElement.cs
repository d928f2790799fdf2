namespace RallaRen
{
	/// <summary>
	/// Class is used to represent the components in the plex
	/// </summary>
	public abstract class PlexElement
	{		
		
		/// <summary>
		/// Constructor for the PlexElement class
		/// </summary>
		protected PlexElement()
		{
		}
	}
}
