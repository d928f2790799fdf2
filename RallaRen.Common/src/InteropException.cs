namespace RallaRen
{
    [System.Serializable]
    public class InteropException : System.ApplicationException
    {
        public InteropException() { }
        public InteropException(string message) : base(message) { }

        protected InteropException(
          System.Runtime.Serialization.SerializationInfo info,
          System.Runtime.Serialization.StreamingContext context) : base(info, context)
        { }
        public InteropException(string message, System.Exception innerException)
            : base(message, innerException) { }
    }

}
