/*
 * Unit tests for the partner types library: the version-1 hash over piece hashes, the mapping from
 * environment names to geo URLs, row key validation, content comparison of files, streams and
 * dictionaries, the legacy hash properties, and catalog ids. Each test uses in-memory values or
 * temporary files and checks both accepted and rejected input.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Ms.Du.Do.PartnerCatalog.Common;
using Ms.Jalrenor.Do.Partner.Types;
using Xunit;

namespace CacheNode.Tests
{
	public class PartnerTypesTests
	{
		[Fact]
		public void PiecesHashOfTwoPiecesHashesTheHeaderAndThePiecesInOrder()
		{
			var pieces = new List<byte[]> { new byte[] { 1, 2, 3 }, new byte[] { 4, 5 } };
			var hash = new PiecesHash(1024, pieces, 2048);

			// The expected hash input is rebuilt by hand in machine byte order: a four-byte
			// version 1, the third constructor argument as eight bytes, the first as four bytes,
			// then each piece hash in list order.
			var input = new byte[] { 1, 0, 0, 0 }
				.Concat(BitConverter.GetBytes(2048UL)).Concat(BitConverter.GetBytes(1024U))
				.Concat(pieces[0]).Concat(pieces[1]).ToArray();
			Assert.Equal(Convert.ToBase64String(SHA256.Create().ComputeHash(input)), hash.HashOfHashesString);
			Assert.Equal(1, hash.MajorVersion);
			Assert.Throws<ArgumentOutOfRangeException>(() => new PiecesHash(1024, new List<byte[]>(), 0));
		}

		[Fact]
		public void GeoEnvironmentMappingMapsExactNamesAndRejectsTheRest()
		{
			// Name lookup is exact and case-sensitive: ONEBOX maps, onebox does not.
			Assert.Equal("http://localhost:10080/geo/", GeoEnvironmentMapping.GetGeoUrl(GeoEnvironmentMapping.GetEnvironmentType("ONEBOX")));
			Assert.Equal(EnvironmentType.NONE, GeoEnvironmentMapping.GetEnvironmentType("onebox"));
			Assert.Equal(EnvironmentType.NONE, GeoEnvironmentMapping.GetEnvironmentType("nowhere"));
			Assert.Equal(EnvironmentType.NONE, GeoEnvironmentMapping.GetEnvironmentType(null));
			Assert.Equal(EnvironmentType.INT, GeoEnvironmentMapping.GetEnvironmentType("2"));
			// NONE has no URL, so asking for one throws instead of returning null.
			Assert.Throws<KeyNotFoundException>(() => GeoEnvironmentMapping.GetGeoUrl(EnvironmentType.NONE));
		}

		[Fact]
		public void AzureRowKeyValidatorRejectsTheDisallowedCharacters()
		{
			Assert.True(AzureRowKeyValidator.IsValid("catalog-1_file.bin"));
			// Each of slash, backslash, hash, question mark, percent, plus, tab and DEL must make
			// a key invalid.
			Assert.All(new[] { "a/b", "a\\b", "a#b", "a?b", "a%b", "a+b", "a\tb", "a\u007Fb" }, key => Assert.False(AzureRowKeyValidator.IsValid(key)));
		}

		[Fact]
		public void CompareFilesAndStreamsCompareContent()
		{
			var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
			File.WriteAllText(Path.Combine(folder, "a"), "same");
			File.WriteAllText(Path.Combine(folder, "b"), "same");
			File.WriteAllText(Path.Combine(folder, "c"), "diff");
			Func<string, FileInfo> file = name => new FileInfo(Path.Combine(folder, name));

			Assert.True(ComparsionUtilities.CompareFiles(file("a"), file("b")));
			// Opening file a with no sharing and closing it at once fails if the comparison above
			// left a handle open.
			File.Open(Path.Combine(folder, "a"), FileMode.Open, FileAccess.ReadWrite, FileShare.None).Dispose();
			Assert.False(ComparsionUtilities.CompareFiles(file("a"), file("c")));
			Assert.False(ComparsionUtilities.CompareFiles(file("a"), file("missing")));
			Assert.False(ComparsionUtilities.CompareFiles(file("a"), null));

			var first = new MemoryStream(Encoding.UTF8.GetBytes("abc"));
			// The position is left at the end. An equal result therefore shows that the comparison
			// reads each stream from its start, not from its current position.
			first.Position = 3;
			Assert.True(ComparsionUtilities.CompareStreams(first, new MemoryStream(Encoding.UTF8.GetBytes("abc"))));
			Assert.False(ComparsionUtilities.CompareStreams(first, new MemoryStream(Encoding.UTF8.GetBytes("abd"))));
			Assert.False(ComparsionUtilities.CompareStreams(first, new MemoryStream(Encoding.UTF8.GetBytes("abcd"))));
		}

		[Fact]
		public void CompareDictionariesNeedsTheSameKeysAndValues()
		{
			var first = new Dictionary<string, string> { { "a", "1" }, { "b", "2" } };

			Assert.True(ComparsionUtilities.CompareDictionaries(first, new Dictionary<string, string> { { "b", "2" }, { "a", "1" } }));
			Assert.False(ComparsionUtilities.CompareDictionaries(first, new Dictionary<string, string> { { "a", "1" }, { "b", "3" } }));
			Assert.False(ComparsionUtilities.CompareDictionaries(first, new Dictionary<string, string> { { "a", "1" }, { "c", "2" } }));
			Assert.False(ComparsionUtilities.CompareDictionaries(first, new Dictionary<string, string> { { "a", "1" } }));
			// Two null dictionaries are expected to compare as unequal.
			Assert.False(ComparsionUtilities.CompareDictionaries<string, string>(null, null));
		}

		[Fact]
		public void InitLegacyPropertiesPicksTheFileHashAndNeedsThePiecesHash()
		{
			var pieces = new MemoryStream();
			var results = new HashResults("1.0", new byte[] { 1 }, new byte[] { 2 }, pieces, "hash");
			// The flag picks which byte array becomes FileHash: true takes the first, false the
			// second. The pieces stream itself is handed on as ContentHash.
			results.InitLegacyProperties(true);
			Assert.Equal(new byte[] { 1 }, results.FileHash);
			Assert.Same(pieces, results.ContentHash);
			results.InitLegacyProperties(false);
			Assert.Equal(new byte[] { 2 }, results.FileHash);

			// A missing file hash for the chosen flag, or a missing pieces stream, throws
			// InvalidOperationException.
			Assert.Throws<InvalidOperationException>(() => new HashResults("1.0", null, null, pieces, "hash").InitLegacyProperties(true));
			Assert.Throws<InvalidOperationException>(() => new HashResults("1.0", new byte[] { 1 }, null, null, "hash").InitLegacyProperties(true));
		}

		[Fact]
		public void CatalogIdJoinsCustomerAndFile()
		{
			Assert.Equal("c1_f9", PartnerCatalogId.GetCatalogId("c1", "f9"));
			// A null customer id gives an empty prefix but keeps the underscore.
			Assert.Equal("_f9", PartnerCatalogId.GetCatalogId(null, "f9"));
		}
	}
}
