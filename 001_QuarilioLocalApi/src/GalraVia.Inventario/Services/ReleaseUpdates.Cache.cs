using System.IO;
namespace GalraVia.Inventario.Services;

internal sealed partial class ReleaseUpdates
{
    /// <summary>
    /// Reads at most FeedLimit bytes. A file that fills the FeedLimit + 1 buffer is too large and
    /// yields null, as do I/O or permission errors.
    /// </summary>
    private SignedRelease? ReadCachedManifest()
    {
        try
        {
            using var stream = File.OpenRead(_cache);
            var envelope = new byte[FeedLimit + 1];
            var length = stream.ReadAtLeast(envelope, envelope.Length, false);
            return length == envelope.Length ? null : ParseEnvelope(envelope.AsSpan(0, length).ToArray());
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
    }
}
