/*
 * Immutable outcome of a vendor check: a pass flag plus the message explaining any rejection.
 */
namespace Jalridex.Mddso.SourceCode.Helpers;

public class VendorValidatorResult
{
    public VendorValidatorResult(bool isValid, string errorMessage)
    {
        IsValid = isValid;
        ErrorMessage = errorMessage;
    }

    public bool IsValid { get; }
    public string ErrorMessage { get; }
}
