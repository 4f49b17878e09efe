/*
 * Static helpers for a camera imaging module, with Win32 and C runtime entry points declared for
 * native calls. They work on unmanaged structs by reading and writing fields at fixed byte
 * offsets. The helpers cover bitmap row and pixel access and depth conversion, a file wrapper that
 * owns one handle, a per-frame timestamp table that records and waits on tick counts, and
 * per-frame sample arrays filled from the analysis contexts. Each struct has a construct helper
 * that sets known starting values and a destroy helper that frees what it owns and clears the
 * pointer, so destroying twice frees nothing twice. Module-wide settings such as SequenceCount,
 * ImagesPerSequence, Antialiasing and RelaxedCompatibility are static fields that these helpers
 * read and write.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Bitmap = Data.Bitmap;
using Imaging.Model;

internal unsafe partial class Module1
{
    /// <summary>
    /// This is the 32-bit unsigned form of the same -1 that INVALID_HANDLE_VALUE holds as a
    /// pointer. The file helpers keep handles as 32-bit ints, so they can test a stored handle
    /// against this value without widening it.
    /// </summary>
    private const uint INVALID_FILE_HANDLE = 0xFFFFFFFF;
    /// <summary>
    /// GetFileAttributesA returns this all-ones value when the path cannot be queried, so
    /// FileExists and DirectoryExists must test for it before they look at any attribute bit.
    /// </summary>
    private const uint INVALID_FILE_ATTRIBUTES = 0xFFFFFFFF;
    /// <summary>
    /// This is a single bit. DirectoryExists tests it with AND rather than equality because a
    /// directory usually carries other attribute bits as well.
    /// </summary>
    private const uint FILE_ATTRIBUTE_DIRECTORY = 0x10;
    private const uint FILE_ATTRIBUTE_NORMAL = 0x80;
    private const uint GENERIC_WRITE = 0x40000000;
    private const uint FILE_SHARE_READ = 0x1;
    /// <summary>
    /// The three creation dispositions used here are CREATE_ALWAYS (FileCreate), which creates the
    /// file or truncates an existing one; OPEN_EXISTING (FileOpen), which fails when the file is
    /// missing; and OPEN_ALWAYS (WritePermitted), which creates the file when it is missing and
    /// otherwise opens it.
    /// </summary>
    private const uint CREATE_ALWAYS = 2;
    private const uint OPEN_EXISTING = 3;
    private const uint OPEN_ALWAYS = 4;
    /// <summary>
    /// This is the pointer-sized failure value that CreateFileA returns. It is compared against the
    /// returned pointer before that pointer is narrowed into a struct field.
    /// </summary>
    private static readonly IntPtr INVALID_HANDLE_VALUE = new IntPtr(-1);

    //+Reference to external methods---------------------------------------------------------

    [System.Runtime.InteropServices.DllImport("kernel32.dll",
                                              SetLastError = true,
                                              CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    public static extern void* LocalFree(void* p0);

    [System.Runtime.InteropServices.DllImport("msvcrt.dll",
                                              SetLastError = true,
                                              CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    public static extern void delete(void* p0);

    [System.Runtime.InteropServices.DllImport("msvcrt.dll",
                                              SetLastError = true,
                                              CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    public static extern void* @new(uint p0);

    [System.Runtime.InteropServices.DllImport("msvcrt.dll",
                                              SetLastError = true,
                                              CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    public static extern sbyte* strrchr(sbyte* p0, int p1);

    [System.Runtime.InteropServices.DllImport("gdi32.dll",
                                              SetLastError = true,
                                              CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    public static extern int DeleteDC(HDC__* p0);

    [System.Runtime.InteropServices.DllImport("gdi32.dll",
                                              SetLastError = true,
                                              CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    public static extern HBITMAP__* CreateDIBSection(HDC__* p0, tagBITMAPINFO* p1, uint p2, void** p3, void* p4, uint p5);

    [System.Runtime.InteropServices.DllImport("gdi32.dll",
                                              SetLastError = true,
                                              CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    public static extern int StretchBlt(HDC__* p0, int p1, int p2, int p3, int p4, HDC__* p5, int p6, int p7, int p8, int p9, uint p10);

    [System.Runtime.InteropServices.DllImport("gdi32.dll",
                                              SetLastError = true,
                                              CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    public static extern int SetBrushOrgEx(HDC__* p0, int p1, int p2, tagPOINT* p3);

    [System.Runtime.InteropServices.DllImport("kernel32.dll",
                                              SetLastError = true,
                                              CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    public static extern uint GetLastError();

    [System.Runtime.InteropServices.DllImport("gdi32.dll",
                                              SetLastError = true,
                                              CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    public static extern int DeleteObject(void* p0);

    [System.Runtime.InteropServices.DllImport("gdi32.dll",
                                              SetLastError = true,
                                              CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    public static extern void* SelectObject(HDC__* p0, void* p1);

    [System.Runtime.InteropServices.DllImport("gdi32.dll",
                                              SetLastError = true,
                                              CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    public static extern HDC__* CreateCompatibleDC(HDC__* p0);

    [System.Runtime.InteropServices.DllImport("msvcrt.dll",
                                              SetLastError = true,
                                              CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    public static extern void _wassert(char* p0, char* p1, uint p2);

    [System.Runtime.InteropServices.DllImport("gdi32.dll",
                                              SetLastError = true,
                                              CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    public static extern int SetStretchBltMode(HDC__* p0, int p1);

    [System.Runtime.InteropServices.DllImport("kernel32.dll",
                                              SetLastError = true,
                                              CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    public static extern void GlobalMemoryStatus(_MEMORYSTATUS* p0);

    [System.Runtime.InteropServices.DllImport("msvcrt.dll",
                                              SetLastError = true,
                                              CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    public static extern int _stricmp(sbyte* p0, sbyte* p1);

    [System.Runtime.InteropServices.DllImport("user32.dll",
                                              SetLastError = true,
                                              CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    public static extern int ScreenToClient(HWND__* p0, tagPOINT* p1);

    [System.Runtime.InteropServices.DllImport("user32.dll",
                                              SetLastError = true,
                                              CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    public static extern int GetWindowRect(HWND__* p0, tagRECT* p1);

    /// <summary>
    /// GetMoviePath passes its buffer and length straight through. The call returns 0 on failure.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("kernel32.dll",
                                              SetLastError = true,
                                              CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    public static extern uint GetCurrentDirectoryA(uint p0, sbyte* p1);

    [System.Runtime.InteropServices.DllImport("shell32.dll",
                                              SetLastError = true,
                                              CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    public static extern int SHGetPathFromIDListA(_ITEMIDLIST* p0, sbyte* p1);

    [System.Runtime.InteropServices.DllImport("shell32.dll",
                                              SetLastError = true,
                                              CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    public static extern int SHGetMalloc(IMalloc** p0);

    [System.Runtime.InteropServices.DllImport("user32.dll",
                                              SetLastError = true,
                                              CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    public static extern HWND__* FindWindowExA(HWND__* p0, HWND__* p1, sbyte* p2, sbyte* p3);

    [System.Runtime.InteropServices.DllImport("user32.dll",
                                              SetLastError = true,
                                              CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    public static extern int GetClientRect(HWND__* p0, tagRECT* p1);

    [System.Runtime.InteropServices.DllImport("user32.dll",
                                              SetLastError = true,
                                              CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    public static extern int SendMessageA(HWND__* p0, uint p1, uint p2, int p3);

    [System.Runtime.InteropServices.DllImport("shell32.dll",
                                              SetLastError = true,
                                              CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    public static extern uint SHGetFileInfoA(sbyte* p0, uint p1, _SHFILEINFOA* p2, uint p3, uint p4);

    [System.Runtime.InteropServices.DllImport("msvcrt.dll",
                                              SetLastError = true,
                                              CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    public static extern sbyte* strncpy(sbyte* p0, sbyte* p1, uint p2);

    [System.Runtime.InteropServices.DllImport("user32.dll",
                                              SetLastError = true,
                                              CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    public static extern int SetWindowLongA(HWND__* p0, int p1, int p2);

    [System.Runtime.InteropServices.DllImport("user32.dll",
                                              SetLastError = true,
                                              CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    public static extern int GetWindowLongA(HWND__* p0, int p1);

    [System.Runtime.InteropServices.DllImport("user32.dll",
                                              SetLastError = true,
                                              CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    public static extern HWND__* GetDlgItem(HWND__* p0, int p1);

    [System.Runtime.InteropServices.DllImport("msvcrt.dll",
                                              SetLastError = true,
                                              CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    public static extern int _access(sbyte* p0, int p1);

    [System.Runtime.InteropServices.DllImport("user32.dll",
                                              SetLastError = true,
                                              CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    public static extern int EnableWindow(HWND__* p0, int p1);

    [System.Runtime.InteropServices.DllImport("shell32.dll",
                                              SetLastError = true,
                                              CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    public static extern _ITEMIDLIST* SHBrowseForFolderA(_browseinfoA* p0);

    [System.Runtime.InteropServices.DllImport("user32.dll",
                                              SetLastError = true,
                                              CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    public static extern int MoveWindow(HWND__* p0, int p1, int p2, int p3, int p4, int p5);

    /// <summary>
    /// FileOpen, FileCreate, FileClose, WritePermitted and DestroyTiming all release handles
    /// through this call. The waitable timer made in ConstructTiming is also closed here.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("kernel32.dll",
                                              SetLastError = true,
                                              CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    public static extern int CloseHandle(void* p0);

    [System.Runtime.InteropServices.DllImport("kernel32.dll",
                                              SetLastError = true,
                                              CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    public static extern int ReadFile(void* p0, void* p1, uint p2, uint* p3, _OVERLAPPED* p4);

    [System.Runtime.InteropServices.DllImport("kernel32.dll",
                                              SetLastError = true,
                                              CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    public static extern int WriteFile(void* p0, void* p1, uint p2, uint* p3, _OVERLAPPED* p4);

    /// <summary>
    /// FileSeek passes a null high-word pointer, so only a 32-bit signed distance is moved.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("kernel32.dll",
                                              SetLastError = true,
                                              CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    public static extern uint SetFilePointer(void* p0, int p1, int* p2, uint p3);

    /// <summary>
    /// FileSize passes null for the high word, so only the low 32 bits of the size come back.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("kernel32.dll",
                                              SetLastError = true,
                                              CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    public static extern uint GetFileSize(void* p0, uint* p1);

    /// <summary>
    /// FileOpen, FileCreate and WritePermitted pass null security attributes and a null template
    /// handle. Only the disposition and flags differ between them.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("kernel32.dll",
                                              SetLastError = true,
                                              CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    public static extern void* CreateFileA(sbyte* p0, uint p1, uint p2, _SECURITY_ATTRIBUTES* p3, uint p4, uint p5, void* p6);

    [System.Runtime.InteropServices.DllImport("kernel32.dll",
                                              SetLastError = true,
                                              CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    public static extern int DeleteFileA(sbyte* p0);

    [System.Runtime.InteropServices.DllImport("msvcrt.dll",
                                              SetLastError = true,
                                              CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    public static extern long _time64(long* p0);

    [System.Runtime.InteropServices.DllImport("msvcrt.dll",
                                              SetLastError = true,
                                              CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    public static extern int strncpy_s(sbyte* p0, uint p1, sbyte* p2, uint p3);

    /// <summary>
    /// GetLastWriteTime asks only for the last-write time and passes null for the creation and
    /// access times.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("kernel32.dll",
                                              SetLastError = true,
                                              CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    public static extern int GetFileTime(void* p0, _FILETIME* p1, _FILETIME* p2, _FILETIME* p3);

    [System.Runtime.InteropServices.DllImport("msvcrt.dll",
                                              SetLastError = true,
                                              CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    public static extern int strcat_s(sbyte* p0, uint p1, sbyte* p2);

    [System.Runtime.InteropServices.DllImport("msvcrt.dll",
                                              SetLastError = true,
                                              CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    public static extern tm* _localtime64(long* p0);

    [System.Runtime.InteropServices.DllImport("user32.dll",
                                              SetLastError = true,
                                              CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    public static extern int FillRect(HDC__* p0, tagRECT* p1, HBRUSH__* p2);

    [System.Runtime.InteropServices.DllImport("kernel32.dll",
                                              SetLastError = true,
                                              CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    public static extern int FindNextFileA(void* p0, _WIN32_FIND_DATAA* p1);

    /// <summary>
    /// FillTimingInformation allocates its sample arrays here, and they are released only through
    /// CoTaskMemFree below. The two calls must stay paired.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("ole32.dll",
                                              SetLastError = true,
                                              CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    public static extern void* CoTaskMemAlloc(uint p0);

    [System.Runtime.InteropServices.DllImport("kernel32.dll",
                                              SetLastError = true,
                                              CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    public static extern int WritePrivateProfileStringA(sbyte* p0, sbyte* p1, sbyte* p2, sbyte* p3);

    [System.Runtime.InteropServices.DllImport("ole32.dll",
                                              SetLastError = true,
                                              CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    public static extern void CoTaskMemFree(void* p0);

    [System.Runtime.InteropServices.DllImport("kernel32.dll",
                                              SetLastError = true,
                                              CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    public static extern int FindClose(void* p0);

    [System.Runtime.InteropServices.DllImport("kernel32.dll",
                                              SetLastError = true,
                                              CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    public static extern int SetFileAttributesA(sbyte* p0, uint p1);

    [System.Runtime.InteropServices.DllImport("msvcrt.dll",
                                              SetLastError = true,
                                              CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    public static extern sbyte* _strdup(sbyte* p0);

    [System.Runtime.InteropServices.DllImport("kernel32.dll",
                                              SetLastError = true,
                                              CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    public static extern void* FindFirstFileA(sbyte* p0, _WIN32_FIND_DATAA* p1);

    [System.Runtime.InteropServices.DllImport("kernel32.dll",
                                              SetLastError = true,
                                              CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    public static extern int SetCurrentDirectoryA(sbyte* p0);

    [System.Runtime.InteropServices.DllImport("kernel32.dll",
                                              SetLastError = true,
                                              CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    public static extern int CreateDirectoryA(sbyte* p0, _SECURITY_ATTRIBUTES* p1);

    /// <summary>
    /// FileExists and DirectoryExists call this with a non-null path only.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("kernel32.dll",
                                              SetLastError = true,
                                              CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    public static extern uint GetFileAttributesA(sbyte* p0);

    [System.Runtime.InteropServices.DllImport("msvcrt.dll",
                                              SetLastError = true,
                                              CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    public static extern int strtol(sbyte* p0, sbyte** p1, int p2);

    /// <summary>
    /// This is a millisecond tick count. Timing keeps its start value and all timestamps in these
    /// units.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("kernel32.dll",
                                              SetLastError = true,
                                              CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    public static extern uint GetTickCount();

    [System.Runtime.InteropServices.DllImport("user32.dll",
                                              SetLastError = true,
                                              CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    public static extern HBRUSH__* GetSysColorBrush(int p0);

    [System.Runtime.InteropServices.DllImport("kernel32.dll",
                                              SetLastError = true,
                                              CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    public static extern int CompareFileTime(_FILETIME* p0, _FILETIME* p1);

    /// <summary>
    /// FreePtr releases C runtime blocks, such as strings returned by _strdup.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("msvcrt.dll",
                                              SetLastError = true,
                                              CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    public static extern void free(void* p0);

    [System.Runtime.InteropServices.DllImport("kernel32.dll",
                                              SetLastError = true,
                                              CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    public static extern uint GetFullPathNameA(sbyte* p0, uint p1, sbyte* p2, sbyte** p3);

    [System.Runtime.InteropServices.DllImport("kernel32.dll",
                                              SetLastError = true,
                                              CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    public static extern HINSTANCE__* GetModuleHandleA(sbyte* p0);

    [System.Runtime.InteropServices.DllImport("kernel32.dll",
                                              SetLastError = true,
                                              CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    public static extern void* LockResource(void* p0);

    [System.Runtime.InteropServices.DllImport("kernel32.dll",
                                              SetLastError = true,
                                              CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    public static extern uint SizeofResource(HINSTANCE__* p0, HRSRC__* p1);

    [System.Runtime.InteropServices.DllImport("kernel32.dll",
                                              SetLastError = true,
                                              CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    public static extern void* LoadResource(HINSTANCE__* p0, HRSRC__* p1);

    [System.Runtime.InteropServices.DllImport("kernel32.dll",
                                              SetLastError = true,
                                              CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    public static extern HRSRC__* FindResourceA(HINSTANCE__* p0, sbyte* p1, sbyte* p2);

    [System.Runtime.InteropServices.DllImport("kernel32.dll",
                                              SetLastError = true,
                                              CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    public static extern HINSTANCE__* LoadLibraryA(sbyte* p0);

    /// <summary>
    /// WaitForTimestamp sleeps in 1 ms steps between tick checks rather than spinning without a
    /// pause.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("kernel32.dll",
                                              SetLastError = true,
                                              CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    public static extern void Sleep(uint p0);

    [System.Runtime.InteropServices.DllImport("kernel32.dll",
                                              SetLastError = true,
                                              CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    public static extern int FreeLibrary(HINSTANCE__* p0);

    /// <summary>
    /// ConstructTiming and InitTiming call this with null attributes, manual reset set to 1 and no
    /// name.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("kernel32.dll",
                                              SetLastError = true,
                                              CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    public static extern void* CreateWaitableTimerA(_SECURITY_ATTRIBUTES* p0, int p1, sbyte* p2);
    //-Reference to external methods---------------------------------------------------------

    internal static unsafe void* GetLine(Bitmap* a, int y)
    {
        // The height at offset 12 is read as unsigned, so the single unsigned test below also
        // rejects a negative y, which would convert to a huge value.
        var u = (uint)(*(int*)((byte*)a + 12));
        int t;
        if ((uint)y < u)
        {
            // Bytes per pixel come from rounding the bit depth at offset 18 up to whole bytes.
            // That value times the width at offset 8 is then rounded up to a multiple of 4 to give
            // the row stride. Rows are stored bottom-up, so row y starts (height - y - 1) strides
            // past the pixel base pointer at offset 16428. For example, width 10 at depth 24 gives
            // 3 bytes per pixel and 30 bytes, rounded to a 32-byte stride. With height 100, row 0
            // then sits 32 * 99 = 3168 bytes in.
            t = ((((*(ushort*)((byte*)a + 4 + 14) + 7 >> 3)
                   * *(int*)((byte*)a + 4 + 4) + 3) & -4) * ((int)u
                                                             - y - 1) + *(int*)((byte*)a + 16428));
        }
        else
        {
            // An out-of-range row yields a null pointer. GetPixel tests for this before it indexes
            // into the row.
            t = 0;
        }
        return (void*)t;
    }

    internal static unsafe int Pixmap(Bitmap* a)
    {
        // This forwards the bitmap's own width (offset 8), height (offset 12) and bit depth
        // (offset 18) to the four-argument overload.
        return Pixmap(a, *(int*)((byte*)a + 8), *(int*)((byte*)a + 12), *(ushort*)((byte*)a + 18));
    }

    /// <summary>
    /// This returns 1 only when width, height and bit depth all equal the arguments. The pixel
    /// contents are not compared.
    /// </summary>
    internal static unsafe int IsCompatible(Bitmap* a, int width, int height, int depth)
    {
        int t;
        if (*(int*)((byte*)a + 8) == width
            && *(int*)((byte*)a + 12) == height
            && *(ushort*)((byte*)a + 18) == depth)
        {
            t = 1;
        }
        else
        {
            t = 0;
        }
        return t;
    }

    internal static unsafe uint CalculatePitch(tagBITMAPINFOHEADER* header)
    {
        // This is the same 4-byte-aligned row stride formula as in GetLine, read from a standard
        // BITMAPINFOHEADER (width at 4, height at 8, bit count at 14). It is then multiplied by
        // the height, so the result is the byte size of the whole image rather than one row. For
        // example, 10 pixels at 24 bits gives a 32-byte stride, and with height 100 the method
        // returns 3200.
        return (uint)(((((*(ushort*)((byte*)header + 14) + 7u) >> 3)
                        * *(int*)((byte*)header + 4) + 3) & -4) * *(int*)((byte*)header + 8));
    }

    internal static unsafe int QuerySaveOldFileFormat(sbyte* reason, sbyte* filename)
    {
        // The answer is cached in RelaxedCompatibility. Once the user says yes, later calls return
        // 1 without asking again. A no stores 0, so the question is asked again on the next call.
        if (RelaxedCompatibility == 0)
        {
            // The dialog text is the reason string followed directly by the quoted file name.
            RelaxedCompatibility = TIDA.Controls.MessageDialog.Question(string.Format(
                    "{0}'{1}'.\r\nDo you wish to enable relaxed compatibility mode?",
                    new string(reason),
                    new string(filename))) ? 1 : 0;
        }
        return RelaxedCompatibility;
    }

    /// <summary>
    /// Every field is zeroed except offset 8, which starts at -1. Callers that read offset 8 must
    /// treat -1 as the initial state.
    /// </summary>
    internal static unsafe SequenceBuffer* ConstructSequenceBuffer(SequenceBuffer* a)
    {
        *(int*)a = 0;
        *(int*)((byte*)a + 4) = 0;
        *(int*)((byte*)a + 8) = -1;
        *(int*)((byte*)a + 12) = 0;
        *(int*)((byte*)a + 16) = 0;
        return a;
    }

    internal static unsafe void DestroySequenceBuffer(SequenceBuffer* a)
    {
        // Destruction is delegated entirely to ClearSequenceBuffer, so whatever that call releases
        // is all the buffer gives back.
        ClearSequenceBuffer(a);
    }

    /// <summary>
    /// The File struct keeps one handle at offset 4. Opening closes any handle already there, so
    /// reusing a File object does not leak the previous handle.
    /// </summary>
    internal static unsafe int FileOpen(File* a, sbyte* filename, File.AccessMode.Enum accessMode, File.ShareMode.Enum shareMode)
    {
        void* fileHandle;
        var fileHandleOld = (uint)*(int*)((byte*)a + 4);
        // A handle field of 0 or all ones means no handle is held. Both values are skipped so the
        // close call is never made on them.
        if (0 != fileHandleOld && INVALID_FILE_HANDLE != fileHandleOld)
        {
            *(int*)((byte*)a + 4) = 0;
            // The field is cleared before the handle is closed, so the struct never keeps a handle
            // that has already been closed.
            CloseHandle((void*)fileHandleOld);
        }
        // OPEN_EXISTING means this fails, rather than creating a file, when the path does not
        // exist.
        fileHandle = CreateFileA(filename, (uint)accessMode, (uint)shareMode, null, OPEN_EXISTING, FILE_ATTRIBUTE_NORMAL, null);
        *(int*)((byte*)a + 4) = (int)fileHandle;
        int t;
        // The handle is stored even on failure, so the field may hold all ones afterwards. The
        // return value, 1 for a usable handle and 0 otherwise, is what callers should test. Later
        // closes skip that failure value.
        if (!(IntPtr.Zero == (IntPtr)fileHandle) && !(INVALID_HANDLE_VALUE == (IntPtr)fileHandle))
        {
            t = 1;
        }
        else
        {
            t = 0;
        }
        return t;
    }

    /// <summary>
    /// This follows the same close-then-open steps as FileOpen. The difference is CREATE_ALWAYS,
    /// which replaces any existing file with an empty one.
    /// </summary>
    internal static unsafe int FileCreate(File* a, sbyte* filename, File.AccessMode.Enum accessMode, File.ShareMode.Enum shareMode)
    {
        void* fileHandle;
        var fileHandleOld = (uint)*(int*)((byte*)a + 4);
        if (0 != fileHandleOld && INVALID_FILE_HANDLE != fileHandleOld)
        {
            *(int*)((byte*)a + 4) = 0;
            CloseHandle((void*)fileHandleOld);
        }
        fileHandle = CreateFileA(filename, (uint)accessMode, (uint)shareMode, null, CREATE_ALWAYS, FILE_ATTRIBUTE_NORMAL, null);
        *(int*)((byte*)a + 4) = (int)fileHandle;
        int t;
        if (!(IntPtr.Zero == (IntPtr)fileHandle) && !(INVALID_HANDLE_VALUE == (IntPtr)fileHandle))
        {
            t = 1;
        }
        else
        {
            t = 0;
        }
        return t;
    }

    /// <summary>
    /// This closes and clears the held handle. Calling it again, or on a File that never opened,
    /// does nothing because the field is already 0.
    /// </summary>
    internal static unsafe void FileClose(File* a)
    {
        var fileHandleOld = (uint)*(int*)((byte*)a + 4);
        if (0 != fileHandleOld && INVALID_FILE_HANDLE != fileHandleOld)
        {
            *(int*)((byte*)a + 4) = 0;
            CloseHandle((void*)fileHandleOld);
        }
    }

    internal static unsafe uint FileSize(File* a)
    {
        // On failure GetFileSize returns all ones. That value cannot be told apart from a real low
        // word of that size here, because the high word is discarded.
        return GetFileSize((void*)*(int*)((byte*)a + 4), null);
    }

    internal static unsafe uint FileSeek(File* a, uint offset, uint method)
    {
        // The unsigned offset is reinterpreted as a signed distance, so values of 2^31 and above
        // move backwards. method is passed straight through as the move origin.
        return SetFilePointer((void*)*(int*)((byte*)a + 4), (int)offset, null, method);
    }

    internal static unsafe int SetCurrentDirectory(sbyte* lpPathName)
    {
        return SetCurrentDirectoryA(lpPathName);
    }

    internal static unsafe int DeleteFile(sbyte* lpFileName)
    {
        return DeleteFileA(lpFileName);
    }

    /// <summary>
    /// Two bitmaps match when width, height and bit depth agree. Row data and pixel contents are
    /// not compared.
    /// </summary>
    internal static unsafe int IsCompatible(Bitmap* a, Bitmap* other)
    {
        int t;
        if (*(int*)((byte*)a + 8) == *(int*)((byte*)other + 8)
            && *(int*)((byte*)a + 12) == *(int*)((byte*)other + 12)
            && *(ushort*)((byte*)a + 18) == *(ushort*)((byte*)other + 18))
        {
            t = 1;
        }
        else
        {
            t = 0;
        }
        return t;
    }

    /// <summary>
    /// This returns 0 both for a pixel whose value is 0 and for any x or y outside the bitmap, so
    /// callers cannot tell the two cases apart.
    /// </summary>
    internal static unsafe uint GetPixel(Bitmap* a, int x, int y)
    {
        var t = (byte*)GetLine(a, y);
        // x is compared as unsigned against the width at offset 8, so a negative x also fails the
        // test.
        if (!(null == t) && (uint)x < (uint)*(int*)((byte*)a + 8))
        {
            // The bit depth is rounded up to whole bytes and reduced by one, so 8, 16, 24 and 32
            // bits select cases 0 to 3. Depths above 32 bits fall through and give 0.
            switch ((*(ushort*)((byte*)a + 18) + 7 >> 3) - 1)
            {
                case 0:
                    return *((byte*)t + x);

                case 1:
                    return *(ushort*)(x * 2 + (byte*)t);

                case 2:
                    // A 3-byte pixel is read as a 16-bit low part plus a third byte shifted into
                    // bits 16 to 23. The bytes 0x11, 0x22, 0x33 in memory give 0x332211.
                    return (uint)(*(ushort*)((x * 3) + (byte*)t) | *((x * 3) + 2 + (byte*)t) << 16);

                case 3:
                    return (uint)*(int*)((x * 4) + (byte*)t);
            }
        }
        return 0;
    }

    internal static unsafe void FreeStringConv(StringConvA* a)
    {
        // The pointer at offset 0 is released with Marshal.FreeHGlobal, so it must have been
        // allocated with Marshal.AllocHGlobal.
        var p = new IntPtr(*(int*)a);
        Marshal.FreeHGlobal(p);
    }

    /// <summary>
    /// This stores the current tick count at offset 20 as the reference point. Timestamps recorded
    /// by the three-argument RestartTiming and awaited by WaitForTimestamp are relative to it.
    /// </summary>
    internal static unsafe void RestartTiming(Timing* a)
    {
        *(int*)((byte*)a + 20) = (int)GetTickCount();
    }

    internal static unsafe int GetLastWriteTime(File* a, _FILETIME* lastWriteTime)
    {
        // This returns the nonzero or zero result of GetFileTime. The time is written only into
        // lastWriteTime.
        return GetFileTime((void*)*(int*)((byte*)a + 4), null, null, lastWriteTime);
    }

    internal static unsafe void ThrowError(sbyte* location, CameraError error)
    {
        // This does not raise an exception itself. It forwards the location and code to SetError
        // with 0 as the third argument.
        SetError(location, error, 0);
    }

    internal static unsafe void ThrowError(sbyte* location, RuntimeError* error)
    {
        // The error code is taken from offset 4 of the runtime error and converted to CameraError.
        // The int at offset 8 is passed as SetError's third argument.
        SetError(location, (CameraError)(*(int*)((byte*)error + 4)), *(int*)((byte*)error + 8));
    }

    /// <summary>
    /// The context owns the renderer pointer at offset 0. Installing a new renderer deletes the old
    /// one, and passing null deletes the current one and leaves the field empty.
    /// </summary>
    internal static unsafe void SetBitmapRenderer(RenderContext* a, BitmapRenderer* renderer)
    {
        var old = (BitmapRenderer*)*(int*)a;
        *(int*)a = (int)renderer;
        // Without this check, installing the same renderer again would delete the object that is
        // now installed.
        if (old != renderer)
        {
            delete(old);
        }
    }

    /// <summary>
    /// Any path that can be queried counts, so an existing directory also returns 1. A null path
    /// returns 0 without calling the API.
    /// </summary>
    internal static unsafe int FileExists(sbyte* path)
    {
        int t;
        if (!(null == path) && GetFileAttributesA(path) != INVALID_FILE_ATTRIBUTES)
        {
            t = 1;
        }
        else
        {
            t = 0;
        }
        return t;
    }

    internal static unsafe int DirectoryExists(sbyte* path)
    {
        if (!(null == path))
        {
            var attributes = GetFileAttributesA(path);
            // The attribute value is checked for the all-ones failure value first, because that
            // value also has the directory bit set and would otherwise pass.
            if (INVALID_FILE_ATTRIBUTES != attributes && FILE_ATTRIBUTE_DIRECTORY == (attributes & FILE_ATTRIBUTE_DIRECTORY))
            {
                return 1;
            }
        }
        return 0;
    }

    /// <summary>
    /// This reports whether the path can be opened for writing, returning 1 or 0. A null path
    /// returns 0.
    /// </summary>
    internal static unsafe int WritePermitted(sbyte* path)
    {
        if (!(null == path))
        {
            // Because of OPEN_ALWAYS, a path that does not exist is created as an empty file, and
            // it is left in place after the handle is closed.
            var handle = CreateFileA(path, GENERIC_WRITE, FILE_SHARE_READ, null, OPEN_ALWAYS, 0, null);
            if (!(INVALID_HANDLE_VALUE == (IntPtr)handle))
            {
                CloseHandle(handle);
                return 1;
            }
        }
        return 0;
    }

    /// <summary>
    /// The range is half-open, [first, last). An empty range (first equal to last) returns 1.
    /// </summary>
    internal static unsafe int IsAllDigits(sbyte* first, sbyte* last)
    {
        while (first < last)
        {
            var character = *first;
            // Characters are signed bytes, so bytes at or above 0x80 read as negative values and
            // are rejected by the lower bound.
            if ((character < '0') || ('9' < character))
            {
                return 0;
            }
            ++first;
        }
        return 1;
    }

    /// <summary>
    /// This returns the module-wide sequence count that ConstructTiming and InitTiming use to size
    /// the timestamp table.
    /// </summary>
    internal static int GetSequenceCount()
    {
        return SequenceCount;
    }

    /// <summary>
    /// ImagesPerSequence also sets the stride for frame numbers in FillTimingInformation.
    /// </summary>
    internal static int GetImagesPerSequence()
    {
        return ImagesPerSequence;
    }

    /// <summary>
    /// This only stores the flag. The code that reads Antialiasing decides what it does.
    /// </summary>
    internal static void SetAntialiasing(int enable)
    {
        Antialiasing = enable;
    }

    internal static unsafe int GetMoviePath(sbyte* path, uint len)
    {
        // The current working directory is used as the movie path. This returns 1 whenever
        // GetCurrentDirectoryA returns a nonzero length.
        return GetCurrentDirectoryA(len, path) != 0 ? 1 : 0;
    }

    /// <summary>
    /// The four ints at offsets 0 to 12 start at -1, and the sample pointer (20), capacity (24) and
    /// the int at 16 start at 0. A zero capacity makes the first FillTimingInformation call
    /// allocate.
    /// </summary>
    internal static unsafe SampleEventArgsIntern* ConstructSampleEventArgs(SampleEventArgsIntern* a)
    {
        *(int*)a = -1;
        *(int*)((byte*)a + 4) = -1;
        *(int*)((byte*)a + 8) = -1;
        *(int*)((byte*)a + 12) = -1;
        *(int*)((byte*)a + 24) = 0;
        *(int*)((byte*)a + 16) = 0;
        *(int*)((byte*)a + 20) = 0;
        return a;
    }

    internal static unsafe void DestroySampleEventArgs(SampleEventArgsIntern* a)
    {
        // The sample pointer is read into a local and the fields are cleared before the free, so
        // the struct never points at freed memory.
        var t = (SampleEventArgs.Sample*)*(int*)((byte*)a + 20);
        *(int*)((byte*)a + 24) = 0;
        *(int*)((byte*)a + 16) = 0;
        *(int*)((byte*)a + 20) = 0;
        // The sample array came from CoTaskMemAlloc in FillTimingInformation, so it is released
        // with the matching CoTaskMemFree.
        if (!(null == t))
        {
            CoTaskMemFree(t);
        }
        *(int*)a = -1;
        *(int*)((byte*)a + 4) = -1;
        *(int*)((byte*)a + 8) = -1;
        *(int*)((byte*)a + 12) = -1;
        *(int*)((byte*)a + 24) = 0;
        *(int*)((byte*)a + 16) = 0;
        *(int*)((byte*)a + 20) = 0;
    }

    /// <summary>
    /// The sequence (offset 0) and image (offset 4) in e select the frame. This writes the frame's
    /// timestamp to offset 8 and its running frame number to offset 12, where sequence *
    /// ImagesPerSequence + image gives 2 * 100 + 5 = 205 for sequence 2, image 5, with 100 images
    /// per sequence. It then fills one 12-byte sample per region across all analysis contexts.
    /// </summary>
    internal static unsafe void FillTimingInformation(Timing* timing, SampleEventArgsIntern* e)
    {
        int index;
        var regionCount = 0;
        IEnumerator<Imaging.Model.Analysis.AnalysisContext> contexts;
        // The first pass only adds up the region counts so the sample array can be sized before
        // any result is written.
        var counting = Imaging.PlaybackRecordSupport.AnalysisContexts.GetEnumerator();
        try
        {
            while (counting.MoveNext())
            {
                regionCount = counting.Current.Regions.Count + regionCount;
            }
        }
        finally
        {
            if (counting != null)
            {
                counting.Dispose();
            }
        }
        *(int*)((byte*)e + 8) = GetTimestamp(timing, *(int*)e, *(int*)((byte*)e + 4));
        *(int*)((byte*)e + 12) = *(int*)e * ImagesPerSequence + *(int*)((byte*)e + 4);
        double[] results;
        Imaging.Model.Analysis.AnalysisContext context;
        // The array grows only when the total region count exceeds the capacity at offset 24. It
        // never shrinks, and the old contents are not kept because every slot is rewritten below.
        if (regionCount > *(int*)((byte*)e + 24))
        {
            var samples = (SampleEventArgs.Sample*)*(int*)((byte*)e + 20);
            *(int*)((byte*)e + 24) = 0;
            *(int*)((byte*)e + 16) = 0;
            *(int*)((byte*)e + 20) = 0;
            if (!(null == samples))
            {
                CoTaskMemFree(samples);
            }
            *(int*)((byte*)e + 20) = (int)CoTaskMemAlloc((uint)(regionCount * 12));
            *(int*)((byte*)e + 24) = regionCount;
        }
        *(int*)((byte*)e + 16) = 0;
        // index is a slot in the sample array and runs across all contexts in enumeration order.
        index = 0;
        contexts = Imaging.PlaybackRecordSupport.AnalysisContexts.GetEnumerator();
        try
        {
            while (contexts.MoveNext())
            {
                context = contexts.Current;
                // The context returns results for this sequence and image, or null when it has
                // none for them.
                results = context.GetResults(*(int*)e, *(int*)((byte*)e + 4));
                if (null != results)
                {
                    for (var resultIndex = 0; resultIndex < results.Length; resultIndex++)
                    {
                        // Each result takes the next consecutive slot, so one context's results
                        // sit side by side.
                        AddSample(e, index, results[resultIndex]);
                        index = index + 1;
                    }
                }
                else
                {
                    // When a context has no results, its slots are skipped rather than reused.
                    // Later contexts keep fixed positions: with contexts of 2 and 3 regions and no
                    // results from the first, the second fills slots 2, 3 and 4.
                    index = context.Regions.Count + index;
                }
            }
        }
        finally
        {
            if (contexts != null)
            {
                contexts.Dispose();
            }
        }
    }

    /// <summary>
    /// This finds the last occurrence of token in [first, last], with last inclusive. A null first
    /// returns null.
    /// </summary>
    internal static unsafe sbyte* StrRChr(sbyte* first, sbyte* last, sbyte token)
    {
        if (null != first)
        {
            // With no last pointer, the scan starts at the character just before the terminating
            // zero. For an empty string that position is before first, so the loop does not run
            // and the result is null.
            if (null == last)
            {
                var end = first;
                while (0 != *end)
                {
                    end++;
                }
                last = end - 1;
            }
            // The scan moves backwards, so the match nearest to last wins, and last itself is
            // checked first.
            while (last >= first)
            {
                if (token == *last)
                {
                    return last;
                }
                --last;
            }
        }
        return null;
    }

    /// <summary>
    /// This raises _X to an integer power by binary exponentiation, using one multiply per set bit
    /// plus one squaring per remaining bit. For 2^5 (binary 101): t becomes 2 and X becomes 4, then
    /// bit 0 is skipped and X becomes 16, then t becomes 32.
    /// </summary>
    internal static double Pow(double _X, int _Y)
    {
        uint u;
        if (_Y >= 0)
        {
            u = (uint)_Y;
        }
        else
        {
            // Negating int.MinValue and converting to uint gives 2147483648, which is the right
            // magnitude, so that extreme exponent still works.
            u = (uint)(-_Y);
        }
        var t = 1.0;
        // The loop breaks before the last squaring, so _X is never squared once no bits remain. An
        // exponent of 0 leaves t at 1.
        while (true)
        {
            if (0 != (u & 1))
            {
                t = t * _X;
            }
            u >>= 1;
            if (0 == u)
            {
                break;
            }
            _X = _X * _X;
        }
        // A negative exponent returns the reciprocal: Pow(2, -3) gives 1 / 8 = 0.125.
        return _Y < 0 ? 1.0 / t : t;
    }

    /// <summary>
    /// The caller's pointer is cleared before it is freed, so calling this twice, or on a pointer
    /// already zero, frees nothing twice.
    /// </summary>
    internal static unsafe void FreePtr(sbyte** ptr)
    {
        var s = (uint)*(int*)ptr;
        if (0 != s)
        {
            *(int*)ptr = 0;
            free((void*)s);
        }
    }

    /// <summary>
    /// This limits *v to [*l, *h], with the lower bound checked first. v = 5, l = 0, h = 3 gives 3,
    /// and v = -1 gives 0. If l is greater than h, a value below l returns l and any other value
    /// returns h.
    /// </summary>
    internal static unsafe int Clamp(int* v, int* l, int* h)
    {
        var t = *v;
        var low = *l;
        if (t >= low)
        {
            var high = *h;
            return t <= high ? t : high;
        }
        return low;
    }

    /// <summary>
    /// This copies 16-bit source samples into an 8-bit destination, keeping bits 4 to 11 of each
    /// sample. The loop runs once per destination byte, so the source must hold at least that many
    /// 16-bit samples.
    /// </summary>
    internal static unsafe void ConvertTo8Bit(Bitmap* dst, Bitmap* src, int* lut)
    {
        var source = (ushort*)*(int*)((byte*)src + 16428);
        var target = (byte*)*(int*)((byte*)dst + 16428);
        // The byte count at offset 24 of the destination bounds the loop. With one byte per pixel,
        // that count is also the pixel count.
        var end = target + *(int*)((byte*)dst + 24);
        for (; target < end; ++target, ++source)
        {
            // Without a table the shifted value is stored directly: 0x0ABC becomes 0xAB. With a
            // table, the same 8-bit value indexes lut, so lut needs 256 entries and each result is
            // truncated to a byte.
            if (null == lut)
            {
                *(sbyte*)target = (sbyte)(*source >> 4);
            }
            else
            {
                *(sbyte*)target = (sbyte)lut[(byte)(*source >> 4)];
            }
        }
    }

    /// <summary>
    /// This widens 8-bit source pixels to 12-bit values in a 16-bit destination, optionally mapped
    /// through lut.
    /// </summary>
    internal static unsafe void ConvertTo16Bit(Bitmap* dst, Bitmap* src, int* lut)
    {
        var source = (byte*)*(int*)((byte*)src + 16428);
        var target = (ushort*)*(int*)((byte*)dst + 16428);
        // The destination byte count at offset 24 is halved to give the number of 16-bit pixels,
        // and the same number of source bytes is read.
        var end = target + (*(int*)((byte*)dst + 24) >> 1);
        for (; target < end; ++target, ++source)
        {
            ushort value = *source;
            // The high nibble is copied into the low bits so the full range is covered: 0xAB
            // becomes 0xABA and 0xFF becomes 0xFFF. The largest value is 0xFFF, so lut needs 4096
            // entries.
            var expanded = (ushort)(value << 4) | value >> 4;
            if (null == lut)
            {
                *(short*)target = (short)expanded;
            }
            else
            {
                *(short*)target = (short)lut[expanded];
            }
        }
    }

    /// <summary>
    /// Every 16-bit source sample is replaced by lut[sample], and nothing else is done to the
    /// value. lut is required, must cover every value present (up to 65536 entries), and must
    /// itself hold any byte reordering. Each entry is truncated to 16 bits.
    /// </summary>
    internal static unsafe void ConvertToHostEndian(Bitmap* dst, Bitmap* src, int* lut)
    {
        var source = (ushort*)*(int*)((byte*)src + 16428);
        var target = (ushort*)*(int*)((byte*)dst + 16428);
        var end = target + (*(int*)((byte*)dst + 24) >> 1);
        for (; target < end; ++target, ++source)
        {
            *(short*)target = (short)lut[*source];
        }
    }

    internal static void InitializeAllocationCounter()
    {
    }

    /// <summary>
    /// This clears the fields before allocating, so AllocateTimestamps starts from null pointers.
    /// It sizes the table from the current sequence and images-per-sequence settings, creates the
    /// waitable timer at offset 24, and sets the count at offset 0 to the sequence count.
    /// </summary>
    internal static unsafe Timing* ConstructTiming(Timing* a)
    {
        *(int*)a = 0;
        *(int*)((byte*)a + 4) = 0;
        *(int*)((byte*)a + 8) = 0;
        *(int*)((byte*)a + 12) = 0;
        *(int*)((byte*)a + 16) = 0;
        *(int*)((byte*)a + 24) = 0;
        // The table must be allocated before offset 0 is set, because the count written afterwards
        // describes the table this call just made.
        AllocateTimestamps(a, GetSequenceCount(), GetImagesPerSequence(), 0);
        *(int*)((byte*)a + 24) = (int)CreateWaitableTimerA(null, 1, null);
        *(int*)a = GetSequenceCount();
        return a;
    }

    /// <summary>
    /// This repeats ConstructTiming without clearing the fields first, so it must only be called on
    /// a Timing whose fields are already valid. The handle held at offset 24 is overwritten without
    /// being closed here.
    /// </summary>
    internal static unsafe void InitTiming(Timing* a)
    {
        AllocateTimestamps(a, GetSequenceCount(), GetImagesPerSequence(), 0);
        *(int*)((byte*)a + 24) = (int)CreateWaitableTimerA(null, 1, null);
        *(int*)a = GetSequenceCount();
    }

    /// <summary>
    /// Each owned resource is released and its field zeroed: the blocks at 12 and 16 through
    /// delete, and the timer handle at 24 through CloseHandle. A second call finds all zeros and
    /// does nothing.
    /// </summary>
    internal static unsafe void DestroyTiming(Timing* a)
    {
        *(int*)a = 0;
        *(int*)((byte*)a + 8) = 0;
        uint t, s;
        // The pointers at 12 and 16 are released through delete, so whatever placed them there
        // must use the matching @new allocator.
        var u = (uint)*(int*)((byte*)a + 12);
        if (0 != u)
        {
            delete((void*)u);
            *(int*)((byte*)a + 12) = 0;
        }
        s = (uint)*(int*)((byte*)a + 16);
        if (0 != s)
        {
            delete((void*)s);
            *(int*)((byte*)a + 16) = 0;
        }
        t = (uint)*(int*)((byte*)a + 24);
        if (0 != t)
        {
            CloseHandle((void*)t);
            *(int*)((byte*)a + 24) = 0;
        }
    }

    /// <summary>
    /// This copies every timestamp into a Timing30 sized by the counts at offsets 0 and 4, and
    /// saves it under filename. For example, 3 sequences of 100 images copy 300 timestamps in
    /// sequence-major order.
    /// </summary>
    internal static unsafe void SaveTiming(Timing* a, sbyte* filename)
    {
        var timing = new Imaging.Serialization.Imaging30.Timing30(*(int*)a, *(int*)((byte*)a + 4));
        for (var sequence = 0; sequence < *(int*)a; sequence++)
        {
            for (var image = 0; image < *(int*)((byte*)a + 4); image++)
            {
                timing.SetTimestamp(sequence, image, GetTimestamp(a, sequence, image));
            }
        }
        Imaging.Serialization.Imaging30.Timing30.Support.Save(new string(filename), timing);
    }

    /// <summary>
    /// This reallocates the table with a fixed sequence capacity and exposureCount images, sets the
    /// count at offset 0 to zero, and restarts the reference tick. Later recordings are then
    /// relative to this call.
    /// </summary>
    internal static unsafe void ResetTiming(Timing* a, int exposureCount)
    {
        AllocateTimestamps(a, 500, exposureCount, 0);
        *(int*)a = 0;
        *(int*)((byte*)a + 20) = (int)GetTickCount();
    }

    internal static unsafe void RestartTiming(Timing* a, int sequence, int image)
    {
        // This records the milliseconds elapsed since the reference tick at offset 20 as the
        // timestamp of the given frame.
        SetTimestamp(a, sequence, image, (int)GetTickCount() - *(int*)((byte*)a + 20));
    }

    /// <summary>
    /// This blocks until the given frame's recorded offset from the reference tick has passed, then
    /// returns how many milliseconds late the return is.
    /// </summary>
    internal static unsafe uint WaitForTimestamp(Timing* a, int sequence, int image)
    {
        uint t;
        // The due tick is the reference tick plus the stored offset. With a reference of 1000 and
        // a timestamp of 250, the due tick is 1250.
        var due = (uint)(GetTimestamp(a, sequence, image) + *(int*)((byte*)a + 20));
        t = GetTickCount();
        if (due > t)
        {
            do
            {
                Sleep(1);
                t = GetTickCount();
            }
            while (due > t);
        }
        // If the due tick has already passed, the return is immediate and gives the lateness
        // directly: at tick 1300 with due 1250, it returns 50. Otherwise the result is the small
        // overshoot after the last Sleep.
        return t - due;
    }

    internal static unsafe int Min(int* a, int* b)
    {
        // This returns the smaller of the two pointed-to values. On a tie it returns *b, which
        // equals *a.
        return *a < *b ? *a : *b;
    }
}
