/*
 * Runs one workspace filesystem operation chosen by command-line arguments and writes its result
 * to standard output. The operations are stat, list, read, slice, hash, write, move, copy,
 * copy-tree, scan, scan-backup, purge, usage, mkdir, unlink-private and the link-* commands. Run
 * first pins every directory from the drive root down to the workspace root and checks the root's
 * identity and owner. It then checks the calling process and takes an exclusive lock before
 * dispatching. Paths below the root are opened relative to pinned parent handles kept in
 * Directories, and most operations compare identity, size, link count and timestamps before and
 * after their work. Any exception becomes a refusal message and exit code 1, and Main releases
 * every pinned handle at exit.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Win32.SafeHandles;

internal static class WorkspaceFilesHelper {
    /// <summary>
    /// Access and flag masks passed to CreateFileW, NtCreateFile and the by-handle calls; Open adds
    /// further access bits of its own to whatever a caller asks for.
    /// </summary>
    private const uint Read = 0x8000_0000;
    private const uint Write = 0x4000_0000;
    private const uint Delete = 0x0001_0000;
    private const uint Attributes = 0x0000_0080;
    private const uint DirectoryFlag = 0x0200_0000;
    private const uint ReparseFlag = 0x0020_0000;
    private const uint ReparseAttribute = 0x0000_0400;
    private const uint MountPoint = 0xA000_0003;
    /// <summary>
    /// The second argument makes the encoder throw on invalid UTF-16, so Valid's byte count also
    /// refuses names that hold lone surrogates.
    /// </summary>
    private static readonly Encoding Utf8 = new UTF8Encoding(false, true);
    /// <summary>
    /// Holds every directory handle opened by Pin or Make for the rest of the process; Main
    /// disposes them in reverse order of opening.
    /// </summary>
    private static readonly List<SafeFileHandle> Pins = new List<SafeFileHandle>();
    /// <summary>
    /// Maps a full path, compared case-insensitively, to an open directory handle; Open and Names
    /// resolve parents only through this map. Entries added by Tree and Run point at handles that
    /// close at the end of their using blocks, which is why lookups also test IsClosed.
    /// </summary>
    private static readonly Dictionary<string, SafeFileHandle> Directories = new Dictionary<string, SafeFileHandle>(StringComparer.OrdinalIgnoreCase);
    private static string Root;
    /// <summary>
    /// Volume serial of the workspace root, set by Run; Own refuses any handle on another volume.
    /// </summary>
    private static uint Device;
    /// <summary>
    /// Entry counter shared by a whole Tree or PrivateTree walk, including its recursion; Run
    /// resets it before each walk.
    /// </summary>
    private static int Count;
    /// <summary>
    /// Raw standard output, so file bytes from read and slice pass through unchanged.
    /// </summary>
    private static readonly Stream Output = Console.OpenStandardOutput();

    /// <summary>
    /// Mirrors the by-handle file information record. Identity joins the volume serial and the
    /// 64-bit file index; for example, volume 7 with IndexHigh 1 and IndexLow 2 gives
    /// "7:4294967298".
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] private struct Info {
        public uint Attributes;
        public System.Runtime.InteropServices.ComTypes.FILETIME Creation, Access, Modified;
        public uint Volume, SizeHigh, SizeLow, Links, IndexHigh, IndexLow;
        public bool Directory { get { return (Attributes & 0x10) != 0; } }
        public bool Reparse { get { return (Attributes & ReparseAttribute) != 0; } }
        /// <summary>
        /// Directories report size 0, so stat, scan and Same never depend on a directory's size
        /// fields.
        /// </summary>
        public ulong Size { get { return Directory ? 0 : (((ulong)SizeHigh << 32) | SizeLow); } }
        public string Identity { get { return Volume + ":" + (((ulong)IndexHigh << 32) | IndexLow); } }
    }
    /// <summary>
    /// Timestamps as 64-bit counts; Same compares only Write and Change.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] private struct BasicInfo { public long Creation, Access, Write, Change; public uint Attributes; }
    [StructLayout(LayoutKind.Sequential)] private struct ObjectAttributes { public uint Length; public IntPtr Root, Name; public uint Attributes; public IntPtr Security, Quality; }
    [StructLayout(LayoutKind.Sequential)] private struct IoStatus { public IntPtr Status, Information; }
    [StructLayout(LayoutKind.Sequential)] private struct UnicodeString { public ushort Length, MaximumLength; public IntPtr Buffer; }
    [StructLayout(LayoutKind.Sequential)] private struct ProcessInfo { public IntPtr Reserved1, Peb, Reserved2a, Reserved2b, Id, Parent; }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern SafeFileHandle CreateFileW(string path, uint access, uint share, IntPtr security, uint creation, uint flags, IntPtr template);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetFileInformationByHandle(SafeFileHandle file, out Info information);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetFileInformationByHandleEx(SafeFileHandle file, int kind, out BasicInfo information, uint size);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetFileInformationByHandle(SafeFileHandle file, int kind, byte[] information, uint size);
    [DllImport("ntdll.dll")]
    private static extern int NtSetInformationFile(SafeFileHandle file, out IoStatus status, IntPtr information, uint length, int kind);
    [DllImport("ntdll.dll")]
    private static extern int NtCreateFile(out SafeFileHandle file, uint access, ref ObjectAttributes attributes, out IoStatus status, IntPtr allocation, uint fileAttributes, uint share, uint disposition, uint options, IntPtr extra, uint extraLength);
    [DllImport("ntdll.dll")]
    private static extern int NtQueryDirectoryFile(SafeFileHandle file, IntPtr signal, IntPtr apc, IntPtr context, out IoStatus status, IntPtr buffer, uint length, int kind, [MarshalAs(UnmanagedType.U1)] bool single, IntPtr pattern, [MarshalAs(UnmanagedType.U1)] bool restart);
    [DllImport("ntdll.dll")]
    private static extern uint RtlNtStatusToDosError(int status);
    [DllImport("ntdll.dll")]
    private static extern int NtQueryInformationProcess(IntPtr process, int kind, out ProcessInfo info, uint length, out uint returned);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool DeviceIoControl(SafeFileHandle file, uint code, byte[] input, int inputSize, byte[] output, int outputSize, out int returned, IntPtr overlapped);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool LockFileEx(SafeFileHandle file, uint flags, uint reserved, uint low, uint high, ref NativeOverlapped overlapped);
    [DllImport("advapi32.dll")]
    private static extern uint GetSecurityInfo(SafeFileHandle file, int kind, uint requested, out IntPtr owner, IntPtr group, IntPtr dacl, IntPtr sacl, out IntPtr descriptor);
    [DllImport("kernel32.dll")]
    private static extern IntPtr LocalFree(IntPtr memory);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr OpenProcess(uint access, bool inherit, uint id);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(IntPtr handle);
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool QueryFullProcessImageNameW(IntPtr process, uint flags, StringBuilder name, ref int length);

    private static void Barrier(string point) {
    }

    private static void Require(bool condition) {
        if (!condition) throw new IOException("Workspace filesystem operation refused.");
    }

    /// <summary>
    /// Reads the last Win32 error right away, so it must directly follow a P/Invoke declared with
    /// SetLastError.
    /// </summary>
    private static void Check(bool condition) {
        if (!condition) throw new Win32Exception(Marshal.GetLastWin32Error());
    }

    /// <summary>
    /// A negative NTSTATUS is an error. It is converted to a Win32 code so callers can test
    /// NativeErrorCode 2 and 3 the same way for both API families.
    /// </summary>
    private static void NtCheck(int status) {
        if (status < 0) throw new Win32Exception(unchecked((int)RtlNtStatusToDosError(status)));
    }

    /// <summary>
    /// Adds the long-path prefix: "C:\" becomes "\\?\C:\", and "\\srv\share" becomes
    /// "\\?\UNC\srv\share".
    /// </summary>
    private static string Extended(string path) {
        return path.StartsWith(@"\\", StringComparison.Ordinal) ? @"\\?\UNC\" + path.Substring(2) : @"\\?\" + path;
    }

    private static Info Information(SafeFileHandle file) {
        Info result;
        Check(GetFileInformationByHandle(file, out result));
        return result;
    }

    private static BasicInfo Times(SafeFileHandle file) {
        BasicInfo result;
        Check(GetFileInformationByHandleEx(file, 0, out result, (uint)Marshal.SizeOf(typeof(BasicInfo))));
        return result;
    }

    /// <summary>
    /// Re-reads the file through the same handle and refuses if the identity, size, link count,
    /// write time or change time differs from the earlier snapshot. A file altered between the two
    /// reads therefore stops the operation.
    /// </summary>
    private static void Same(Info before, SafeFileHandle file, BasicInfo times) {
        var after = Information(file);
        var afterTimes = Times(file);
        Require(before.Identity == after.Identity && before.Size == after.Size && before.Links == after.Links
            && times.Write == afterTimes.Write && times.Change == afterTimes.Change);
    }

    /// <summary>
    /// Accepts only non-empty, '/'-separated relative paths under 4096 UTF-8 bytes with no leading
    /// '/'. Each component must be 1–255 characters, must not be "." or "..", must not end in a dot
    /// or space, and must hold no control or reserved characters. For example, "a/./b" and "a//b"
    /// are refused, and so is "x/COM1.txt"; "COM10" is allowed because its stem has five
    /// characters.
    /// </summary>
    private static void Valid(string relative) {
        Require(!string.IsNullOrEmpty(relative) && Utf8.GetByteCount(relative) < 4096 && relative[0] != '/');
        foreach (var component in relative.Split('/')) {
            Require(component.Length > 0 && component != "." && component != ".." && component.Length <= 255
                && !component.EndsWith(".") && !component.EndsWith(" "));
            Require(!component.Any(c => c < 32 || "\\<>:\"|?*".IndexOf(c) >= 0));
            // The stem is the text before the first dot, with trailing spaces trimmed and
            // upper-cased, so "nul .txt" yields "NUL" and is refused.
            var stem = component.Split('.')[0].TrimEnd(' ').ToUpperInvariant();
            Require(stem != "CON" && stem != "PRN" && stem != "AUX" && stem != "NUL" && stem != "CONIN$" && stem != "CONOUT$"
                && !((stem.StartsWith("COM") || stem.StartsWith("LPT")) && stem.Length == 4 && "123456789¹²³".IndexOf(stem[3]) >= 0));
        }
    }

    /// <summary>
    /// Opens or creates one item. Only a drive root is opened by full path. Every other item is
    /// opened by its final name relative to its parent's pinned handle, so renaming the parent path
    /// or swapping it for a link after pinning cannot redirect the open.
    /// </summary>
    private static SafeFileHandle Open(string path, uint access = Attributes, bool reparse = false, bool linked = false,
        uint creation = 3, uint share = 3, bool directory = false) {
        // Trimming first makes "C:\a\" give parent "C:\"; only a bare drive root like "C:\" has a
        // null parent.
        var parent = Path.GetDirectoryName(path.TrimEnd('\\'));
        SafeFileHandle handle;
        if (parent == null) {
            // A drive root may only be opened as an existing item, never created.
            Require(path.Length == 3 && path[1] == ':' && creation == 3);
            handle = CreateFileW(Extended(path), access | 0x0012_0081, share, IntPtr.Zero,
                creation, DirectoryFlag | ReparseFlag, IntPtr.Zero);
            if (handle.IsInvalid) { var nativeError = Marshal.GetLastWin32Error(); handle.Dispose(); throw new Win32Exception(nativeError); }
        } else {
            SafeFileHandle directoryHandle;
            // The parent must already be pinned and open, which is why callers run Absolute,
            // Parent, Item or Tree first.
            Require(Directories.TryGetValue(parent, out directoryHandle) && !directoryHandle.IsClosed);
            var name = Path.GetFileName(path);
            Valid(name);
            var native = Marshal.StringToHGlobalUni(name);
            var namePointer = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(UnicodeString)));
            try {
                // UNICODE_STRING lengths count bytes: "abc" gives Length 6 and MaximumLength 8,
                // which includes the terminator.
                var nativeName = new UnicodeString { Length = (ushort)(name.Length * 2), MaximumLength = (ushort)(name.Length * 2 + 2), Buffer = native };
                Marshal.StructureToPtr(nativeName, namePointer, false);
                var attributes = new ObjectAttributes {
                    Length = (uint)Marshal.SizeOf(typeof(ObjectAttributes)), Root = directoryHandle.DangerousGetHandle(),
                    Name = namePointer, Attributes = 0x40
                };
                IoStatus status;
                // Maps the CreateFile-style creation value to an NtCreateFile disposition: 4
                // becomes 3, 1 becomes 2, and anything else becomes 1. A true directory argument
                // adds option bit 1 so that creation makes a directory.
                NtCheck(NtCreateFile(out handle, access | 0x0012_0081, ref attributes, out status, IntPtr.Zero,
                    0, share, creation == 4 ? 3U : creation == 1 ? 2U : 1U, ReparseFlag | 0x20 | (directory ? 1U : 0), IntPtr.Zero, 0));
            } finally {
                Marshal.FreeHGlobal(native);
                Marshal.FreeHGlobal(namePointer);
            }
        }
        try {
            var result = Information(handle);
            // Refuses reparse points unless reparse is true. Also refuses non-directories with
            // more than one hard link unless linked is true. The handle is disposed on any failure
            // here, including a throw from Information.
            Require((reparse || !result.Reparse) && (result.Directory || linked || result.Links == 1));
            return handle;
        } catch {
            handle.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Opens an existing directory and keeps it open for the process lifetime. Overwriting a
    /// Directories entry leaves any earlier handle in Pins, where Main still disposes it.
    /// </summary>
    private static SafeFileHandle Pin(string path) {
        var handle = Open(path, directory: false);
        Require(Information(handle).Directory);
        Pins.Add(handle);
        Directories[path] = handle;
        return handle;
    }

    /// <summary>
    /// Requires a rooted drive-letter path without a device prefix, then normalizes it and
    /// validates the part below the drive. It pins the drive root and each directory down to the
    /// last one. For example, "C:\work\ws\" pins "C:\", "C:\work" and "C:\work\ws", and returns
    /// "C:\work\ws".
    /// </summary>
    private static string Absolute(string path) {
        Require(Path.IsPathRooted(path) && !path.StartsWith(@"\\?\") && !path.StartsWith(@"\\.\"));
        var full = Path.GetFullPath(path);
        var drive = Path.GetPathRoot(full);
        Require(!string.IsNullOrEmpty(drive) && drive.Length == 3 && drive[1] == ':');
        // Trailing separators are trimmed, except on a bare drive root, so the returned path
        // matches the keys Path.Combine builds.
        if (full.Length > drive.Length) full = full.TrimEnd('\\', '/');
        var relative = full.Substring(drive.Length).Replace('\\', '/');
        if (relative.Length > 0) Valid(relative);
        var current = drive;
        Pin(current);
        foreach (var component in relative.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries)) {
            current = Path.Combine(current, component);
            Pin(current);
        }
        return full;
    }

    /// <summary>
    /// Pins each directory between Root and the final component and returns the last parent. For
    /// example, "a/b/c.txt" pins Root\a and Root\a\b and returns Root\a\b; a single component
    /// returns Root, which Absolute already pinned.
    /// </summary>
    private static string Parent(string relative) {
        Valid(relative);
        var current = Root; var parts = relative.Split('/');
        for (var i = 0; i < parts.Length - 1; i++) {
            current = Path.Combine(current, parts[i]);
            Pin(current);
        }
        return current;
    }

    /// <summary>
    /// Full path of the final component, with all its parents pinned so Open can resolve it.
    /// </summary>
    private static string Item(string relative) { return Path.Combine(Parent(relative), relative.Split('/').Last()); }
    /// <summary>
    /// Writes UTF-8 without a BOM or trailing newline; callers supply their own separators.
    /// </summary>
    private static void Text(string value) { var b = Utf8.GetBytes(value); Output.Write(b, 0, b.Length); }

    /// <summary>
    /// An item counts as owned only if it is on the root's volume and its owner SID is the current
    /// user or the token's default owner.
    /// </summary>
    private static void Own(SafeFileHandle file) {
        Require(Information(file).Volume == Device && CurrentOwner(file));
    }

    /// <summary>
    /// Requests only the owner SID. The SID pointer lies inside the returned descriptor, so the
    /// SecurityIdentifier is built before LocalFree releases it.
    /// </summary>
    private static bool CurrentOwner(SafeFileHandle file) {
        IntPtr owner, descriptor;
        Require(GetSecurityInfo(file, 1, 1, out owner, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, out descriptor) == 0);
        try {
            using (var identity = WindowsIdentity.GetCurrent()) {
                var sid = new SecurityIdentifier(owner);
                return sid.Equals(identity.User) || sid.Equals(identity.Owner);
            }
        } finally { LocalFree(descriptor); }
    }

    /// <summary>
    /// Reads the parent process id of this process (handle -1 is the current-process pseudo-handle)
    /// and accepts it if it equals the expected decimal id. Otherwise the parent must be the system
    /// directory's cmd.exe, and its own parent must have the expected id. For example, with
    /// expected "4120", a parent 4120 passes, and a parent cmd.exe whose parent is 4120 also
    /// passes.
    /// </summary>
    private static bool Caller(string expected) {
        ProcessInfo self; uint returned;
        Require(NtQueryInformationProcess(new IntPtr(-1), 0, out self, (uint)Marshal.SizeOf(typeof(ProcessInfo)), out returned) >= 0);
        if (self.Parent.ToInt64().ToString() == expected) return true;
        // Range check before the id is narrowed to uint for OpenProcess.
        Require(self.Parent.ToInt64() > 0 && self.Parent.ToInt64() <= uint.MaxValue);
        var handle = OpenProcess(0x1400, false, (uint)self.Parent.ToInt64());
        Check(handle != IntPtr.Zero);
        try {
            ProcessInfo parent; Require(NtQueryInformationProcess(handle, 0, out parent, (uint)Marshal.SizeOf(typeof(ProcessInfo)), out returned) >= 0);
            // length goes in as the buffer capacity and comes back as the name's length.
            var image = new StringBuilder(32768); var length = image.Capacity;
            Check(QueryFullProcessImageNameW(handle, 0, image, ref length));
            return parent.Parent.ToInt64().ToString() == expected && image.ToString().Equals(Path.Combine(Environment.SystemDirectory, "cmd.exe"), StringComparison.OrdinalIgnoreCase);
        } finally { CloseHandle(handle); }
    }

    /// <summary>
    /// Walks the components under Root, opening each or creating it if missing, and pins each as it
    /// goes. The next component is therefore opened relative to the one just pinned. Existing
    /// directories are accepted, but each must be a directory owned by the current user.
    /// </summary>
    private static void Make(string relative) {
        Valid(relative);
        var current = Root;
        foreach (var component in relative.Split('/')) {
            current = Path.Combine(current, component);
            var directory = Open(current, linked: false, creation: 4, share: 3, directory: true);
            Require(Information(directory).Directory); Pins.Add(directory); Directories[current] = directory;
            Own(directory);
        }
    }

    /// <summary>
    /// Renames or moves source to name inside parent, using a handle-relative rename buffer. The
    /// leading pointer-sized field stays zero from the fill, the parent handle follows it, then a
    /// 32-bit byte length and the UTF-16 name. On 64-bit, "x.txt" gives offsets 8, 16 and 20 and a
    /// size of 20+10+2=32. A failing status becomes a plain refusal.
    /// </summary>
    private static void Rename(SafeFileHandle source, SafeFileHandle parent, string name) {
        Valid(name); Require(name.IndexOf('/') < 0);
        var bytes = Encoding.Unicode.GetBytes(name);
        var rootOffset = IntPtr.Size; var lengthOffset = rootOffset + IntPtr.Size;
        var nameOffset = lengthOffset + 4; var size = nameOffset + bytes.Length + 2;
        var buffer = Marshal.AllocHGlobal(size);
        try {
            Marshal.Copy(new byte[size], 0, buffer, size);
            Marshal.WriteIntPtr(buffer, rootOffset, parent.DangerousGetHandle());
            Marshal.WriteInt32(buffer, lengthOffset, bytes.Length);
            Marshal.Copy(bytes, 0, IntPtr.Add(buffer, nameOffset), bytes.Length);
            IoStatus status;
            Require(NtSetInformationFile(source, out status, buffer, (uint)size, 10) >= 0);
        } finally { Marshal.FreeHGlobal(buffer); }
    }

    /// <summary>
    /// Sets the delete disposition, so the item disappears when its last handle closes. The handle
    /// needs Delete access, and a directory must be empty by then.
    /// </summary>
    private static void Remove(SafeFileHandle file) {
        Check(SetFileInformationByHandle(file, 4, new byte[] { 1, 0, 0, 0 }, 4));
    }

    /// <summary>
    /// Checks the file against the caller's snapshot, then requires a plain single-link file. It
    /// hashes the file with SHA-256 into 64 lowercase hex characters and re-runs Same afterwards,
    /// so a file changed while it was being read is refused.
    /// </summary>
    private static string Hash(SafeFileHandle source, Info expected, BasicInfo expectedTimes) {
        Same(expected, source, expectedTimes); var before = Information(source);
        Require(!before.Directory && !before.Reparse && before.Links == 1);
        var beforeTimes = Times(source);
        using (var stream = new FileStream(source, FileAccess.Read))
        using (var sha = SHA256.Create()) {
            var result = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
            Same(before, source, beforeTimes); return result;
        }
    }

    /// <summary>
    /// Share mode 1 keeps other writers out while the source is open. The target is created new
    /// with no sharing, so an existing target fails. After copying, the written length must equal
    /// the snapshot size, the data is flushed to disk, and the source must still be unchanged.
    /// Reopening the source path confirms its name still refers to the same file.
    /// </summary>
    private static void CopyFile(string source, string target, Info expected, BasicInfo expectedTimes) {
        using (var input = Open(source, Read, share: 1, directory: false)) {
            var before = Information(input); var beforeTimes = Times(input); Require(!before.Directory);
            Same(expected, input, expectedTimes); Own(input); Barrier("copy-source");
            using (var stream = new FileStream(input, FileAccess.Read))
            using (var output = Open(target, Write, linked: false, creation: 1, share: 0, directory: false))
            using (var write = new FileStream(output, FileAccess.Write)) {
                stream.CopyTo(write, 65536); Require(write.Length == (long)before.Size);
                write.Flush(true); Same(before, input, beforeTimes);
                using (var check = Open(source)) Require(Information(check).Identity == before.Identity);
            }
        }
    }

    /// <summary>
    /// Lists one directory through its handle in Directories, restarting the scan on the first call
    /// and then reading 64 KiB batches. The loop ends on the status tested here; any other negative
    /// status throws.
    /// </summary>
    private static string[] Names(string directory) {
        SafeFileHandle handle;
        Require(Directories.TryGetValue(directory, out handle) && !handle.IsClosed);
        var names = new List<string>();
        var buffer = Marshal.AllocHGlobal(65536); var first = true;
        try {
            while (true) {
                IoStatus status;
                var code = NtQueryDirectoryFile(handle, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, out status, buffer, 65536, 12, false, IntPtr.Zero, first);
                first = false;
                if (code == unchecked((int)0x8000_0006)) break;
                NtCheck(code);
                var limit = status.Information.ToInt64(); Require(limit >= 12 && limit <= 65536);
                for (int offset = 0; ; ) {
                    // Each record holds the next-entry offset at byte 0, the name's byte length at
                    // byte 8 and the UTF-16 name from byte 12. For example, a record at 0 with
                    // length 10 and next 24 is followed by one at 24; next must be at least 22 and
                    // stay inside the returned data.
                    Require(offset + 12 <= limit);
                    var next = Marshal.ReadInt32(buffer, offset); var length = Marshal.ReadInt32(buffer, offset + 8);
                    Require(length > 0 && length % 2 == 0 && offset + 12 + length <= limit);
                    var name = Marshal.PtrToStringUni(IntPtr.Add(buffer, offset + 12), length / 2);
                    // "." and ".." are skipped. Any other name that fails Valid aborts the whole
                    // listing rather than being dropped, and more than 10000 names are refused.
                    if (name != "." && name != "..") { Valid(name); names.Add(name); Require(names.Count <= 10000); }
                    if (next == 0) break;
                    Require(next >= 12 + length && offset + next < limit); offset += next;
                }
            }
            return names.ToArray();
        } finally { Marshal.FreeHGlobal(buffer); }
    }

    /// <summary>
    /// Names that scan mode skips without counting; other modes do not consult it.
    /// </summary>
    private static bool Ignored(string name) {
        return name == ".DS_Store" || name.StartsWith("._") || name.StartsWith(".orbit-write-") || name.EndsWith("~")
            || (name.StartsWith(".") && (name.EndsWith(".swp") || name.EndsWith(".swo") || name.EndsWith(".swn")));
    }

    /// <summary>
    /// Walks a directory tree pre-order, up to depth 64. In "copy" mode it recreates the tree under
    /// target; in other modes it writes one NUL-separated record per entry. The path and target
    /// handles are registered in Directories so children open relative to them; a prepared
    /// destination handle lets the walk reuse a directory the caller just created.
    /// </summary>
    private static void Tree(string path, string target, string prefix, int depth, string mode, SafeFileHandle preparedDestination = null) {
        Require(depth <= 64);
        using (var directory = Open(path)) using (var destination = preparedDestination ?? (target == null ? null : Open(target))) {
            Directories[path] = directory;
            if (target != null) Directories[target] = destination;
            if (target != null) Barrier("copy-target:" + Path.GetFileName(target));
            var before = Information(directory); Require(before.Directory); Own(directory); var beforeTimes = Times(directory);
            foreach (var name in Names(path)) {
                if (mode == "scan" && Ignored(name)) continue;
                // The limit is 10000 entries for scan and 20000 otherwise, counted across the
                // whole walk.
                Require(++Count <= (mode == "scan" ? 10000 : 20000));
                var child = Path.Combine(path, name);
                var relative = prefix == "" ? name : prefix + "/" + name;
                using (var handle = Open(child)) {
                    var info = Information(handle); var times = Times(handle); Own(handle);
                    if (mode == "copy") {
                        if (info.Directory) {
                            var childTarget = Path.Combine(target, name);
                            // Creation value 1 fails if the target already exists. The new
                            // directory's identity is checked again after the recursion, so a
                            // replaced target is refused.
                            using (var createdDirectory = Open(childTarget, linked: false, creation: 1, share: 3, directory: true)) {
                                Own(createdDirectory);
                                var expectedIdentity = Information(createdDirectory).Identity;
                                Tree(child, childTarget, relative, depth + 1, mode, createdDirectory);
                                using (var verified = Open(childTarget)) Require(Information(verified).Identity == expectedIdentity);
                            }
                        } else CopyFile(child, Path.Combine(target, name), info, times);
                    } else {
                        var digest = ""; if (!info.Directory) using (var input = Open(child, Read, share: 1))
                        digest = Hash(input, info, times);
                        // The record is relative path, "d" or "f", identity, size and digest, each
                        // followed by NUL. For example: "src/a.txt\0f\07:42\012\0<hash>\0";
                        // directories have an empty digest.
                        Text(relative + "\0" + (info.Directory ? "d" : "f") + "\0" + info.Identity + "\0" + info.Size + "\0" + digest + "\0");
                    }
                    if (info.Directory && mode != "copy") Tree(child, null, relative, depth + 1, mode);
                    // After each child, its path must still name the same object, and the open
                    // handle must show no change.
                    using (var verified = Open(child)) Require(Information(verified).Identity == info.Identity);
                    Same(info, handle, times);
                }
            }
            // The directory's own identity and timestamps must still match the snapshot taken
            // before it was listed.
            Same(before, directory, beforeTimes);
        }
    }

    /// <summary>
    /// Sums sizes depth-first. Opens use reparse: true, so a link is sized as itself (0 for a
    /// directory link) and never entered. With remove set, each child is marked for deletion after
    /// its subtree. Deletion happens as each handle closes, so children are gone before the
    /// directory's own handle, which the caller removes, closes.
    /// </summary>
    private static ulong PrivateTree(string path, SafeFileHandle directory, int depth, bool remove) {
        Directories[path] = directory; Require(depth <= 64); ulong total = 0;
        foreach (var name in Names(path)) {
            Require(++Count <= 100000);
            var child = Path.Combine(path, name);
            using (var handle = Open(child, remove ? Attributes | Delete : Attributes, reparse: true))
            {
                var info = Information(handle); Own(handle);
                if (info.Directory && !info.Reparse) total += PrivateTree(child, handle, depth + 1, remove);
                else total += info.Size;
                if (remove) Remove(handle);
            }
        }
        return total;
    }

    /// <summary>
    /// Builds a mount-point reparse buffer. It holds the tag, a data length equal to the total
    /// minus 8, zero reserved and offset fields, and the substitute and print lengths and offsets.
    /// Then come "\??\"+target and target, each with a terminator. For "C:\w", the substitute takes
    /// 16 bytes and the print name 8, giving a total of 44, a data length of 36 and a print offset
    /// of 18.
    /// </summary>
    private static byte[] JunctionData(string target) {
        var substituteName = Encoding.Unicode.GetBytes(@"\??\" + target);
        var printName = Encoding.Unicode.GetBytes(target);
        var result = new byte[16 + substituteName.Length + 2 + printName.Length + 2];
        Array.Copy(BitConverter.GetBytes(MountPoint), 0, result, 0, 4);
        Array.Copy(BitConverter.GetBytes((ushort)(result.Length - 8)), 0, result, 4, 2);
        Array.Copy(BitConverter.GetBytes((ushort)substituteName.Length), 0, result, 10, 2);
        Array.Copy(BitConverter.GetBytes((ushort)(substituteName.Length + 2)), 0, result, 12, 2);
        Array.Copy(BitConverter.GetBytes((ushort)printName.Length), 0, result, 14, 2);
        Array.Copy(substituteName, 0, result, 16, substituteName.Length);
        Array.Copy(printName, 0, result, 18 + substituteName.Length, printName.Length);
        return result;
    }

    /// <summary>
    /// Returns false instead of throwing when the item is not a single-link directory reparse point
    /// owned by the current user. It also returns false when the reparse data read back is not a
    /// mount point whose substitute name equals "\??\"+target, compared case-insensitively. Offset
    /// 16 is where the path buffer starts in that data.
    /// </summary>
    private static bool OwnedLink(string path, SafeFileHandle link, string target) {
        var information = Information(link);
        if (!information.Directory || !information.Reparse || information.Links != 1) return false;
        if (!CurrentOwner(link)) return false;
        var output = new byte[16384]; int returned;
        if (!DeviceIoControl(link, 0x000900A8, null, 0, output, output.Length, out returned, IntPtr.Zero) || returned < 16) return false;
        if (BitConverter.ToUInt32(output, 0) != MountPoint) return false;
        var substituteOffset = BitConverter.ToUInt16(output, 8);
        var substituteLength = BitConverter.ToUInt16(output, 10);
        return substituteOffset + substituteLength + 16 <= returned && Encoding.Unicode.GetString(output, substituteOffset + 16, substituteLength)
            .Equals(@"\??\" + target, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// args[5] is the directory that holds the link and args[6] is that directory's expected
    /// identity. The link is the fixed child name built here, pointing at Root\workspace-files.
    /// </summary>
    private static void Links(string[] args) {
        Require(args.Length >= 7 && args[4] == "workspace-files");
        var parent = Absolute(args[5]);
        using (var parentHandle = Open(parent)) Require(Information(parentHandle).Identity == args[6]);
        var path = Path.Combine(parent, "Orbit"); var target = Path.Combine(Root, "workspace-files");
        if (args[3] == "link-create") {
            Require(args.Length == 7);
            // Creates a new directory for the link, which fails if the name exists. The directory
            // must be owned by the current user and must not already be a reparse point. After
            // writing the junction data, the handle is checked, and then the path is reopened to
            // confirm the same identity and the same link.
            using (var link = Open(path, Write | Attributes, creation: 1, share: 1, directory: true)) {
                Require(CurrentOwner(link));
                var identity = Information(link).Identity; Barrier("link-created");
                Require(!Information(link).Reparse);
                var data = JunctionData(target); int returned;
                Check(DeviceIoControl(link, 0x000900A4, data, data.Length, null, 0, out returned, IntPtr.Zero));
                Require(OwnedLink(path, link, target));
                using (var actual = Open(path, Attributes, reparse: true)) Require(Information(actual).Identity == identity && OwnedLink(path, actual, target));
                Text("owned\t" + identity);
            }
        } else if (args[3] == "link-status") {
            Require(args.Length == 7);
            try {
                using (var link = Open(path, Attributes, reparse: true, linked: true))
                    Text(OwnedLink(path, link, target) ? "owned\t" + Information(link).Identity : "occupied");
            } catch (Win32Exception exception) { if (exception.NativeErrorCode != 2 && exception.NativeErrorCode != 3) throw; Text("missing"); }
        } else {
            // args[7] is a private operation path and args[8] is the link's expected identity. On
            // the root's volume, the link is moved to args[7] by a handle-relative rename; on
            // another volume it is marked for deletion instead.
            Require(args[3] == "link-remove" && args.Length == 9 && args[7].StartsWith("workspace-file-operations/"));
            using (var link = Open(path, Delete | Attributes, reparse: true, share: 1)) {
                Require(OwnedLink(path, link, target) && Information(link).Identity == args[8]);
                Barrier("link-remove-validated");
                var item = Item(args[7]);
                if (Information(link).Volume == Device) {
                    using (var parentHandle = Open(Path.GetDirectoryName(item), directory: false))
                        Rename(link, parentHandle, Path.GetFileName(item));
                } else Remove(link);
            }
            Text("removed");
        }
    }
    /// <summary>
    /// Argument layout: args[0] is the root path, args[1] the root identity, args[2] the expected
    /// caller id, args[3] the operation and args[4] the requested relative path; later args depend
    /// on the operation.
    /// </summary>
    private static int Run(string[] args) {
        Require(args.Length >= 5);
        Root = Absolute(args[0]);
        Info rootInfo;
        using (var root = Open(Root)) { rootInfo = Information(root); Require(rootInfo.Identity == args[1]); Device = rootInfo.Volume; Own(root); }
        Require(Caller(args[2]));
        var lockOverlapped = new NativeOverlapped();
        // The lock file is opened or created in the root, and an exclusive lock is taken on its
        // first byte, waiting until it is free. The lock is held until this using block ends, so
        // helpers on the same root run one at a time.
        using (var rootLock = Open(Path.Combine(Root, ".workspace-files-native.lock"), Read | Write, creation: 4)) {
            Own(rootLock); Check(LockFileEx(rootLock, 2, 0, 1, 0, ref lockOverlapped));
            var operation = args[3]; var requested = args[4];
            if (operation.StartsWith("link-")) { Links(args); return 0; }
            if (operation == "mkdir") { Make(requested); return 0; }
            string item;
            // stat reports a missing parent as exit code 3 instead of an error.
            try { item = Item(requested); }
            catch (Win32Exception exception) { if (operation == "stat" && (exception.NativeErrorCode == 2 || exception.NativeErrorCode == 3)) return 3; throw; }
            Barrier("parent");
            if (operation == "write") {
                // Writes are allowed only under workspace-file-operations/. The file must be new.
                // Standard input is copied in 64 KiB blocks and refused past 33554432 bytes (32
                // MiB), then flushed to disk.
                Require(requested.StartsWith("workspace-file-operations/"));
                using (var handle = Open(item, Write, share: 0, creation: 1, directory: false))
                using (var stream = new FileStream(handle, FileAccess.Write)) {
                    var input = Console.OpenStandardInput(); var block = new byte[65536]; long written = 0; int read;
                    while ((read = input.Read(block, 0, block.Length)) > 0) { written += read; Require(written <= 33554432); stream.Write(block, 0, read); }
                    stream.Flush(true);
                }
                return 0;
            }
            SafeFileHandle file;
            // move, purge and unlink-private need Delete access for Rename or Remove;
            // unlink-private also accepts files with more than one hard link.
            try { file = Open(item, operation == "move" || operation == "purge" || operation == "unlink-private" ? Attributes | Delete : Attributes, linked: operation == "unlink-private"); }
            catch (Win32Exception exception) { if (operation == "stat" && (exception.NativeErrorCode == 2 || exception.NativeErrorCode == 3)) return 3; throw; }
            using (file) {
            // A directory is registered so Names and child opens can resolve through this handle.
            var info = Information(file); BasicInfo times = Times(file); Own(file); if (info.Directory) Directories[item] = file;
            // For example, a 12-byte single-link file prints "f\t7:42\t12\t1".
            if (operation == "stat") { Text((info.Directory ? "d" : "f") + "\t" + info.Identity + "\t" + info.Size + "\t" + info.Links); return 0; }
            if (operation == "list") { Require(info.Directory); foreach (var name in Names(item)) Text(name + "\0"); return 0; }
            if (operation == "move") {
                // args[5] is the destination relative path and args[6] the source's expected
                // identity; Item pins the destination's parents before the rename.
                Require(args.Length == 7 && info.Identity == args[6]);
                var destination = Item(args[5]);
                using (var destinationParent = Open(Path.GetDirectoryName(destination))) Rename(file, destinationParent, Path.GetFileName(destination));
                return 0;
            }
            if (operation == "unlink-private") {
                Require(args.Length == 6 && requested.StartsWith("workspace-file-operations/") && !info.Directory && info.Identity == args[5]);
                Remove(file);
                return 0;
            }
            if (operation == "purge" || operation == "usage") {
                // requested must be workspace-file-operations/ followed by a lowercase GUID-form
                // name. The sizing pass always runs first, so an entry that fails the open, owner
                // or count checks stops purge before anything is marked for deletion.
                Require(args.Length == 6 && Regex.IsMatch(requested, "^workspace-file-operations/[a-f0-9]{8}-[a-f0-9]{4}-[a-f0-9]{4}-[a-f0-9]{4}-[a-f0-9]{12}$") && info.Directory && info.Identity == args[5]);
                Count = 0; var size = PrivateTree(item, file, 0, false);
                if (operation == "usage") Text(size.ToString()); else {
                    Count = 0; PrivateTree(item, file, 0, true); Remove(file);
                }
                return 0;
            }
            if (operation == "copy" || operation == "copy-tree") {
                // The destination must lie under workspace-file-operations/, and the source must
                // match the identity given in args[6].
                Require(args.Length == 7 && args[5].StartsWith("workspace-file-operations/") && info.Identity == args[6]);
                var destination = Item(args[5]);
                if (operation == "copy") CopyFile(item, destination, info, times);
                else {
                    Require(info.Directory);
                    using (var created = Open(destination, linked: false, creation: 1, share: 3, directory: true)) {
                        Own(created);
                        var expectedIdentity = Information(created).Identity;
                        Count = 0; Tree(item, destination, "", 0, "copy", created);
                        using (var verified = Open(destination)) Require(Information(verified).Identity == expectedIdentity);
                    }
                }
                return 0;
            }
            if (operation == "scan" || operation == "scan-backup") {
                // scan is allowed only on workspace-files and skips ignored names; scan-backup may
                // start at any directory.
                Require(args.Length == 5 && info.Directory && (operation != "scan" || requested == "workspace-files"));
                Count = 0; Tree(item, null, "", 0, operation, null); return 0;
            }
            Require(!info.Directory);
            if (operation == "hash") {
                using (var input = Open(item, Read, share: 1)) Text(Hash(input, info, times)); return 0;
            }
            // read returns the whole file up to 32 MiB. slice needs offset ≤ size and count ≤
            // 65536 and returns min(count, size−offset) bytes. For example, size 100 with offset
            // 90 gives 10 bytes, and offset 100 gives none.
            Require(operation == "read" || operation == "slice"); ulong offset = 0, count = info.Size;
            if (operation == "slice") { Require(args.Length == 7 && ulong.TryParse(args[5], out offset) && ulong.TryParse(args[6], out count) && offset <= info.Size && count <= 65536); }
            else Require(args.Length == 5 && count <= 33554432);
            using (var input = Open(item, Read, share: 1))
            using (var stream = new FileStream(input, FileAccess.Read)) {
                // The file is checked against the original snapshot before seeking, and again
                // after reading with the timestamps taken here, so any change during the read is
                // refused.
                Same(info, input, times); var checkedTimes = Times(input);
                stream.Position = (long)offset;
                var bytes = new byte[(int)Math.Min(count, info.Size - offset)];
                var received = 0;
                while (received < bytes.Length) {
                    var chunk = stream.Read(bytes, received, bytes.Length - received);
                    if (chunk <= 0) break;
                    received += chunk;
                }
                // A short read, such as a file truncated underneath, is refused instead of
                // returning partial data.
                Require(received == bytes.Length);
                Same(info, input, checkedTimes);
                Output.Write(bytes, 0, bytes.Length);
            }
            }
        }
        return 0;
    }

    /// <summary>
    /// Exit codes: 0 on success, 3 for stat on a missing item, and 1 for any exception, with only
    /// its type name written to standard error. Pinned handles are disposed in every case.
    /// </summary>
    static int Main(string[] args) {
        try { return Run(args); }
        catch (Exception exception) { Console.Error.WriteLine("Workspace filesystem operation refused (" + exception.GetType().Name + "). Existing data has been preserved."); return 1; }
        finally { for (var i = Pins.Count - 1; i >= 0; i--) Pins[i].Dispose(); }
    }
}
