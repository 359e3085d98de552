/*
 * Checks that SessionStore writes the token through its protector and reads it back. A file the
 * protector cannot unprotect, or no file at all, loads as null, and clearing twice is no error.
 */
using System.Security.Cryptography;
using System.Text;

namespace Rensalor.Core.Tests;

/// <summary>Reverses the bytes, so what is kept is not the plain token.</summary>
internal sealed class ReversingProtector : ISessionProtector
{
    /// <summary>
    /// It is its own inverse, so Unprotect(Protect(x)) gives x back. LiveSessionTests uses it too.
    /// </summary>
    public byte[] Protect(byte[] data) => data.Reverse().ToArray();
    public byte[] Unprotect(byte[] data) => data.Reverse().ToArray();
}

public class SessionStoreTests
{
    private sealed class BrokenProtector : ISessionProtector
    {
        public byte[] Protect(byte[] data) => data;
        /// <summary>
        /// Throws on every read, to show that Load then gives null rather than an exception.
        /// </summary>
        public byte[] Unprotect(byte[] data) => throw new CryptographicException();
    }

    private readonly string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "session");

    [Fact]
    public void KeepsTheTokenProtectedAndReadsItBack()
    {
        var store = new SessionStore(path, new ReversingProtector());
        Assert.Null(store.Load());
        store.Save("abc123");
        // The file holds exactly the protected bytes: abc123 reversed.
        Assert.Equal("321cba", Encoding.UTF8.GetString(File.ReadAllBytes(path)));
        Assert.Equal("abc123", store.Load());
        Assert.Null(new SessionStore(path, new BrokenProtector()).Load());
        store.Clear();
        Assert.Null(store.Load());
        store.Clear(); // nothing kept is no error
    }
}
