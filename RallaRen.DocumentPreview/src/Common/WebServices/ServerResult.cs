using System;

namespace RallaRen.DocumentPreview.Common.WebServices
{
    /// <summary>The envelope every viewer web method answers with: the result, or the error.</summary>
    [Serializable]
    public class ServerResult<T>
    {
        public T ResultData { get; set; }
        public ErrorData ErrorData { get; set; }
    }

    [Serializable]
    public class ErrorData
    {
        public ErrorData()
        {
            IsSuccess = true;
        }

        public ErrorData(string errorId, string message)
        {
            ErrorId = errorId;
            Message = message;
        }

        public bool IsSuccess { get; set; }
        /// <summary>The correlation ID of the logged error, or the error itself.</summary>
        public string ErrorId { get; set; }
        public string Message { get; set; }
    }
}
