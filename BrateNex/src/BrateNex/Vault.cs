using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace BrateNex;

// The user's meeting record — transcripts and AI notes — is never stored
// readable on disk. Seal() wraps one file's bytes in AES-256-GCM under a random
// 32-byte key kept in `vault.key`, DPAPI-protected on Windows. GCM authenticates
// as well as encrypts, so a tampered file reads as corrupt instead of as
// plausible meeting notes.
//
// Sealed data starts with an `HELIVLT1` magic; Append writes the `HELILOG1`
// frame format.
public static partial class Vault
{
    /// <summary>
    /// The magic is also the GCM associated data, so changing its bytes makes every existing sealed
    /// file fail authentication.
    /// </summary>
    private static readonly byte[] sealed_magic = "HELIVLT1"u8.ToArray();
    private static readonly byte[] log_magic = "HELILOG1"u8.ToArray();
    const int nonce_size = 12, tag_size = 16, key_size = 32;

    // Serializes appends within this process.
    private static readonly Lock gate = new();

    public static bool IsSealed(ReadOnlySpan<byte> data) => data.StartsWith(sealed_magic);

    public static byte[] Seal(ReadOnlySpan<byte> plain)
    {
        // A fresh random nonce for each seal, since the same key is reused for every file.
        var nonce = RandomNumberGenerator.GetBytes(nonce_size);
        var tag = new byte[tag_size];
        var cipher = new byte[plain.Length];
        using (var gcm = new AesGcm(key.Value, tag_size))
            gcm.Encrypt(nonce, plain, cipher, tag, sealed_magic);
        // Layout: magic, 12-byte nonce, 16-byte tag, then ciphertext of the same length as the
        // plaintext.
        using var stream = new MemoryStream(sealed_magic.Length + nonce_size + tag_size + cipher.Length);
        using var writer = new BinaryWriter(stream);
        writer.Write(sealed_magic);
        writer.Write(nonce);
        writer.Write(tag);
        writer.Write(cipher);
        writer.Flush();
        return stream.ToArray();
    }

    // Tamper-proof by construction: authentication must succeed before one
    // plaintext byte is handed back.
    public static byte[] Open(byte[] data)
    {
        // Data without the magic is returned unchanged, so plaintext files are still read.
        if (!IsSealed(data)) return data;
        using var reader = new BinaryReader(new MemoryStream(data));
        reader.ReadBytes(sealed_magic.Length);
        var nonce = reader.ReadBytes(nonce_size);
        var tag = reader.ReadBytes(tag_size);
        // Short input leaves nothing for the cipher and a short tag, which the check below refuses.
        var cipher = reader.ReadBytes(Math.Max(0, data.Length - sealed_magic.Length - nonce_size - tag_size));
        if (tag.Length != tag_size)
            throw new CryptographicException("The sealed data is truncated");
        var plain = new byte[cipher.Length];
        using var gcm = new AesGcm(key.Value, tag_size);
        // Decrypt throws when the tag does not match, so no plaintext is returned from altered
        // data.
        gcm.Decrypt(nonce, cipher, tag, plain, sealed_magic);
        return plain;
    }

    public static string? ReadText(string path)
    {
        if (!File.Exists(path)) return null;
        return Encoding.UTF8.GetString(Open(File.ReadAllBytes(path)));
    }

    public static void WriteText(string path, string text) =>
        Write(path, Encoding.UTF8.GetBytes(text));

