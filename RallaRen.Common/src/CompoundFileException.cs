/*
 * Marks an unexpected error inside the compound file reader and keeps the cause.
 */
using System;

namespace RallaRen
{
    public class CompoundFileException : UnexpectedErrorException
    {
        public CompoundFileException(Exception e)
            : base("Compound file reader", e)
        { }
    }
}
