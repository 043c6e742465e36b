/*
 * Holds the details of an available update: version, download URL, SHA-256 hash and notes.
 */
namespace GreenPDF.Services;

public sealed record UpdateInfo(string Version, string DownloadUrl, string Sha256, string Notes);