    public static void Write(string path, ReadOnlySpan<byte> plain)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Writing to a temporary file and then renaming it means a failed write never leaves a
        // half-written target.
        var tmp = path + ".tmp";
        File.WriteAllBytes(tmp, Seal(plain));
        File.Move(tmp, path, overwrite: true);
    }

    // Appends one sealed frame to a logged file: O(frame) whether the file is
    // one hour or dozens. Each frame is sealed separately. A file not yet in the
    // log format has its prior content sealed into the opening frame.
    public static void Append(string path, string text)
    {
        // Sealing happens before the lock is taken, so the lock is held only for the file I/O.
        var sealedFrame = Seal(Encoding.UTF8.GetBytes(text));
        using var scope = gate.EnterScope();
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Earlier content that is not in log form is read (opened when Write sealed it) and then
        // deleted, so the rewritten file opens with the header and that content is sealed into the
        // first frame.
        var legacy = File.Exists(path) && !logged(path) ? ReadText(path) : null;
        if (legacy != null) File.Delete(path);
        using var stream = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.Read);
        using var writer = new BinaryWriter(stream);
        // A new or emptied file gets the header exactly once.
        if (stream.Length == 0) writer.Write(log_magic);
        if (legacy != null && legacy.Length > 0)
        {
            var head = Seal(Encoding.UTF8.GetBytes(legacy));
            // Each frame is a 4-byte little-endian length followed by one sealed blob.
            writer.Write(head.Length);
            writer.Write(head);
        }
        writer.Write(sealedFrame.Length);
        writer.Write(sealedFrame);
    }

    // Reads every frame of a logged file and joins their text.
    public static string ReadLog(string path)
    {
        if (!File.Exists(path)) return "";
        using var reader = new BinaryReader(File.OpenRead(path));
        if (!reader.ReadBytes(log_magic.Length).AsSpan().SequenceEqual(log_magic))
            // A file from before logging has no frames; it is read as ReadText reads it, opened
            // when Write sealed it.
            return ReadText(path) ?? "";
        var text = new StringBuilder();
        while (reader.BaseStream.Position < reader.BaseStream.Length)
        {
            // A frame cut short at the end makes ReadBytes return fewer bytes, and Open then
            // throws.
            var length = reader.ReadInt32();
            text.Append(Encoding.UTF8.GetString(Open(reader.ReadBytes(length))));
        }
        return text.ToString();
    }

    // DPAPI entropy for protecting the vault key on Windows.
    static readonly byte[] entropy = "HELIBOT vault key"u8.ToArray();

    /// <summary>
    /// Loaded once, on first use by Seal or Open.
    /// </summary>
    static readonly Lazy<byte[]> key = new(load);

    public static byte[]? Protect(byte[] data, byte[]? salt = null) => transform(data, true, salt);
    public static byte[]? Unprotect(byte[] data, byte[]? salt = null) => transform(data, false, salt);

    // True when the file already starts with the log header.
    static bool logged(string path)
    {
        using var stream = File.OpenRead(path);
        var bytes = new byte[log_magic.Length];
        return stream.Read(bytes) == bytes.Length
            && bytes.AsSpan().SequenceEqual(log_magic);
    }

    // Windows: DPAPI-protect the secret. Elsewhere it stays plaintext.
    static byte[] hide(byte[] secret)
    {
        if (!OperatingSystem.IsWindows()) return secret;
        return Protect(secret, entropy)
            ?? throw new CryptographicException("Windows could not protect the vault key");
    }

    // Inverse of hide(): DPAPI on Windows, plaintext bytes everywhere else.
    static byte[]? reveal(byte[] stored) =>
        OperatingSystem.IsWindows() ? Unprotect(stored, entropy) : stored;

    // DPAPI in the current user's scope, with UI forbidden (flags 1). Returns
    // null off Windows or when the call fails.
    static byte[]? transform(byte[] bytes, bool seal, byte[]? salt)
    {
        // Off Windows both Protect and Unprotect return null, and hide/reveal do not call them
        // there.
        if (!OperatingSystem.IsWindows()) return null;
        // The buffers are pinned because native code reads them through raw pointers.
        var pinned = GCHandle.Alloc(bytes, GCHandleType.Pinned);
        GCHandle saltPinned = salt != null ? GCHandle.Alloc(salt, GCHandleType.Pinned) : default;
        var optional = IntPtr.Zero;
        try
        {
            if (salt != null)
            {
                optional = Marshal.AllocHGlobal(Marshal.SizeOf<Blob>());
                Marshal.StructureToPtr(new Blob
                {
                    Size = salt.Length,
                    Data = saltPinned.AddrOfPinnedObject(),
                }, optional, false);
            }
            var input = new Blob { Size = bytes.Length, Data = pinned.AddrOfPinnedObject() };
            var call = seal
                ? CryptProtectData(ref input, "HELIBOT", optional, IntPtr.Zero, IntPtr.Zero, 1, out var protectedBlob)
                : CryptUnprotectData(ref input, IntPtr.Zero, optional, IntPtr.Zero, IntPtr.Zero, 1, out protectedBlob);
            if (!call) return null;
            try
            {
                var protectedBytes = new byte[protectedBlob.Size];
                Marshal.Copy(protectedBlob.Data, protectedBytes, 0, protectedBlob.Size);
                return protectedBytes;
            }
            finally { LocalFree(protectedBlob.Data); }
        }
        finally
        {
            if (optional != IntPtr.Zero) Marshal.FreeHGlobal(optional);
            if (saltPinned.IsAllocated) saltPinned.Free();
            pinned.Free();
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct Blob { public int Size; public IntPtr Data; }

    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CryptProtectData(ref Blob input, string description,
        IntPtr entropy, IntPtr reserved, IntPtr prompt, int flags, out Blob output);

    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CryptUnprotectData(ref Blob input, IntPtr description,
        IntPtr entropy, IntPtr reserved, IntPtr prompt, int flags, out Blob output);

    [DllImport("kernel32.dll")]
    private static extern IntPtr LocalFree(IntPtr memory);

    static string key_path => Path.Combine(Storage.Folder, "vault.key");

    // The key is made once per user, at the first seal, and kept hidden beside the data it
    // protects. A key that can no longer be revealed is not replaced: that would leave every
    // sealed file unreadable for good.
    static byte[] load()
    {
        if (File.Exists(key_path))
            return reveal(File.ReadAllBytes(key_path)) is { Length: key_size } stored ? stored
                : throw new CryptographicException("The vault key cannot be read");
        var fresh = RandomNumberGenerator.GetBytes(key_size);
        Directory.CreateDirectory(Storage.Folder);
        File.WriteAllBytes(key_path, hide(fresh));
        return fresh;
    }
}
