/*
 * UpdateClient asks the local service for the newest package and checks the package's hash on
 * download. UpdaterStub.Run installs a package over a folder, keeping config and data, only when
 * the hash matches.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using RalbeTra.Update;
using Xunit;

namespace Ralbetra.Tests
{
    public class UpdateTests
    {
        private static string Sha(string path)
        {
            // Lowercase hex, the same form the local service sends as sha256.
            using (var sha = SHA256.Create()) return string.Concat(sha.ComputeHash(File.ReadAllBytes(path)).Select(b => b.ToString("x2")));
        }

        /// <summary>
        /// Arguments alternate entry name and entry text.
        /// </summary>
        private static void Package(string zip, params string[] nameThenText)
        {
            using (var z = ZipFile.Open(zip, ZipArchiveMode.Create))
                for (int i = 0; i < nameThenText.Length; i += 2)
                    using (var w = new StreamWriter(z.CreateEntry(nameThenText[i]).Open())) w.Write(nameThenText[i + 1]);
        }

        [Fact]
        public void CheckFindsTheNewerPackageAndDownloadVerifiesIt()
        {
            using (var s = new Service())
            {
                string zip = Path.Combine(s.Updates, "1.0.0.2.zip");
                Package(zip, "ralbetra.exe", "new");
                // The older package must lose, because the service offers only the highest
                // version.
                Package(Path.Combine(s.Updates, "1.0.0.1.zip"), "ralbetra.exe", "older");
                File.WriteAllText(Path.Combine(s.Updates, "1.0.0.2.txt"), "修复");
                var client = new UpdateClient(s.Store);

                // With no .force file beside the package the offer is not forced, and the notes
                // come from the .txt file.
                UpdateOffer offer = client.Check();
                Assert.Equal("1.0.0.2", offer.Version);
                Assert.Equal(Sha(zip), offer.Sha256);
                Assert.Equal(new FileInfo(zip).Length, offer.Size);
                Assert.Equal("修复", offer.Notes);
                Assert.False(offer.Force);
                // Download returns the path of a file whose bytes equal the package.
                Assert.Equal(File.ReadAllBytes(zip), File.ReadAllBytes(client.Download(offer, null)));

                offer.Sha256 = new string('0', 64);
                // A hash that does not match the downloaded bytes makes Download throw.
                Assert.Throws<InvalidOperationException>(() => client.Download(offer, null));
            }
        }

        [Fact]
        public void NoOfferWhenCurrentOrOnAForeignHost()
        {
            using (var s = new Service())
            {
                // The service offers only versions strictly above the one asked about, so a
                // package equal to AppVersion.Current gives no offer.
                Package(Path.Combine(s.Updates, AppVersion.Current + ".zip"), "ralbetra.exe", "same");
                Assert.Null(new UpdateClient(s.Store).Check());

                Package(Path.Combine(s.Updates, "9.0.0.0.zip"), "ralbetra.exe", "new");
                // The service names its packages under 127.0.0.1: asked as localhost, that host is foreign.
                s.Store.SetKey("Ixtara.Account", "ApiBase", s.Server.Url.Replace("127.0.0.1", "localhost"));
                Assert.Null(new UpdateClient(s.Store).Check());
            }
        }

        [Fact]
        public void UpdaterReplacesFilesKeepingDataAndConfigAndTouchesNothingOnABadHash()
        {
            using (var dir = new TempDir())
            {
                string install = dir.File("app");
                Directory.CreateDirectory(Path.Combine(install, "data"));
                Directory.CreateDirectory(Path.Combine(install, "lib"));
                File.WriteAllText(Path.Combine(install, "ralbetra.exe"), "old");
                File.WriteAllText(Path.Combine(install, "lib", "a.dll"), "old");
                File.WriteAllText(Path.Combine(install, "ralbetra.exe.config"), "mine");
                File.WriteAllText(Path.Combine(install, "data", "db5.data"), "mine");
                // The package also holds new copies of the config and data files, which the
                // updater must leave alone.
                string zip = dir.File("ixtara-1.0.0.2.zip");
                Package(zip, "ralbetra.exe", "new", "lib/a.dll", "new", "ralbetra.exe.config", "theirs", "data/db5.data", "theirs");
                // As UpdateWindow.HandOff builds them; --exe names no file so nothing is started.
                Func<string, string[]> args = sha => new[] { "--ixtara-update", "--zip", zip, "--dir", install, "--sha256", sha, "--pid", "0", "--exe", dir.File("none.exe") };

                // The failure path ends in a message box, which throws here with no display.
                Environment.SetEnvironmentVariable("DISPLAY", null);
                // A wrong hash returns 1 when the message box can show; either way the files must
                // stay as they were.
                try { Assert.Equal(1, UpdaterStub.Run(args(new string('0', 64)))); } catch (TypeInitializationException) { }
                Assert.Equal("old", File.ReadAllText(Path.Combine(install, "ralbetra.exe")));

                // With the right hash the updater returns 0, replacing the exe and library but
                // keeping config and data.
                Assert.Equal(0, UpdaterStub.Run(args(Sha(zip))));
                Assert.Equal("new", File.ReadAllText(Path.Combine(install, "ralbetra.exe")));
                Assert.Equal("new", File.ReadAllText(Path.Combine(install, "lib", "a.dll")));
                Assert.Equal("mine", File.ReadAllText(Path.Combine(install, "ralbetra.exe.config")));
                Assert.Equal("mine", File.ReadAllText(Path.Combine(install, "data", "db5.data")));
            }
        }
    }
}
