namespace Rensalor.Core;

/// <summary>Crash-safe file replacement: write a sibling, flush, then rename into place.</summary>
internal static class AtomicFile
{
    public static void Write(string path, byte[] bytes)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The random suffix keeps concurrent writers apart, and CreateNew refuses to reuse an
        // existing name.
        var temporary = path + "." + Guid.NewGuid().ToString("N");
        try
        {
            using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write))
            {
                stream.Write(bytes);
                // Flushed to disk before the rename, so the renamed file is not left holding only
                // cached bytes after a crash.
                stream.Flush(flushToDisk: true);
            }
            File.Move(temporary, path, overwrite: true);
        }
        finally
        {
            File.Delete(temporary); // no-op when the move succeeded
        }
    }
}
