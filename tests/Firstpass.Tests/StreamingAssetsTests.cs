/*
 * Tests StreamingAssetsReader against both places assets can live: loose files in the streaming
 * folder, and entries under assets/ in an OBB zip that the streaming path points into through a
 * "!/" separator. Each reader test gets a Zstandard dictionary and a payload packed with it from
 * the constructor, writes the dictionary as StreamingAssetsReader.zdictFileName and calls Init
 * before any read. Missing assets must give null or false and leave no output folder behind.
 * MiniLZOTests separately round-trips comma-joined numbers through MiniLZO's plain and
 * bounds-checked decompressors.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using minilzo;
using Xunit;

namespace Firstpass.Tests
{
    public class StreamingAssetsReaderTests : LaunchTest
    {
        // A new dictionary each test: a dictionary left from another test's Init would fail.
        readonly byte[] dict = Guid.NewGuid().ToByteArray().Concat(Bytes.Pattern(4000)).ToArray();
        readonly byte[] text;
        readonly byte[] dictPacked;

        public StreamingAssetsReaderTests()
        {
            // Text is the first 3000 dictionary bytes plus "tail", so most of it matches
            // dictionary content and dictPacked only unpacks back to it with this same dictionary
            // loaded.
            text = Bytes.Concat(dict.Take(3000).ToArray(), Bytes.Of("tail"));
            using (var compressor = new ZstdSharp.Compressor())
            {
                compressor.LoadDictionary(dict);
                // ToArray takes the packed bytes out before the using block disposes the
                // compressor.
                dictPacked = compressor.Wrap(text).ToArray();
            }
        }

        string Output(string name)
        {
            // Outputs go under persistent/out, a folder nothing creates ahead of time, so
            // MissingAssetGivesNullOrFalse can check that failed calls create none.
            return Path.Combine(persistent, "out", name);
        }

        [Fact]
        public void ReadsAndDecompressesApkAssets()
        {
            byte[] plain = Bytes.Of("plain asset");
            // Every file is written before Init is called, the order each test here keeps.
            WriteStreaming(StreamingAssetsReader.zdictFileName, dict);
            WriteStreaming("AssetBundles/d", dictPacked);
            // This asset is packed without the dictionary, so one Init serves both kinds of frame.
            WriteStreaming("AssetBundles/p", Zstd(plain));
            WriteStreaming("notes.txt", Bytes.Of("héllo"));
            StreamingAssetsReader.Init();

            Assert.True(StreamingAssetsReader.DecompressTo("AssetBundles/d", Output("d"), false));
            Assert.Equal(text, File.ReadAllBytes(Output("d")));
            // With true and a target in a sub folder that does not exist yet, the call still
            // succeeds and writes the file there.
            Assert.True(StreamingAssetsReader.DecompressTo("AssetBundles/p", Output("sub/p"), true));
            Assert.Equal(plain, File.ReadAllBytes(Output("sub/p")));
            Assert.Equal(plain, StreamingAssetsReader.DecompressData(Zstd(plain)));
            // ExtractTo copies the stored bytes as they are, so the output equals the packed
            // dictPacked, not text.
            Assert.True(StreamingAssetsReader.ExtractTo("AssetBundles/d", Output("raw")));
            Assert.Equal(dictPacked, File.ReadAllBytes(Output("raw")));
            // The é makes this a check on more than ASCII text.
            Assert.Equal("héllo", StreamingAssetsReader.LoadAsUTF8String("notes.txt"));
        }

        [Fact]
        public void ReadsAssetsFromTheObbZip()
        {
            // The streaming folder stays empty: every asset must come from the OBB.
            string obb = Path.Combine(root, "main.obb");
            using (ZipArchive zip = ZipFile.Open(obb, ZipArchiveMode.Create))
            {
                // Entry names carry the assets/ prefix that matches the "!/assets" suffix of the
                // streaming path set below.
                AddEntry(zip, "assets/" + StreamingAssetsReader.zdictFileName, dict);
                AddEntry(zip, "assets/AssetBundles/d", dictPacked);
                AddEntry(zip, "assets/notes.txt", Bytes.Of("from the obb"));
                // Only this entry is deflated while the rest are stored, so LoadAllBytes is shown
                // reading both kinds of zip entry.
                AddEntry(zip, "assets/docs/readme.txt", text, CompressionLevel.Optimal);
            }
            SetStreamingAssets(obb + "!/assets");
            StreamingAssetsReader.Init();

            Assert.True(StreamingAssetsReader.DecompressTo("AssetBundles/d", Output("d"), false));
            Assert.Equal(text, File.ReadAllBytes(Output("d")));
            Assert.Equal("from the obb", StreamingAssetsReader.LoadAsUTF8String("notes.txt"));
            Assert.Equal(text, StreamingAssetsReader.LoadAllBytes("docs/readme.txt"));
            Assert.Null(StreamingAssetsReader.LoadAllBytes("missing"));
        }

        static void AddEntry(ZipArchive zip, string key, byte[] data, CompressionLevel level = CompressionLevel.NoCompression)
        {
            using (Stream s = zip.CreateEntry(key, level).Open())
            {
                s.Write(data, 0, data.Length);
            }
        }

        [Fact]
        public void MissingAssetGivesNullOrFalse()
        {
            // Init runs with an empty streaming folder and no dictionary file.
            StreamingAssetsReader.Init();

            Assert.Null(StreamingAssetsReader.LoadAllBytes("AssetBundles/none"));
            Assert.Null(StreamingAssetsReader.LoadAsUTF8String("none.txt"));
            Assert.False(StreamingAssetsReader.DecompressTo("AssetBundles/none", Output("a"), false));
            Assert.False(StreamingAssetsReader.DecompressTo("AssetBundles/none", Output("b"), true));
            Assert.False(StreamingAssetsReader.ExtractTo("AssetBundles/none", Output("c")));
            // None of the failing calls above leaves the out folder behind.
            Assert.False(Directory.Exists(Path.Combine(persistent, "out")));
        }
    }

    public class MiniLZOTests
    {
        readonly byte[] input = Bytes.Of(string.Join(",", Enumerable.Range(0, 3000)));
        readonly byte[] packed;
        readonly int packedLength;

        public MiniLZOTests()
        {
            // Init has to succeed before Compress is used.
            Assert.Equal(MiniLZOError.OK, MiniLZO.Init());
            // Sized to the worst-case LZO1X growth: the input here is 13889 bytes (10890 digits
            // and 2999 commas), so the buffer is 13889 + 868 + 64 + 3 = 14824.
            packed = new byte[input.Length + input.Length / 16 + 64 + 3];
            Assert.Equal(MiniLZOError.OK, MiniLZO.Compress(input, input.Length, packed, out packedLength));
        }

        [Fact]
        public void CompressesAndDecompressesBothWays()
        {
            Assert.Equal(MiniLZOError.OK, MiniLZO.Test());
            // The repeated digits and commas compress, so the packed length must fall between 1
            // and one less than the input.
            Assert.InRange(packedLength, 1, input.Length - 1);

            byte[] output = new byte[input.Length];
            Assert.Equal(MiniLZOError.OK, MiniLZO.Decompress(packed, packedLength, output, out int length));
            Assert.Equal(input.Length, length);
            Assert.Equal(input, output);

            output = new byte[input.Length];
            Assert.Equal(MiniLZOError.OK, MiniLZO.DecompressSafe(packed, packedLength, output, out length));
            Assert.Equal(input.Length, length);
            Assert.Equal(input, output);
        }

        [Fact]
        public void DecompressSafeStopsAtTheEndOfATooSmallOutput()
        {
            // Filling with 0xAA makes any byte written past the first 100 show up.
            byte[] buffer = Enumerable.Repeat((byte)0xAA, input.Length).ToArray();
            // The ArraySegment overload limits the output to 100 bytes of a buffer that could hold
            // the whole result.
            var result = MiniLZO.DecompressSafe(new ArraySegment<byte>(packed, 0, packedLength),
                new ArraySegment<byte>(buffer, 0, 100), out int length);

            Assert.Equal(MiniLZOError.OutputOverrun, result);
            // Nothing past the 100-byte window was written.
            Assert.True(buffer.Skip(100).All(b => b == 0xAA));
        }
    }
}
