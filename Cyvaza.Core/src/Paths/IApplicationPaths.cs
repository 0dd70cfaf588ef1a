/*
 * Declares five application locations: data, index, backups, export and import, each an
 * IApplicationPath.
 */
namespace Cyvaza.Core.Paths
{
    public interface IApplicationPaths
    {
        IApplicationPath DataPath { get; }
        IApplicationPath IndexPath { get; }
        IApplicationPath BackupsPath { get; }
        IApplicationPath ExportPath { get; }
        IApplicationPath ImportPath { get; }
    }
}
