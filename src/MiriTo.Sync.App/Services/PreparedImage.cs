/*
 * Holds an image's bytes, two SHA-256 hashes, its file name and MIME type.
 */
namespace MiriTo.Sync.App.Services;

public sealed record PreparedImage(byte[] Data, string Sha256, string FileName, string Mime, string SourceSha256);
