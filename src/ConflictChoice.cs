/*
 * Defines four named choices, with default value KeepBoth, for handling a conflict.
 */
namespace Twinpane.WinUI;

public enum ConflictChoice
{
    KeepBoth,
    Skip,
    Replace,
    Cancel,
}
