namespace Sysatia.Core;

/// <summary>
/// Windows file access rights that the session asks for on its own opens.
/// </summary>
[Flags]
internal enum FileAccessRights : uint
{
    ListDirectory = 0x1,
    ReadAttributes = 0x80,
    WriteAttributes = 0x100,
}
