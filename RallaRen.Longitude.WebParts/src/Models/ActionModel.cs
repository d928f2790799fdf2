/*
 * Plain data holder for an action's name, display text and action string.
 */
namespace RallaRen.Longitude.WebParts.Models
{
    public class ActionModel
    {
        public string name { get; set; }
        public string text { get; set; }
        public string action { get; set; }
    }
}
