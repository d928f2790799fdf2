/*
 * Plain enumeration of five motion path actions, MoveTo through End.
 */
namespace PptXConvert.PropertiesConverter
{
    public enum AnimateMotionActionType
    {
        MoveTo, LineTo, CurveTo, CloseLoop, End
    }
}
