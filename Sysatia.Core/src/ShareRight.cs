/*
 * Two share access levels, read and modify, with fixed integer values.
 */
namespace Sysatia.Core;

public enum ShareRight
{
    Read = 0,
    Modify = 1,
}
