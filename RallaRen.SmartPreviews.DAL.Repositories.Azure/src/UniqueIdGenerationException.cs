/*
 * Exception carrying only a message, named for unique-id generation failures.
 */
using System;

namespace RallaRen.SmartPreviews.DAL.Repositories.Azure
{
    public class UniqueIdGenerationException : Exception
    {
        public UniqueIdGenerationException(string message) : base(message) { }
    }
}
