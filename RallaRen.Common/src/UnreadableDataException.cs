namespace RallaRen
{    
    public abstract class UnreadableDataException : ConversionException
    {        
        public UnreadableDataException(string message, System.Exception e)
            : base(message, e)
        {
        }        
    }    
}
