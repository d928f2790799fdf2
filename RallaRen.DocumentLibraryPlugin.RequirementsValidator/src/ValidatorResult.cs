/*
 * Outcome of one validation: a validity flag plus an optional message. The single-argument
 * constructor leaves the message null.
 */
namespace RallaRen.DocumentLibraryPlugin.RequirementsValidator
{
    public class ValidatorResult
    {
        public bool IsValid { get; set; }
        public string ErrorMessage { get; set; }

        public ValidatorResult(bool isValid)
            :this(isValid, null)
        {
            
        }

        public ValidatorResult(bool isValid, string errorMessage)
        {
            IsValid = isValid;
            ErrorMessage = errorMessage;
        }
    }
}
