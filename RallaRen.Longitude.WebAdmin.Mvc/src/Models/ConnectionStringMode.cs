/*
 * Two connection string modes with explicit values: ShortView is 0, the default, and FullView is
 * 1.
 */
namespace RallaRen.Longitude.WebAdmin.Mvc.Models
{
    public enum ConnectionStringMode
    {
        ShortView = 0,
        FullView = 1,
    }
}
