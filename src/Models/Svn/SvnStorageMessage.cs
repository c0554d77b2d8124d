/*
 * Internal SVN-specific StorageMessage type that adds no members.
 */
namespace Jalridex.Mddso.SourceCode.Models.Svn;
using global::Mddso.Common.Events.Discovery;

[Serializable]
internal sealed class SvnStorageMessage : StorageMessage;
