/*
 * Reports whether a storage vendor type is accepted, as a result object.
 */
using jalridex.mdss.core.infrastructure;

namespace Jalridex.Mddso.SourceCode.Helpers;

public interface IVendorValidator
{
    VendorValidatorResult IsValid(StorageVendorType vendorType);
}
