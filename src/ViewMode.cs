/*
 * Layout choices: list, tiles or columns.
 */
namespace Twinpane.WinUI;

public enum ViewMode
{
    List,
    Tiles,
    Columns,
}
