namespace WebAdmin.Controls
{
    /// <summary>
    /// Enum to Specify the Moving direction
    /// </summary>
    enum MovingDirection
    {
        // The item should be move one place up
        Up = -1,

        // The item should be move one place down
        Down = 1
    }
}
