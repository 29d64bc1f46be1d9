/*
 * Builds a version-stamped SHA-256 hash over a file's piece hashes. The full constructor stores
 * the piece size, pieces and content length, hashes a 16-byte header followed by every piece, and
 * keeps the result both as raw bytes and as Base64. The parameterless constructor computes
 * nothing, so HashOfHashes stays null unless set.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;

namespace Ms.Jalrenor.Do.Partner.Types
{
    public class PiecesHash
    {
        public ushort MajorVersion { get; set; }
        public ushort MinorVersion { get; set; }
        public byte[] HashOfHashes { get; set; }
        public string HashOfHashesString { get; set; }
        public ulong ContentLength { get; set; }
        public uint PieceSize { get; set; }
        public List<byte[]> Pieces { get; set; }

        private const ushort majorVersion = 1;


        private const ushort minorVersion = 0;

        public PiecesHash()
        {
        }

        /// <summary>
        /// pieces must be non-null and hold at least one entry, because the hash reads the last
        /// element; an empty list throws ArgumentOutOfRangeException.
        /// </summary>
        public PiecesHash(uint pieceSize, List<byte[]> pieces, ulong contentLength)
        {
            this.MajorVersion = majorVersion;
            this.MinorVersion = minorVersion;
            this.PieceSize = pieceSize;
            this.Pieces = pieces;
            this.ContentLength = contentLength;
            this.HashOfHashes = this.GetHashOfHashes();
            this.HashOfHashesString = Convert.ToBase64String(this.HashOfHashes);
        }

        private byte[] GetHashOfHashes()
        {
            var hashProvider = new SHA256CryptoServiceProvider();
            hashProvider.Initialize();

            // Version
            var majorVersionBytes = BitConverter.GetBytes(this.MajorVersion);
            // BitConverter follows the machine's byte order. The header is 2 + 2 + 8 + 4 = 16
            // bytes: major version, minor version, content length, then piece size.
            hashProvider.TransformBlock(majorVersionBytes, 0, 2, null, 0);
            var minorVersionBytes = BitConverter.GetBytes(this.MinorVersion);
            hashProvider.TransformBlock(minorVersionBytes, 0, 2, null, 0);

            // Content length
            var contentLengthBytes = BitConverter.GetBytes(this.ContentLength);
            hashProvider.TransformBlock(contentLengthBytes, 0, 8, null, 0);

            // Piece size
            var pieceLengthBytes = BitConverter.GetBytes(this.PieceSize);
            hashProvider.TransformBlock(pieceLengthBytes, 0, 4, null, 0);

            // Hash of pieces
            for (int i = 0; i < this.Pieces.Count - 1; i++)
            {
                hashProvider.TransformBlock(this.Pieces[i], 0, this.Pieces[i].Length, null, 0);
            }

            // TransformFinalBlock finishes the digest with the last piece. With a single piece,
            // the loop above runs zero times and that piece is hashed only here.
            hashProvider.TransformFinalBlock(this.Pieces[this.Pieces.Count - 1], 0, this.Pieces[this.Pieces.Count - 1].Length);

            // Hash is readable only after TransformFinalBlock. It holds 32 bytes, so
            // HashOfHashesString is 44 Base64 characters.
            var hashOfHashes = hashProvider.Hash;
            hashProvider.Dispose();

            return hashOfHashes;
        }
    }
}
