/*
 * Declares a path handle: existence check, creation, ensuring, child paths and data-directory
 * marking.
 */
namespace Cyvaza.Core.Paths
{
    public interface IApplicationPath
    {
        bool Exists { get; }
        bool Create();
        string Path { get; }
        bool IsDataDirectory { get; }
        void SetAsDataDirectory();
        IApplicationPath PathTo(string child);
        IApplicationPath Ensure();
    }
}
