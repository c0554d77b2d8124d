/*
 * Kinds of Bitbucket entry; Directory is 0, so it is the default value.
 */
namespace Jalridex.Mddso.SourceCode.Models.Bitbucket;

public enum BitbucketObjectTypes
{
    Directory,
    File,
    SubRepository
}
