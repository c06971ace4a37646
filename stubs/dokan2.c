/*
 * Stand-in for dokan2.dll on Linux, for the tests only: the Dokan driver's user-mode library does
 * not exist here. It holds the one function the drive calls, DokanNtStatusFromWin32
 * (RemoteDrive.cs), which turns the Win32 error codes that the file server answers with into the
 * NTSTATUS values the drive returns. The test build compiles it with gcc into the test output
 * folder as libdokan2.dll.so, a name .NET's DllImport("dokan2.dll") probes on Linux.
 */
#include <stdint.h>

uint32_t DokanNtStatusFromWin32(uint32_t error)
{
    switch (error) {
    case 0: return 0x00000000;    /* STATUS_SUCCESS */
    case 1: return 0xC0000002;    /* ERROR_INVALID_FUNCTION: STATUS_NOT_IMPLEMENTED */
    case 2: return 0xC0000034;    /* ERROR_FILE_NOT_FOUND: STATUS_OBJECT_NAME_NOT_FOUND */
    case 3: return 0xC000003A;    /* ERROR_PATH_NOT_FOUND: STATUS_OBJECT_PATH_NOT_FOUND */
    case 4: return 0xC000011F;    /* ERROR_TOO_MANY_OPEN_FILES: STATUS_TOO_MANY_OPENED_FILES */
    case 5: return 0xC0000022;    /* ERROR_ACCESS_DENIED: STATUS_ACCESS_DENIED */
    case 6: return 0xC0000008;    /* ERROR_INVALID_HANDLE: STATUS_INVALID_HANDLE */
    case 8: return 0xC0000017;    /* ERROR_NOT_ENOUGH_MEMORY: STATUS_NO_MEMORY */
    case 17: return 0xC00000D4;   /* ERROR_NOT_SAME_DEVICE: STATUS_NOT_SAME_DEVICE */
    case 19: return 0xC00000A2;   /* ERROR_WRITE_PROTECT: STATUS_MEDIA_WRITE_PROTECTED */
    case 32: return 0xC0000043;   /* ERROR_SHARING_VIOLATION: STATUS_SHARING_VIOLATION */
    case 33: return 0xC0000054;   /* ERROR_LOCK_VIOLATION: STATUS_FILE_LOCK_CONFLICT */
    case 50: return 0xC00000BB;   /* ERROR_NOT_SUPPORTED: STATUS_NOT_SUPPORTED */
    case 64: return 0xC00000C9;   /* ERROR_NETNAME_DELETED: STATUS_NETWORK_NAME_DELETED */
    case 80: return 0xC0000035;   /* ERROR_FILE_EXISTS: STATUS_OBJECT_NAME_COLLISION */
    case 87: return 0xC000000D;   /* ERROR_INVALID_PARAMETER: STATUS_INVALID_PARAMETER */
    case 112: return 0xC000007F;  /* ERROR_DISK_FULL: STATUS_DISK_FULL */
    case 121: return 0xC00000B5;  /* ERROR_SEM_TIMEOUT: STATUS_IO_TIMEOUT */
    case 123: return 0xC0000033;  /* ERROR_INVALID_NAME: STATUS_OBJECT_NAME_INVALID */
    case 145: return 0xC0000101;  /* ERROR_DIR_NOT_EMPTY: STATUS_DIRECTORY_NOT_EMPTY */
    case 158: return 0xC000007E;  /* ERROR_NOT_LOCKED: STATUS_RANGE_NOT_LOCKED */
    case 183: return 0xC0000035;  /* ERROR_ALREADY_EXISTS: STATUS_OBJECT_NAME_COLLISION */
    case 206: return 0xC0000106;  /* ERROR_FILENAME_EXCED_RANGE: STATUS_NAME_TOO_LONG */
    case 267: return 0xC0000103;  /* ERROR_DIRECTORY: STATUS_NOT_A_DIRECTORY */
    case 1306: return 0xC0000059; /* ERROR_REVISION_MISMATCH: STATUS_REVISION_MISMATCH */
    default: return 0xC0000001;   /* STATUS_UNSUCCESSFUL */
    }
}
