namespace RallaRen.Longitude.Administration
{
    using System.Threading;

    /// <summary>
    /// Represents an object to be used when start a method in a separate thread contining as param the thread Priority.
    /// </summary>
    public class ThreadObject
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ThreadObject"/> class.
        /// </summary>
        /// <param name="priority">The priority.</param>
        public ThreadObject(ThreadPriority priority)
        {
            Priority = priority;
        }

        /// <summary>
        /// Gets or sets the priority.
        /// </summary>
        /// <value>The priority.</value>
        public ThreadPriority Priority { get; set; }
    }
}
