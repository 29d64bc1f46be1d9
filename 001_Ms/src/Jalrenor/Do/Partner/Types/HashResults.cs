/*
 * Holds one file's hashes: a version, SHA-1 and SHA-256 file digests, a pieces-hash stream and a
 * hash-of-hashes string, all set by the constructor. InitLegacyProperties must run afterwards to
 * fill FileHash and ContentHash.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace Ms.Jalrenor.Do.Partner.Types
{
    public class HashResults
    {
        public HashResults(string version, byte[] sha1FileHash, byte[] sha256FileHash, Stream piecesHash, string hashOfHashes)
        {
            Version = version;
            Sha1FileHash = sha1FileHash;
            Sha256FileHash = sha256FileHash;
            PiecesHash = piecesHash;
            HashOfHashes = hashOfHashes;
        }

        /// <summary>
        /// Throws if both digests are null or PiecesHash is null. FileHash is assigned before the
        /// second check, so it stays set if that check throws.
        /// </summary>
        public void InitLegacyProperties(bool useSha1)
        {
            if (this.Sha1FileHash == null && this.Sha256FileHash == null)
                throw new InvalidOperationException($"Properties {nameof(this.Sha1FileHash)} and {nameof(this.Sha256FileHash)} must be populated before calling {nameof(this.InitLegacyProperties)}. Call the HashResults constructor first.");

            this.FileHash = useSha1 ? this.Sha1FileHash : this.Sha256FileHash;

            if (this.PiecesHash == null)
                throw new InvalidOperationException($"Property {nameof(this.PiecesHash)} must be populated before calling {nameof(this.InitLegacyProperties)}. Call the HashResults constructor first.");

            // ContentHash refers to the same Stream object as PiecesHash, so reading one moves the
            // other's position.
            this.ContentHash = this.PiecesHash;
        }

        public string Version { get; private set; }
        public byte[] FileHash { get; private set; }
        public byte[] Sha1FileHash { get; private set; }
        public byte[] Sha256FileHash { get; private set; }

        /// <summary>
        /// This acts as a proxy to pieces hash for legacy publishers.
        /// </summary>
        public Stream ContentHash { get; private set; }

        public Stream PiecesHash { get; private set; }
        public string HashOfHashes { get; private set; }
    }
}
