/*
 * Equality helpers: two compare files or streams by their SHA-256 digests, and one compares
 * dictionaries by keys and values. All three return false when either argument is null, and the
 * file and stream checks also turn any exception into false.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;

namespace Ms.Jalrenor.Do.Partner.Types
{
    public static class ComparsionUtilities
    {

        public static bool CompareFiles(FileInfo first, FileInfo second)
        {
            if (first == null || second == null)
            {
                return false;
            }
            try
            {
                using (SHA256 firstSha = SHA256.Create(), secondSha = SHA256.Create())
                using (FileStream firstStream = first.OpenRead(), secondStream = second.OpenRead())
                {
                    byte[] firstHash = firstSha.ComputeHash(firstStream);
                    byte[] secondHash = secondSha.ComputeHash(secondStream);

                    // SHA-256 digests are always 32 bytes, so both arrays have the same length and
                    // one loop bound serves both.
                    for (int i = 0; i < firstHash.Length; i++)
                    {
                        if (firstHash[i] != secondHash[i])
                        {
                            return false;
                        }
                    }
                    return true;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static bool CompareStreams(Stream first, Stream second)
        {
            if (first == null || second == null)
            {
                return false;
            }

            try
            {
                // Length and Position need seekable streams; a non-seekable stream throws here,
                // and the catch below turns that into false.
                if (first.Length != second.Length)
                {
                    return false;
                }

                // Rewinding makes each hash cover the whole stream, whatever was read before;
                // afterwards both streams are left at their end.
                first.Position = 0;
                second.Position = 0;

                byte[] firstHash = SHA256.Create().ComputeHash(first);
                byte[] secondHash = SHA256.Create().ComputeHash(second);

                for (int i = 0; i < firstHash.Length; i++)
                {
                    if (firstHash[i] != secondHash[i])
                    {
                        return false;
                    }
                }

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Two null arguments give false, because the null test runs before the reference test.
        /// Equal counts, together with every key of first being found in second with an equal
        /// value, mean the key sets match. Lookups use second's key comparer, and values use
        /// TValue's default comparer.
        /// </summary>
        public static bool CompareDictionaries<TKey,TValue>(IDictionary<TKey,TValue> first, IDictionary<TKey, TValue> second)
        {
            if (first == null || second == null) { return false; }
            if (ReferenceEquals(first, second)) { return true; }
            if (first.Count != second.Count) { return false; }

            var valueComparer = EqualityComparer <TValue>.Default;

            foreach (var kvp in first)
            {
                TValue secondValue;
                if(!second.TryGetValue(kvp.Key, out secondValue))
                {
                    return false;
                }

                if (!valueComparer.Equals(kvp.Value, secondValue))
                {
                    return false;
                }
            }

            return true;
        }
    }
}
