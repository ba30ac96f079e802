/*
 * Tests the update and install path against a local TestServer. Updater in package mode downloads
 * a compressed package, stores it decompressed and records its package and file entries in the
 * saved manifest. In file mode it downloads loose files instead. FileRepertory then reads files
 * that are loose, inside a package at an offset, or only in the streaming package, and a
 * background task writes the large ones. A manifest as written here starts with a count of package
 * lines, then a count of file lines, where a packaged file adds its package name and byte offset.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using UnityEngine;
using Xunit;

namespace Firstpass.Tests
{
    /// <summary>Small helpers shared by the package and asset tests.</summary>
    static class Bytes
    {
        public static byte[] Of(string text)
        {
            return Encoding.UTF8.GetBytes(text);
        }

        public static byte[] Concat(params byte[][] parts)
        {
            // Parts are joined in order, so in Concat(a, b) b starts at offset a.Length, the
            // offset a package's file lines give.
            return parts.SelectMany(p => p).ToArray();
        }

        /// <summary>Data that compresses but does not repeat in short runs.</summary>
        public static byte[] Pattern(long length)
        {
            var data = new byte[length];
            for (int i = 0; i < data.Length; i++)
            {
                // This parses as (i * 7) ^ (i >> 9), cut to the low byte; for i = 513, 3591 ^ 1 =
                // 3590, giving byte 6.
                data[i] = (byte)(i * 7 ^ i >> 9);
            }
            return data;
        }

        public static void Write(string path, byte[] data)
        {
            // WriteAllBytes does not create folders, so a path such as "ui/hl" needs its folder
            // made first.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, data);
        }
    }

    public class PackageInstallTests : LaunchTest
    {
        readonly TestServer server = new TestServer();
        readonly string manifestPath;
        readonly string target;

        public PackageInstallTests()
        {
            manifestPath = Path.Combine(persistent, "manifest.bytes");
            target = Path.Combine(persistent, "AssetBundles");
        }

        public override void Dispose()
        {
            base.Dispose();
            server.Dispose();
        }

        /// <summary>Adds an Updater in package mode and runs frames until it finishes or aborts.</summary>
        Updater RunUpdater(Action<Updater> setUp = null)
        {
            // The setUp callback runs after these package-mode defaults, so a test can override
            // them, as the file-mode test does.
            Updater updater = new GameObject("Updater").AddComponent<Updater>();
            updater.isPackageUpdate = true;
            updater.sourceManifestURL = server.url + "/manifest.bytes";
            updater.sourceAssetBundleURL = server.url + "/AssetBundles";
            updater.targetManifestPath = manifestPath;
            updater.targetAssetBundlePath = target;
            setUp?.Invoke(updater);
            Assert.True(Host.RunUntil(() => updater.excuteState == Updater.ExecuteState.Finished
                || updater.excuteState == Updater.ExecuteState.Abort, 10f), "state " + updater.excuteState);
            return updater;
        }

        /// <summary>One package "pkg0" holding files "ui/a" and "b" one after the other.</summary>
        void PutManifest(long compressedSize, int sizeA, int sizeB)
        {
            // For sizes 14 and 23 with compressed size C this gives
            // "1\npkg0,C,37,p1\n2\nui/a,14,ha,pkg0,0\nb,23,hb,pkg0,14\n".
            server.Put("/manifest.bytes", string.Format("1\npkg0,{0},{1},p1\n2\nui/a,{2},ha,pkg0,0\nb,{3},hb,pkg0,{2}\n",
                compressedSize, sizeA + sizeB, sizeA, sizeB));
        }

        [Fact]
        public void InstallsAPackageAndRecordsItsFilesAtTheirOffsets()
        {
            byte[] a = Bytes.Of("the first file");
            byte[] b = Bytes.Of("the second, longer file");
            byte[] package = Bytes.Concat(a, b);
            // The server holds the compressed bytes, and the manifest's first size is their
            // length.
            byte[] packed = Zstd(package);
            PutManifest(packed.Length, a.Length, b.Length);
            server.Put("/AssetBundles/pkg0", packed);

            Updater updater = RunUpdater();

            Assert.Equal(Updater.ExecuteState.Finished, updater.excuteState);
            // The installed package is the decompressed concatenation, saved under the package
            // name.
            Assert.Equal(package, File.ReadAllBytes(Path.Combine(target, "pkg0")));
            UpdateManifest saved = UpdateManifest.Parse(manifestPath);
            Assert.Equal(string.Format("pkg0,{0},{1},p1", packed.Length, package.Length), saved.GetPackageEntry("pkg0").ToString());
            // b's offset is a.Length, 14 for "the first file".
            Assert.Equal(string.Format("b,{0},hb,pkg0,{1}", b.Length, a.Length), saved.GetFileEntry("b").ToString());
        }

        [Fact]
        public void CorruptPackageAbortsTheUpdater()
        {
            byte[] corrupt = Bytes.Of("this is not a Zstandard frame");
            // These sizes are never reached, because decompression fails first.
            PutManifest(corrupt.Length, 10, 10);
            server.Put("/AssetBundles/pkg0", corrupt);
            int handled = 0;

            // The handler counts calls, so the assertion below shows the failure is reported
            // exactly once.
            Updater updater = RunUpdater(u => u.exceptionHandler = x => handled++);
            // The state must stay Abort on the frames that follow.
            Host.Step();
            Host.Step();

            Assert.Equal(Updater.ExecuteState.Abort, updater.excuteState);
            Assert.Equal(Updater.UpdateError.Unknown, updater.error);
            Assert.Equal(1, handled);
            // The aborted package gets no entry in the saved manifest.
            Assert.False(UpdateManifest.Parse(manifestPath).ContainsPackageEntry("pkg0"));
        }

        [Fact]
        public void FileModeWithNoLocalManifestDownloadsAndRecordsTheFiles()
        {
            byte[] a = Bytes.Of("a loose file");
            // Zero package lines, then one file line with no package fields.
            server.Put("/manifest.bytes", string.Format("0\n1\nui/a,{0},ha\n", a.Length));
            server.Put("/AssetBundles/ui/a", a);

            Updater updater = RunUpdater(u => u.isPackageUpdate = false);

            Assert.Equal(Updater.ExecuteState.Finished, updater.excuteState);
            // A loose file is stored in its key's folder, under its hash as the file name: "ui/a"
            // with hash "ha" lands at ui/ha.
            Assert.Equal(a, File.ReadAllBytes(Path.Combine(target, "ui/ha")));
            // "a loose file" is 12 UTF-8 bytes.
            Assert.Equal("ui/a,12,ha", UpdateManifest.Parse(manifestPath).GetFileEntry("ui/a").ToString());
        }
    }

    public class FileRepertoryTests : LaunchTest
    {
        readonly string manifestPath;
        readonly string target;

        public FileRepertoryTests()
        {
            manifestPath = Path.Combine(persistent, "manifest.bytes");
            target = Path.Combine(persistent, "AssetBundles");
        }

        /// <summary>Saves the installed manifest (no package lines) and points FileRepertory at it.</summary>
        void Install(params string[] fileLines)
        {
            // With zero package lines, the file lines follow the counts directly; FileRepertory is
            // then pointed at this manifest and target before the streaming reader is initialised.
            File.WriteAllText(manifestPath, "0\n" + fileLines.Length + "\n" + string.Join("\n", fileLines) + "\n");
            FileRepertory.SetInfo(manifestPath, target);
            StreamingAssetsReader.Init();
        }

        static string Line(string key, byte[] data)
        {
            // The hash field is the MD5 of the data, which is also the name the file is stored
            // under in target.
            return string.Format("{0},{1},{2}", key, data.Length, Md5(data));
        }

        static byte[] BundleBytes(string name)
        {
            return FileRepertory.LoadAssetBundle(name).LoadAsset<TextAsset>(name).bytes;
        }

        [Fact]
        public void LoadsLoosePackagedAndStreamingFiles()
        {
            byte[] loose = Bytes.Of("loose file");
            byte[] packaged = Bytes.Of("file at the end of a package");
            byte[] streamed1 = Bytes.Of("only in the streaming package, one");
            byte[] streamed2 = Bytes.Of("only in the streaming package, two");
            // Just over largeFileThreshold, so this file takes the large-file path.
            byte[] big = Bytes.Pattern(FileRepertory.largeFileThreshold + 100);
            WritePackage("1.0.0\n1\n", new Dictionary<string, byte[]>
            {
                { "s1", streamed1 }, { "s2", streamed2 }, { "big", big }
            });
            Bytes.Write(Path.Combine(target, "ui/hl"), loose);
            // "other" takes 5 bytes, which puts the packaged file at offset 5, as its line says.
            Bytes.Write(Path.Combine(target, "pkg"), Bytes.Concat(Bytes.Of("other"), packaged));
            // "loose file" is 10 bytes and is stored at ui/hl; s1, s2 and big are on no disk path
            // yet, so they come from the streaming package.
            Install("ui/a,10,hl", "p," + packaged.Length + ",hp,pkg,5", Line("s1", streamed1), Line("s2", streamed2), Line("big", big));

            Assert.Equal(loose, FileRepertory.LoadFileAllBytes("ui/a"));
            Assert.Equal(packaged, FileRepertory.LoadFileAllBytes("p"));
            Assert.Equal(streamed1, FileRepertory.LoadFileAllBytes("s1"));
            Assert.Equal(loose, BundleBytes("ui/a"));
            Assert.Equal(packaged, BundleBytes("p"));
            Assert.Equal(streamed2, BundleBytes("s2"));

            // Only the background task writes the large file here.
            FileRepertory.StartBackgroundTask();
            string bigPath = Path.Combine(target, Md5(big));
            // The wait is for the full length, up to 10000 ms, so a file still being written does
            // not count.
            Assert.True(SpinWait.SpinUntil(() => File.Exists(bigPath) && new FileInfo(bigPath).Length == big.Length, 10000));
            Assert.Equal(big, FileRepertory.LoadFileAllBytes("big"));
        }

        [Fact]
        public void DecompressesAgainATargetOfTheWrongSize()
        {
            byte[] small = Bytes.Of("small file from the streaming package");
            byte[] big = Bytes.Pattern(FileRepertory.largeFileThreshold + 1);
            WritePackage("1.0.0\n1\n", new Dictionary<string, byte[]> { { "s", small }, { "big", big } });
            // Both stale files are 5 bytes and match neither size, so loading them has to
            // decompress again.
            Bytes.Write(Path.Combine(target, Md5(small)), Bytes.Of("stale"));
            Bytes.Write(Path.Combine(target, Md5(big)), Bytes.Of("stale"));
            Install(Line("s", small), Line("big", big));
            FileRepertory.StartBackgroundTask();

            Assert.Equal(small, FileRepertory.LoadFileAllBytes("s"));
            Assert.Equal(big, FileRepertory.LoadFileAllBytes("big"));
        }

        [Fact]
        public void ReportsAMissingUpdatedFileButNotAPackagedOne()
        {
            byte[] original = Bytes.Of("still as the package has it");
            WritePackage("1.0.0\n1\n", new Dictionary<string, byte[]> { { "o", original } });
            string loosePath = Path.Combine(target, "hu");
            string packagePath = Path.Combine(target, "pkg");
            Bytes.Write(loosePath, Bytes.Of("new"));
            Bytes.Write(packagePath, Bytes.Of("new"));
            // "o" is not on disk: it is decompressed from the streaming package when loaded.
            Install(Line("o", original), "u,3,hu", "p,3,hp,pkg,0");

            // "o" counts as present although nothing of it is in target, since the streaming
            // package supplies it.
            Assert.False(FileRepertory.IsAnyFileMissing());
            File.Delete(packagePath);
            Assert.True(FileRepertory.IsAnyFileMissing());
            // The package is restored so that the next check sees only the lost loose file.
            Bytes.Write(packagePath, Bytes.Of("new"));
            File.Delete(loosePath);
            Assert.True(FileRepertory.IsAnyFileMissing());
        }
    }
}
