// GitLab's handlers need no interface of their own; this declaration only makes the namespace
// that Extensions/ServiceExtensions.cs imports exist.
namespace Jalridex.Mddso.SourceCode.Handlers.GitLab.Interfaces
{
}
