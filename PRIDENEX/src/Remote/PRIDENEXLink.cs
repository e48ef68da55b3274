using System;
using System.Buffers.Binary;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace PRIDENEX.Remote;

// One secure connection between a client and a server.  Each side says hello with sixteen random
// bytes.  The client's half always comes first, whichever side spoke first.  Both sides derive the
// same pair of keys from the two halves and from the token either side holds.  The secret never
// crosses the wire, so an eavesdropper sees random bytes and frames it cannot read or change.
//
// Every message is a JSON object sealed with AES-GCM behind a four byte length:
//   [u32 length][ciphertext][tag]
// The length covers ciphertext and tag and is authenticated along with them.  The nonce is a four
// byte zero prefix and an eight byte counter.  The counter grows by one for every message sent in
// that direction, so a nonce never occurs twice and is never sent anywhere.  A dropped or edited
// message makes decryption fail.  The length is bounded before anything is allocated.

/// <summary>A connection wrote, read, or decrypted something it should not have.</summary>
public sealed class PRIDENEXLinkException(string message) : Exception(message) { }

public sealed class PRIDENEXLink : IDisposable {
    /// <summary>The TCP port a network reaches an PRIDENEX server on.</summary>
    public const int Port = 47810;
    /// <summary>
    /// The second argument to the AesGcm constructor is the tag length in bytes, so both keys seal
    /// and check sixteen byte tags. Frames above 64 MiB are refused before a buffer is allocated.
    /// </summary>
    const int tag_size = 16, limit = 64 * 1024 * 1024;
    readonly Stream stream;
    readonly AesGcm outgoing, incoming;          // one key for this side to write with, the other for reading
    readonly SemaphoreSlim writing = new(1, 1);  // one message is sealed and written at a time, so nonces never cross
    readonly byte[] head = new byte[4];          // the length frame is read and written on every message
    /// <summary>
    /// Each counter is the nonce for its direction. Sent only advances while the write lock is
    /// held.
    /// </summary>
    ulong sent, received;
    bool disposed;

    PRIDENEXLink(Stream stream, byte[] send, byte[] receive) {
        this.stream = stream;
        outgoing = new(send, PRIDENEXLink.tag_size);
        incoming = new(receive, PRIDENEXLink.tag_size);
    }

    /// <summary>
    /// The master key for a typed secret. The secret is stretched with PBKDF2, so a recorded
    /// handshake does not let an eavesdropper try weak secrets at the speed of a single hash.
    /// </summary>
    public static string Token(string secret)
        => Convert.ToHexString(Rfc2898DeriveBytes.Pbkdf2(secret, "PRIDENEX link secret"u8, 600_000, HashAlgorithmName.SHA256, 32));

    /// <summary>A fresh master key, for a client that arrived without one.</summary>
    public static string Fresh()
        => Convert.ToHexString(SHA256.HashData(RandomNumberGenerator.GetBytes(32)));

    /// <summary>Whether a token has the form of a master key.</summary>
    public static bool Valid(string? token)
        => token is { Length: 64 } && token.All(letter => letter is >= '0' and <= '9' or >= 'A' and <= 'F');

    /// <summary>
    /// The client writes its hello first and the server answers after reading it, so the two sides
    /// never both wait to read.
    /// </summary>
    public static Task<PRIDENEXLink> ConnectAsync(Stream stream, string token, CancellationToken cancel = default)
        => PRIDENEXLink.Open(stream, token, true, cancel);

    public static Task<PRIDENEXLink> AcceptAsync(Stream stream, string token, CancellationToken cancel = default)
        => PRIDENEXLink.Open(stream, token, false, cancel);

    /// <summary>Seals one message and writes it.</summary>
    public async Task SendAsync(JsonObject message, CancellationToken cancel = default) {
        byte[] text = Encoding.UTF8.GetBytes(message.ToJsonString());
        byte[] frame = new byte[4 + text.Length + PRIDENEXLink.tag_size];
        // The length counts ciphertext plus tag, not the four length bytes. A 100 byte JSON text
        // gives a 120 byte frame whose length field holds 116.
        BinaryPrimitives.WriteInt32LittleEndian(frame, text.Length + PRIDENEXLink.tag_size);
        await this.writing.WaitAsync(cancel);
        try {
            ObjectDisposedException.ThrowIf(this.disposed, this);
            // The length bytes are the associated data, so a changed length fails authentication.
            this.outgoing.Encrypt(PRIDENEXLink.Nonce(this.sent++), text, frame.AsSpan(4, text.Length), frame.AsSpan(4 + text.Length), frame.AsSpan(0, 4));
            await this.stream.WriteAsync(frame, cancel);
            await this.stream.FlushAsync(cancel);
        }
        finally { this.writing.Release(); }
    }

