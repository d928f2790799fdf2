/*
 * Body text formats; a lower value takes precedence when MsgReader replaces an existing body.
 */
namespace RallaRen
{
    enum MessageDocTextFormat : int
    {
        RTF = 0,
        HTML = 1,
        PlainText = 2
    }
}
