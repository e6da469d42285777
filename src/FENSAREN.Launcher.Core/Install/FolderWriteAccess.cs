/*
 * Three outcomes of writing to a folder: writable, needs administrator rights, or another error.
 */
namespace FENSAREN.Launcher.Install;

public enum FolderWriteAccess
{
    Writable,
    NeedsAdmin,
    OtherError,
}
