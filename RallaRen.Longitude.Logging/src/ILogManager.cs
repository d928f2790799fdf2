namespace RallaRen.Longitude.Logging
{
    /// <summary>
    /// Hands out loggers by name or by type; hosts register an implementation in Unity.
    /// </summary>
    public interface ILogManager
    {
        ILongitudeLog GetLogger(string name);

        ILongitudeLog GetLogger(System.Type type);
    }
}
