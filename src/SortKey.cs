/*
 * Sort criteria: name, size or modification time.
 */
namespace Twinpane.WinUI;

public enum SortKey
{
    Name,
    Size,
    Modified,
}
