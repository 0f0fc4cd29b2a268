/*
 * Holds two immutable snapshots for an update flow, both built only through internal constructors.
 * UpdateState carries status text, version strings, a message and byte counts, and derives its
 * progress percentage once at construction. VerifiedUpdate copies release metadata from a
 * SignedUpdate and keeps the installer's FileStream open until Dispose releases it.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Web.Script.Serialization;

namespace ElveLia
{
    // Estado publicado do processo de atualização, consumido pela interface.
    public sealed class UpdateState
    {
        public string Status { get; private set; }
        public string CurrentVersion { get; private set; }
        public string AvailableVersion { get; private set; }
        public string Message { get; private set; }
        public long BytesReceived { get; private set; }
        public long TotalBytes { get; private set; }
        public int ProgressPercent { get; private set; }
        public bool CanInstall { get; private set; }

        internal UpdateState(string status, string current, string available, string message,
            long received, long total, bool canInstall)
        {
            Status = status;
            CurrentVersion = current;
            AvailableVersion = available;
            Message = message;
            BytesReceived = received;
            TotalBytes = total;
            CanInstall = canInstall;
            // The total > 0 check avoids dividing by zero and yields 0 instead. The result is
            // clamped to 0–100 and truncated, so 512 of 2048 gives 25, 1 of 3 gives 33, and 3000
            // of 2048 gives 100.
            ProgressPercent = total > 0
                ? (int)Math.Max(0, Math.Min(100, received * 100.0 / total)) : 0;
        }
    }

    // Instalador já baixado e conferido. O arquivo permanece aberto até o Dispose.
    public sealed class VerifiedUpdate : IDisposable
    {
        /// <summary>
        /// This field is set to null by Dispose.
        /// </summary>
        private FileStream source;

        internal VerifiedUpdate(FileStream lockedSource, SignedUpdate release, string installDirectory)
        {
            source = lockedSource;
            // The path comes from the open stream's Name rather than from the release.
            InstallerPath = lockedSource.Name;
            Version = release.Version;
            FileName = release.FileName;
            Size = release.Size;
            Sha256 = release.Sha256;
            InstallDirectory = installDirectory;
            EnvelopeJson = release.EnvelopeJson;
        }

        public string InstallerPath { get; private set; }
        public string Version { get; private set; }
        public string FileName { get; private set; }
        public long Size { get; private set; }
        public string Sha256 { get; private set; }
        public string InstallDirectory { get; private set; }
        public string EnvelopeJson { get; private set; }

        public void Dispose()
        {
            // Exchange hands the stream to only one caller, so repeated or concurrent Dispose
            // calls dispose it once.
            var current = Interlocked.Exchange(ref source, null);
            if (current != null) current.Dispose();
        }
    }
}
