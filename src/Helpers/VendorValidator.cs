using jalridex.mdss.core.infrastructure;

namespace Jalridex.Mddso.SourceCode.Helpers;

public sealed class VendorValidator : IVendorValidator
{
    /// <summary>
    /// Only Bitbucket passes; any other vendor gets an error message listing the allowed
    /// vendors.
    /// </summary>
    private static readonly IEnumerable<StorageVendorType> ExpectedVendorType = [StorageVendorType.Bitbucket];

    public VendorValidatorResult IsValid(StorageVendorType vendorType)
    {
        // Left empty when the vendor is valid, so callers should check IsValid rather than the
        // message.
        var errorMessage = "";
        var isValid = ExpectedVendorType.Contains(vendorType);
        if (!isValid)
        {
            errorMessage = $"The handler supports only the {string.Join(", ", ExpectedVendorType)} vendors. Provided vendor type: {vendorType}.";
        }

        return new VendorValidatorResult(isValid, errorMessage);
    }
}
