namespace Sysatia.Core;

/// <summary>
/// Windows error codes that responses carry in Error.
/// </summary>
internal static class Win32Error
{
    internal const int ERROR_ACCESS_DENIED = 5;
    internal const int ERROR_INVALID_PARAMETER = 87;
}

/// <summary>
/// The same codes as <see cref="Win32Error"/>, as an enum.
/// </summary>
internal enum WinError
{
    ERROR_ACCESS_DENIED = Win32Error.ERROR_ACCESS_DENIED,
    ERROR_INVALID_PARAMETER = Win32Error.ERROR_INVALID_PARAMETER,
}
