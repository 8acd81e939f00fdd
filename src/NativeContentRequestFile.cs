using System;
using System.IO;
using System.Text;

namespace JALLETIX.Library;

/// <summary>
/// The queued request.json, held open while its request is claimed so that the text that was read
/// is the text that gets archived. The file may still be deleted while open, which is how the
/// request leaves the queue after publication.
/// </summary>
internal sealed class NativeContentRequestFile : IDisposable
{
    private static readonly UTF8Encoding StrictUtf8 = new(false, true);
    private readonly string Path;
    private readonly FileStream Stream;
    private byte[] Contents;

    private NativeContentRequestFile(string Path, FileStream Stream)
    {
        this.Path = Path;
        this.Stream = Stream;
    }

    /// <summary>
    /// A missing file throws the IOException whose HResult carries the file-not-found or
    /// path-not-found code.
    /// </summary>
    internal static NativeContentRequestFile Open(string Path, bool Writable) =>
        new(Path, new FileStream(Path, FileMode.Open, Writable ? FileAccess.ReadWrite : FileAccess.Read,
            FileShare.Read | FileShare.Delete));

    /// <summary>
    /// Strict UTF-8; a leading byte order mark is not part of the text.
    /// </summary>
    internal string ReadText() => StrictUtf8.GetString(ReadContents()).TrimStart('\uFEFF');

    internal void CopyTo(Stream Destination) => Destination.Write(ReadContents());

    internal void DeleteAfterPublication() => File.Delete(Path);

    public void Dispose() => Stream.Dispose();

    private byte[] ReadContents()
    {
        if (Contents != null) return Contents;
        Stream.Position = 0;
        using var Buffer = new MemoryStream();
        Stream.CopyTo(Buffer);
        Contents = Buffer.ToArray();
        return Contents;
    }
}