    /// <summary>
    /// The next message, or null when the other side has closed.
    /// </summary>
    /// <exception cref="PRIDENEXLinkException">
    /// The peer sent a malformed frame or a message that fails authentication.
    /// </exception>
    public async Task<JsonObject?> ReceiveAsync(CancellationToken cancel = default) {
        // End of stream before four bytes, even after a partial length, is treated as the peer
        // closing.
        int read = await this.stream.ReadAtLeastAsync(this.head, 4, false, cancel);
        if (read < 4) return null;
        int size = BinaryPrimitives.ReadInt32LittleEndian(this.head);
        // Anything shorter than a tag cannot hold a sealed message.
        if (size < PRIDENEXLink.tag_size || size > PRIDENEXLink.limit) throw new PRIDENEXLinkException("PRIDENEX link received a malformed frame");
        byte[] frame = new byte[size];
        await this.stream.ReadExactlyAsync(frame, cancel);
        byte[] text = new byte[size - PRIDENEXLink.tag_size];
        // The counter advances in step with the sender's, so a dropped, repeated or reordered
        // frame decrypts under the wrong nonce and fails.
        try { this.incoming.Decrypt(PRIDENEXLink.Nonce(this.received++), frame.AsSpan(0, text.Length), frame.AsSpan(text.Length), text, this.head); }
        catch (CryptographicException) { throw new PRIDENEXLinkException("PRIDENEX link token does not match"); }
        return JsonNode.Parse(text) as JsonObject ?? throw new PRIDENEXLinkException("PRIDENEX link received a malformed message");
    }

    public void Dispose() {
        if (this.disposed) return;
        this.disposed = true;
        this.stream.Dispose();
        this.outgoing.Dispose();
        this.incoming.Dispose();
    }

    static async Task<PRIDENEXLink> Open(Stream stream, string token, bool client, CancellationToken cancel) {
        // This requires uppercase hex, which Token and Fresh always produce.
        if (!PRIDENEXLink.Valid(token)) throw new PRIDENEXLinkException("PRIDENEX link token must be 64 uppercase hexadecimal characters");
        // Each hello is 20 bytes: the first four bytes of the "PRIDENEX1" marker and sixteen random bytes.
        byte[] mine = new byte[20], theirs = new byte[20];
        "PRIDENEX1"u8.CopyTo(mine);
        RandomNumberGenerator.Fill(mine.AsSpan(4));
        if (client) await stream.WriteAsync(mine, cancel);
        await stream.ReadExactlyAsync(theirs, cancel);
        // The marker is checked before the server sends anything, so a stranger gets no reply.
        if (!theirs.AsSpan(0, 4).SequenceEqual("PRIDENEX1"u8[..4])) throw new PRIDENEXLinkException("PRIDENEX link reached something that is not an PRIDENEX server");
        if (!client) await stream.WriteAsync(mine, cancel);
        await stream.FlushAsync(cancel);
        // The client's half comes first on either side, so both sides build the same salt.
        byte[] hello = client
            ? [.. mine.AsSpan(4), .. theirs.AsSpan(4)]
            : [.. theirs.AsSpan(4), .. mine.AsSpan(4)];
        byte[] master = Convert.FromHexString(token);
        // Both sides derive the same two keys. The "PRIDENEX client" key is what the client sends with,
        // and the server swaps the pair so it reads with that key.
        byte[] send = HKDF.DeriveKey(HashAlgorithmName.SHA256, master, 32, hello, "PRIDENEX client"u8.ToArray());
        byte[] receive = HKDF.DeriveKey(HashAlgorithmName.SHA256, master, 32, hello, "PRIDENEX server"u8.ToArray());
        return client ? new PRIDENEXLink(stream, send, receive) : new PRIDENEXLink(stream, receive, send);
    }

    /// <summary>
    /// The twelve byte nonce has four zero bytes, then the counter in little endian. Counter 1
    /// gives 00 00 00 00 01 00 00 00 00 00 00 00.
    /// </summary>
    static byte[] Nonce(ulong counter) {
        byte[] nonce = new byte[12];
        BinaryPrimitives.WriteUInt64LittleEndian(nonce.AsSpan(4), counter);
        return nonce;
    }
}
