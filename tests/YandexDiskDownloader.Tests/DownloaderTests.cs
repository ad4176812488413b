/*
 * Runs the downloader against the local Dokpub stub and checks what ends up next to the test
 * binaries. The constructor serves a temporary folder on a free loopback port and points
 * DOKPUB_URL at it; Dispose stops the stub and removes every file and folder the tests may leave.
 * xUnit builds a new instance for each test, so each test starts with an empty served folder and
 * gets its own port.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Dokpub;
using Xunit;

namespace YandexDiskDownloader.Tests
{
    public class DownloaderTests : IDisposable
    {
        private const string Link = "https://disk.yandex.ru/d/EXAMPLE_SHARE_ID";
        private readonly string _base = AppContext.BaseDirectory;
        private readonly string _savePath = Path.Combine(AppContext.BaseDirectory, "valheim1.zip");
        private readonly string _temp = Path.Combine(Path.GetTempPath(), "TempbepInExPath");
        private readonly string _served = Path.Combine(Path.GetTempPath(), "DokpubServed");
        private readonly HttpListener _stub;

        public DownloaderTests()
        {
            // Binding to port 0 makes the OS pick a free port, which is read back and released so
            // the stub can take it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Directory.CreateDirectory(_served);
            string prefix = $"http://127.0.0.1:{port}/yandex/get/";
            _stub = DokpubStub.Start(_served, prefix);
            Environment.SetEnvironmentVariable("DOKPUB_URL", prefix);
        }

        public void Dispose()
        {
            _stub.Close();
            Environment.SetEnvironmentVariable("DOKPUB_URL", null);
            // File.Delete does nothing for a missing file, while Directory.Delete throws, hence
            // the Exists check below.
            File.Delete(_savePath);
            File.Delete(Path.Combine(_base, "a.txt"));
            foreach (string dir in new[] { Path.Combine(_base, "sub"), _temp, _served })
            {
                if (Directory.Exists(dir))
                {
                    Directory.Delete(dir, true);
                }
            }
        }

        /// <summary>
        /// The archive holds a root file and a nested one, so the tests can check that both the
        /// base folder and a subfolder get filled.
        /// </summary>
        private static void MakeZip(string path)
        {
            using (ZipArchive zip = ZipFile.Open(path, ZipArchiveMode.Create))
            {
                using (var writer = new StreamWriter(zip.CreateEntry("a.txt").Open()))
                {
                    writer.Write("hello");
                }
                using (var writer = new StreamWriter(zip.CreateEntry("sub/b.txt").Open()))
                {
                    writer.Write("world");
                }
            }
        }

        private Task Run()
        {
            return new YandexDiskDownloader().DownloadFolderOrArchiveAsync(Link, _savePath);
        }

        [Fact]
        public async Task FirstRun_DownloadsUnpacksAndMovesFiles()
        {
            // The served name is the share link's last segment, which is how the stub maps a GET
            // path to a file.
            MakeZip(Path.Combine(_served, "EXAMPLE_SHARE_ID"));

            await Run();

            // The downloaded archive stays at the save path, byte for byte as served.
            Assert.Equal(File.ReadAllBytes(Path.Combine(_served, "EXAMPLE_SHARE_ID")), File.ReadAllBytes(_savePath));
            Assert.Equal("hello", File.ReadAllText(Path.Combine(_base, "a.txt")));
            Assert.Equal("world", File.ReadAllText(Path.Combine(_base, "sub", "b.txt")));
            Assert.False(Directory.Exists(_temp));
        }

        [Fact]
        public async Task SecondRun_SkipsDownloadAndKeepsExistingFile()
        {
            // Nothing is served here, so a download attempt would hit a 404 and throw as in
            // Errors_AreRethrown; passing shows the existing archive was used instead.
            MakeZip(_savePath);
            File.WriteAllText(Path.Combine(_base, "a.txt"), "own");

            await Run();

            // An existing extracted file is kept, while a missing one is still created.
            Assert.Equal("own", File.ReadAllText(Path.Combine(_base, "a.txt")));
            Assert.Equal("world", File.ReadAllText(Path.Combine(_base, "sub", "b.txt")));
            Assert.False(Directory.Exists(_temp));
        }

        [Fact]
        public async Task StaleTempFolder_IsOverwrittenByFreshArchive()
        {
            MakeZip(Path.Combine(_served, "EXAMPLE_SHARE_ID"));
            Directory.CreateDirectory(_temp);
            // A leftover temp folder with different content must not win over the fresh archive.
            File.WriteAllText(Path.Combine(_temp, "a.txt"), "stale");

            await Run();

            Assert.Equal("hello", File.ReadAllText(Path.Combine(_base, "a.txt")));
            Assert.False(Directory.Exists(_temp));
        }

        [Fact]
        public async Task Errors_AreRethrown()
        {
            // The served folder is empty, so the stub answers 404.
            await Assert.ThrowsAsync<HttpRequestException>(Run);

            // This raw server promises 100000 bytes, sends only "partial" and closes, so the
            // download ends early.
            var broken = new TcpListener(IPAddress.Loopback, 0);
            broken.Start();
            Environment.SetEnvironmentVariable("DOKPUB_URL", $"http://127.0.0.1:{((IPEndPoint)broken.LocalEndpoint).Port}/yandex/get/");
            Task serve = Task.Run(() =>
            {
                using (TcpClient client = broken.AcceptTcpClient())
                using (NetworkStream stream = client.GetStream())
                {
                    // The request is read once before the reply, so the client has finished
                    // sending before the truncated response arrives.
                    stream.Read(new byte[4096], 0, 4096);
                    byte[] head = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: 100000\r\n\r\npartial");
                    stream.Write(head, 0, head.Length);
                }
            });
            await Assert.ThrowsAnyAsync<IOException>(Run);
            await serve;
            broken.Stop();
            // A failed download leaves no partial file at the save path.
            Assert.False(File.Exists(_savePath));

            // An existing save file skips the download, as in the second test, so the failure
            // comes from unpacking a file that is not a zip.
            File.WriteAllText(_savePath, "not a zip");
            await Assert.ThrowsAsync<InvalidDataException>(Run);
        }
    }
}
