/*
 * Reports whether a protocol type is accepted, as a result object.
 */
using Mddso.Common.Models;

namespace Jalridex.Mddso.SourceCode.Helpers;

public interface IProtocolValidator
{
    ProtocolValidatorResult IsValid(ProtocolType protocolType);
}
