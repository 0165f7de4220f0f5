/*
 * Lets a local folder be served as a cloud sync root and answers requests sent as JSON lines. Run
 * reads each request. It dispatches connect, convert, supply and attributes requests, and writes
 * one JSON line per reply. When Windows asks for file content, the Fetch callback sends a fetch
 * message with a fresh id and blocks. A later supply request with that id hands it a local file
 * path. Fetch then streams the requested range into the placeholder. The callback threads and the
 * request loop share the transfers map and the output lock. Connect must succeed first, because
 * convert and attributes resolve paths against the root it sets.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using Microsoft.Win32.SafeHandles;

static class CloudFiles
{
    const string Dll = "CldApi.dll";
    /// <summary>
    /// Set by Connect and used by ConvertFile and the attributes request. Before any connect it is
    /// null, so Path.Combine throws and those requests get an error reply.
    /// </summary>
    static string root;
    /// <summary>
    /// The entry with Type -1 and no function ends the table passed to CfConnectSyncRoot. Keeping
    /// the table in a static field keeps the Fetch delegate reachable while native code can call
    /// it.
    /// </summary>
    static readonly Handler[] handlers =
    {
        new Handler { Type = 0, Function = Fetch },
        new Handler { Type = -1 },
    };
    /// <summary>
    /// Shared lock so lines written by callback threads and by the request loop never interleave.
    /// </summary>
    static readonly object output = new Object();
    /// <summary>
    /// Pending fetches, keyed by the id sent in the fetch message. Fetch adds and removes its
    /// entry, and a supply request fills it.
    /// </summary>
    static readonly ConcurrentDictionary<string, Waiter> transfers =
        new ConcurrentDictionary<string, Waiter>();

    /// <summary>
    /// A supply request sets File and then signals Ready. File stays null when Ready is set only
    /// because the request loop is shutting down.
    /// </summary>
    class Waiter
    {
        public readonly ManualResetEventSlim Ready = new ManualResetEventSlim();
        public string File;
    }

    delegate void Callback(ref CallbackInfo info, IntPtr parameters);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct Registration
    {
        public Int32 Size;
        public String Name;
        public String Version;
        public IntPtr Identity;
        public Int32 IdentitySize;
        public IntPtr FileIdentity;
        public Int32 FileIdentitySize;
        public Guid Provider;
    }

    struct Policies
    {
        public Int32 Size;
        public Int32 Hydration;
        public Int32 Population;
        public Int32 InSync;
        public Int32 HardLink;
        public Int32 Management;
    }

    struct Handler
    {
        public Int32 Type;
        public Callback Function;
    }

    [StructLayout(LayoutKind.Sequential)]
    struct CallbackInfo
    {
        public Int32 Size;
        public Int64 Connection;
        public IntPtr Context;
        public IntPtr VolumeGuid;
        public IntPtr VolumeDos;
        public UInt32 Serial;
        public Int64 RootId;
        public IntPtr RootIdentity;
        public Int32 RootLength;
        public Int64 FileId;
        public Int64 SizeBytes;
        public IntPtr Identity;
        public Int32 IdentityLength;
        public IntPtr Path;
        public Int64 Transfer;
        public Byte Priority;
        public IntPtr Correlation;
        public IntPtr Process;
        public Int64 Request;
    }

    struct Operation
    {
        public Int32 Size;
        public Int32 Type;
        public Int64 Connection;
        public Int64 Transfer;
        public IntPtr Correlation;
        public IntPtr Status;
        public Int64 Request;
    }

    /// <summary>
    /// The explicit offsets and the fixed 40-byte size set the native layout directly, so the bytes
    /// between Size and Status stay zero.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 40)]
    struct Data
    {
        [FieldOffset(0)] public Int32 Size;
        [FieldOffset(12)] public Int32 Status;
        [FieldOffset(16)] public IntPtr Buffer;
        [FieldOffset(24)] public Int64 Offset;
        [FieldOffset(32)] public Int64 Length;
    }

    [DllImport(Dll, CharSet = CharSet.Unicode)]
    static extern Int32 CfRegisterSyncRoot(String path, ref Registration registration, ref Policies policies, Int32 flags);

    [DllImport(Dll, CharSet = CharSet.Unicode)]
    static extern Int32 CfGetSyncRootInfoByPath(String path, Int32 kind, Byte[] buffer, Int32 length, out Int32 used);

    [DllImport(Dll, CharSet = CharSet.Unicode)]
    static extern Int32 CfConnectSyncRoot(String path, Handler[] handlers, IntPtr context, Int32 flags, out Int64 key);

    [DllImport(Dll)]
    static extern Int32 CfDisconnectSyncRoot(Int64 key);

    [DllImport(Dll)]
    static extern Int32 CfExecute(ref Operation operation, ref Data data);

    [DllImport(Dll)]
    static extern Int32 CfGetPlaceholderInfo(SafeFileHandle file, Int32 kind, Byte[] buffer, Int32 length, out Int32 used);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern SafeFileHandle CreateFile(String file, UInt32 access, UInt32 share, IntPtr security, UInt32 disposition, UInt32 flags, IntPtr template);

    [DllImport(Dll)]
    static extern Int32 CfConvertToPlaceholder(SafeFileHandle file, Byte[] identity, Int32 length, Int32 flags, IntPtr usn, IntPtr overlapped);

    [DllImport(Dll)]
    static extern Int32 CfUpdatePlaceholder(SafeFileHandle file, IntPtr meta, Byte[] id, Int32 length, IntPtr ranges, Int32 count, Int32 flags, IntPtr usn, IntPtr overlapped);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern UInt32 GetFinalPathNameByHandle(SafeFileHandle file, StringBuilder buffer, Int32 length, UInt32 flags);

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern Boolean GetFileInformationByHandleEx(SafeFileHandle file, Int32 kind, Byte[] buffer, Int32 length);

    /// <summary>
    /// A new serializer is made per call, so no serializer instance is shared between threads. The
    /// flush inside the lock sends each line before another writer can start.
    /// </summary>
    static void Write(Object message)
    {
        lock (output)
        {
            Console.WriteLine(new JavaScriptSerializer().Serialize(message));
            Console.Out.Flush();
        }
    }

    /// <summary>
    /// Negative HRESULTs become exceptions, while zero and positive codes pass.
    /// </summary>
    static void Check(Int32 hr)
    {
        if (hr < 0) Marshal.ThrowExceptionForHR(hr);
    }

    /// <summary>
    /// Reuses an existing sync root only if it was registered with the same identity, otherwise
    /// registers a new one, then connects and returns the connection key. The identity bytes stay
    /// pinned because the registration holds a raw pointer to them, and the pin is freed once these
    /// calls return. Root is set only once the folder is connected, so a failed connect leaves
    /// later requests on the folder connected before, if any.
    /// </summary>
    static Int64 Connect(String folder, String identity)
    {
        // A trailing separator is dropped, so root plus one separator prefixes the files under it.
        String path = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar);
        Byte[] bytes = Encoding.UTF8.GetBytes(identity);
        GCHandle pinned = GCHandle.Alloc(bytes, GCHandleType.Pinned);
        try
        {
            Registration registration = new Registration
            {
                Size = Marshal.SizeOf(typeof(Registration)),
                Name = "OneStop",
                Version = "1",
                Identity = pinned.AddrOfPinnedObject(),
                IdentitySize = bytes.Length,
                Provider = new Guid("722340e2-255b-4388-809a-7b1b889b3e06"),
            };
            Policies policies = new Policies
            {
                Size = Marshal.SizeOf(typeof(Policies)),
                Hydration = 2,
                Population = 3,
            };
            Byte[] infoBytes = new Byte[8192];
            Int32 used;
            // A successful query means the folder is already a sync root, and the stored identity
            // must then match the requested one.
            if (CfGetSyncRootInfoByPath(path, 1, infoBytes, infoBytes.Length, out used) >= 0)
            {
                // The stored identity length is the 32-bit value at byte 1052, followed by its
                // bytes from 1056. For identity "abc" (3 UTF-8 bytes), used must be at least 1059,
                // the value at 1052 must be 3, and bytes 1056 to 1058 must read "abc".
                if (used < 1056 + bytes.Length ||
                    BitConverter.ToInt32(infoBytes, 1052) != bytes.Length ||
                    Encoding.UTF8.GetString(infoBytes, 1056, bytes.Length) != identity)
                    throw new IOException("This folder already belongs to another sync connection.");
            }
            else Check(CfRegisterSyncRoot(path, ref registration, ref policies, 0));
            Int64 key;
            Check(CfConnectSyncRoot(path, handlers, IntPtr.Zero, 8, out key));
            root = path;
            return key;
        }
        finally
        {
            pinned.Free();
        }
    }

    /// <summary>
    /// Runs on a callback thread for each content request. It asks the client for the file over
    /// standard output and waits for a matching supply request. It then copies the requested range
    /// into the placeholder, or reports the remaining range as failed.
    /// </summary>
    static void Fetch(ref CallbackInfo info, IntPtr parameters)
    {
        Operation operation = new Operation
        {
            Size = Marshal.SizeOf(typeof(Operation)),
            Connection = info.Connection,
            Transfer = info.Transfer,
            Request = info.Request,
        };
        // These two values from the callback parameters are used as the start offset and the byte
        // count still to supply.
        Int64 offset = Marshal.ReadInt64(parameters, 16);
        Int64 remaining = Marshal.ReadInt64(parameters, 24);
        String id = Guid.NewGuid().ToString("N");
        Waiter waiter = new Waiter();
        // The waiter is registered before any check, so the finally block always removes it and
        // writes done. This happens even when no fetch message was sent.
        transfers[id] = waiter;
        try
        {
            // Identities are written as 36 ASCII characters, a GUID in "D" form, so any other
            // length cannot be one of them.
            if (info.IdentityLength != 36) throw new IOException("Unknown file identity.");
            Byte[] identity = new Byte[36];
            Marshal.Copy(info.Identity, identity, 0, identity.Length);
            Write(new { fetch = id, identity = Encoding.ASCII.GetString(identity) });
            // A timeout, or a release at shutdown that leaves File null, lands in the catch and
            // reports the whole remaining range as failed.
            if (!waiter.Ready.Wait(TimeSpan.FromMinutes(25)) || waiter.File == null)
                throw new IOException("The server file is unavailable.");
            using (FileStream stream = new FileStream(waiter.File, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                // The supplied file must have exactly the placeholder's size. The range test is
                // written as offset > Length - remaining so it cannot overflow. With a length of
                // 100 and remaining 30, offset may be at most 70.
                if (stream.Length != info.SizeBytes || offset < 0 || remaining < 0 ||
                    offset > stream.Length - remaining)
                    throw new IOException("Invalid file range.");
                stream.Position = offset;
                // Data is sent in 1 MiB chunks from one pinned buffer. For 2,500,000 bytes from
                // offset 0, the chunks are 1,048,576, then 1,048,576, then 402,848.
                Byte[] buffer = new Byte[1048576];
                GCHandle pinned = GCHandle.Alloc(buffer, GCHandleType.Pinned);
                try
                {
                    while (remaining > 0)
                    {
                        Int32 count = (Int32)Math.Min(buffer.Length, remaining);
                        Int32 got = 0;
                        // Read may return fewer bytes than asked, so it loops until the chunk is
                        // full. A zero read means the file ended early.
                        while (got < count)
                        {
                            Int32 read = stream.Read(buffer, got, count - got);
                            if (read == 0) throw new EndOfStreamException();
                            got += read;
                        }
                        Data chunk = new Data
                        {
                            Size = 40,
                            Buffer = pinned.AddrOfPinnedObject(),
                            Offset = offset,
                            Length = count,
                        };
                        Check(CfExecute(ref operation, ref chunk));
                        offset += count;
                        remaining -= count;
                    }
                }
                finally
                {
                    pinned.Free();
                }
            }
        }
        catch
        {
            // Anything that fails, including a failing CfExecute mid-transfer, reports the unsent
            // range from the current offset with a failure status. The result of this call is
            // ignored.
            Data failed = new Data { Size = 40, Status = unchecked((Int32)0xC000CF00), Offset = offset, Length = remaining };
            CfExecute(ref operation, ref failed);
        }
        finally
        {
            Waiter removed;
            transfers.TryRemove(id, out removed);
            Write(new { done = id });
        }
    }

    /// <summary>
    /// Turns an uploaded local file into a placeholder that carries the receipt identity, after
    /// proving that it is the same file that was hashed. If it is already a reparse point, only its
    /// identity is updated.
    /// </summary>
    static void ConvertFile(String relative, String identity, String hash)
    {
        Guid parsed;
        // Only 36-character GUIDs in "D" form are accepted, which matches the 36-byte identity
        // checks elsewhere.
        if (!Guid.TryParseExact(identity, "D", out parsed)) throw new IOException("Invalid file receipt.");
        String path = Path.GetFullPath(Path.Combine(root, relative));
        // Appending the separator rejects the root itself and sibling folders. With root C:\Sync,
        // the path C:\SyncOther\a fails the test.
        if (!path.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            throw new IOException("File outside sync root.");
        // The exclusive open keeps the file from changing or moving between the checks below and
        // the conversion.
        using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
        {
            StringBuilder finalPath = new StringBuilder(32768);
            UInt32 length = GetFinalPathNameByHandle(stream.SafeFileHandle, finalPath, finalPath.Capacity, 0);
            // The final path from the handle must equal \\?\ plus the computed path. A result at
            // or above the buffer capacity means it did not fit.
            if (length == 0 || length >= (UInt32)finalPath.Capacity ||
                !String.Equals(finalPath.ToString(), @"\\?\" + path, StringComparison.OrdinalIgnoreCase))
                throw new IOException("Local path changed.");
            Byte[] standardInfo = new Byte[24];
            // The 32-bit value at byte 16 of the returned block must be exactly 1, or the file is
            // refused.
            if (!GetFileInformationByHandleEx(stream.SafeFileHandle, 1, standardInfo, standardInfo.Length) ||
                BitConverter.ToUInt32(standardInfo, 16) != 1)
                throw new IOException("Linked files must remain local.");
            using (SHA256 sha = SHA256.Create())
            {
                // BitConverter gives uppercase hex with dashes, so the dashes are removed and the
                // 64-character result is compared without regard to case.
                if (!String.Equals(BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", ""),
                    hash, StringComparison.OrdinalIgnoreCase))
                    throw new IOException("File changed after upload.");
            }
            Byte[] bytes = Encoding.ASCII.GetBytes(identity);
            if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) == 0)
                Check(CfConvertToPlaceholder(stream.SafeFileHandle, bytes, bytes.Length, 3, IntPtr.Zero, IntPtr.Zero));
            else Check(CfUpdatePlaceholder(stream.SafeFileHandle, IntPtr.Zero, bytes,
                bytes.Length, IntPtr.Zero, 0, 0x2 | 0x4, IntPtr.Zero, IntPtr.Zero));
        }
    }

    /// <summary>
    /// Returns true only when the file opens and its placeholder query succeeds. The reply must
    /// hold at least 64 bytes, with the value at byte 24 equal to 36 and bytes 28 to 63 parsing as
    /// a "D" GUID. Since 28 + 36 = 64, the size check covers every byte read.
    /// </summary>
    public static bool IsOneStopPlaceholder(String file)
    {
        using (SafeFileHandle handle = CreateFile(file, 0x80, 7, IntPtr.Zero, 3, 0x00200000, IntPtr.Zero))
        {
            Byte[] buffer = new Byte[8192];
            Int32 used;
            Guid parsed;
            return !handle.IsInvalid &&
                CfGetPlaceholderInfo(handle, 0, buffer, buffer.Length, out used) >= 0 &&
                used >= 64 && BitConverter.ToInt32(buffer, 24) == 36 &&
                Guid.TryParseExact(Encoding.ASCII.GetString(buffer, 28, 36), "D", out parsed);
        }
    }

    public static void Run()
    {
        // The input decoder throws on invalid UTF-8. Both streams omit a byte order mark, so every
        // output line is plain JSON.
        Console.SetIn(new StreamReader(Console.OpenStandardInput(), new UTF8Encoding(false, true)));
        Console.SetOut(new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)) { AutoFlush = true });
        JavaScriptSerializer serializer = new JavaScriptSerializer();
        String line;
        Int64 connectionKey = 0;
        try
        {
            // Errors while parsing a line or reading its id happen outside the per-request try.
            // They end the loop, and the cleanup in finally runs.
            while ((line = Console.ReadLine()) != null)
            {
                Dictionary<String, String> request = serializer.Deserialize<Dictionary<String, String>>(line);
                String requestId = request["id"];
                try
                {
                    switch (request["op"])
                    {
                        case "connect":
                            // A second connect replaces the first, so the earlier key is released.
                            if (connectionKey != 0) { CfDisconnectSyncRoot(connectionKey); connectionKey = 0; }
                            connectionKey = Connect(request["root"], request["identity"]);
                            Write(new { id = requestId, ok = true });
                            break;
                        case "convert":
                            ConvertFile(request["path"], request["identity"], request["hash"]);
                            Write(new { id = requestId, ok = true });
                            break;
                        case "supply":
                            Waiter waiter;
                            // The supply id is the fetch id. A supply for a fetch that already
                            // finished or timed out is ignored, and supply never gets a reply.
                            if (transfers.TryGetValue(requestId, out waiter))
                            {
                                waiter.File = request["file"];
                                waiter.Ready.Set();
                            }
                            break;
                        case "attributes":
                            String target = Path.GetFullPath(Path.Combine(root, request["path"]));
                            if (!target.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                                throw new IOException("File outside sync root.");
                        Byte[] info = new Byte[8192];
                        using (SafeFileHandle handle = CreateFile(target, 0x80, 7, IntPtr.Zero, 3, 0x00200000, IntPtr.Zero))
                        {
                            int used;
                            // Uses the same layout checks as IsOneStopPlaceholder but skips the
                            // GUID parse. Clean is true only when the 32-bit value at byte 4
                            // equals 1.
                            Boolean placeholder = !handle.IsInvalid &&
                                CfGetPlaceholderInfo(handle, 0, info, info.Length, out used) >= 0 &&
                                used >= 64 && BitConverter.ToInt32(info, 24) == 36;
                            Write(new
                            {
                                id = requestId,
                                identity = placeholder ? Encoding.ASCII.GetString(info, 28, 36) : null,
                                clean = placeholder && BitConverter.ToInt32(info, 4) == 1
                            });
                        }
                            break;
                        default:
                            throw new IOException("Unknown placeholder request.");
                    }
                }
                catch (Exception ex) { Write(new { id = requestId, error = ex.Message }); }
            }
        }
        finally
        {
            // Releasing every waiter lets blocked Fetch calls stop waiting and report failure
            // before the connection is closed.
            foreach (Waiter waiter in transfers.Values) waiter.Ready.Set();
            if (connectionKey != 0) CfDisconnectSyncRoot(connectionKey);
        }
    }
}
