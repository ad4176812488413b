/*
 * Downloads a shared archive by appending the share link to a prefix URL, taken from the
 * DOKPUB_URL environment variable or a built-in default. It streams the archive to disk with a
 * live progress and speed line, extracts it into a fixed folder under the system temp directory,
 * moves the extracted files into the application's base directory, then deletes that temp folder.
 * Main starts one run; DownloadFolderOrArchiveAsync calls ExtractArchive and then MoveFiles in
 * that order, and FormatBytes formats sizes for the progress line. Each step prints its error in
 * red and rethrows, and Main prints the final message.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Threading.Tasks;

namespace YandexDiskDownloader
{
    public class YandexDiskDownloader
    {
        private readonly HttpClient _httpClient;

        public YandexDiskDownloader()
        {
            _httpClient = new HttpClient();
        }

        public async Task DownloadFolderOrArchiveAsync(string url, string savePath)
        {
            // This flag is true only while the output file is open for writing, so the catch
            // deletes a partly written archive but keeps an archive that was skipped or that
            // failed later, during extraction or moving.
            bool downloading = false;
            try
            {
                string tempExtractPath = Path.Combine(Path.GetTempPath(), "TempbepInExPath");

                // The download is skipped only when the archive exists and no temp folder is left
                // over; if a leftover temp folder exists, the archive is downloaded again and
                // overwrites the old one.
                if (File.Exists(savePath) && !Directory.Exists(tempExtractPath))
                {
                    Console.ForegroundColor = ConsoleColor.Cyan;
                    Console.WriteLine("Архив уже существует. Пропускаем загрузку.");
                }
                else
                {
                    // The share link is appended to the prefix as is, with no encoding.
                    string downloadUrl = (Environment.GetEnvironmentVariable("DOKPUB_URL") ?? "https://getfile.dokpub.com/yandex/get/") + url;

                    // ResponseHeadersRead returns once the headers arrive, so the body is streamed
                    // instead of buffered; EnsureSuccessStatusCode throws on a non-success status
                    // before any file or directory is created.
                    using (HttpResponseMessage response = await _httpClient.GetAsync(downloadUrl, HttpCompletionOption.ResponseHeadersRead))
                    {
                        response.EnsureSuccessStatusCode();

                        string directoryPath = Path.GetDirectoryName(savePath);
                        if (!Directory.Exists(directoryPath))
                        {
                            Directory.CreateDirectory(directoryPath);
                        }

                        // FileMode.Create truncates an existing file at savePath, and the
                        // 8192-byte async file buffer matches the read buffer below.
                        using (var contentStream = await response.Content.ReadAsStreamAsync())
                        using (var fileStream = new FileStream(savePath, FileMode.Create, FileAccess.Write, FileShare.None, 8192, true))
                        {
                            downloading = true;
                            byte[] buffer = new byte[8192];
                            long totalBytesRead = 0;
                            DateTime startTime = DateTime.Now;

                            Console.ForegroundColor = ConsoleColor.Green;
                            Console.Write("Загрузка:");

                            int bytesRead;
                            while ((bytesRead = await contentStream.ReadAsync(buffer, 0, buffer.Length)) > 0)
                            {
                                await fileStream.WriteAsync(buffer, 0, bytesRead);
                                totalBytesRead += bytesRead;

                                DateTime currentTime = DateTime.Now;
                                TimeSpan elapsedTime = currentTime - startTime;
                                // This is the average speed since the start, not the speed of the
                                // last chunk; for example, 4 MB read after 2 seconds shows 2.00
                                // MB/s.
                                double speed = totalBytesRead / elapsedTime.TotalSeconds;

                                // The leading \r moves the cursor back to the start of the line so
                                // each update overwrites the last one; without a Content-Length
                                // header, the total shown equals the bytes read so far.
                                Console.Write($"\rЗагрузка: {FormatBytes(totalBytesRead)} / {FormatBytes(response.Content.Headers.ContentLength.GetValueOrDefault(totalBytesRead))} Скорость: {FormatBytes(speed)}/s");
                            }

                            DateTime endTime = DateTime.Now;
                            TimeSpan totalTime = endTime - startTime;

                            Console.ForegroundColor = ConsoleColor.Cyan;
                            Console.WriteLine($"\nФайл или архив успешно загружен по пути: {savePath}\n");

                            Console.ForegroundColor = ConsoleColor.Magenta;
                            Console.WriteLine($"Затраченное время: {totalTime.TotalSeconds:F2} сек");
                            Console.ResetColor();
                        }
                        downloading = false;
                    }
                }

                // Extraction runs for both a fresh download and a skipped one, so an existing
                // archive is still unpacked.
                ExtractArchive(savePath, tempExtractPath);

                string bepInExPath = AppDomain.CurrentDomain.BaseDirectory;
                if (!Directory.Exists(bepInExPath))
                {
                    Directory.CreateDirectory(bepInExPath);
                }

                // The destination folder must hold the extracted files before the temp folder is
                // deleted below, because files that were not moved are lost with it.
                MoveFiles(tempExtractPath, bepInExPath);

                if (Directory.Exists(tempExtractPath))
                {
                    Directory.Delete(tempExtractPath, true);
                }

                Console.ForegroundColor = ConsoleColor.Cyan;
                Console.WriteLine("Процесс завершен.");
            }
            catch (Exception ex)
            {
                Console.ForegroundColor = ConsoleColor.Red;
                Console.WriteLine("\nОшибка: " + ex.Message);
                Console.ResetColor();
                if (downloading)
                {
                    File.Delete(savePath);
                }
                // The bare throw rethrows after the partial file has been cleaned up, keeping the
                // original stack trace for Main.
                throw;
            }
        }

        private void ExtractArchive(string archivePath, string extractPath)
        {
            try
            {
                // The third argument lets extraction overwrite files left in extractPath from an
                // earlier run.
                ZipFile.ExtractToDirectory(archivePath, extractPath, true);

                Console.ForegroundColor = ConsoleColor.Magenta;
                Console.WriteLine("Архив успешно распакован во временную папку: " + extractPath);
            }
            catch (Exception ex)
            {
                Console.ForegroundColor = ConsoleColor.Red;
                Console.WriteLine("Ошибка при распаковке архива: " + ex.Message);
                Console.ResetColor();
                throw;
            }
        }

        private void MoveFiles(string sourceDirectory, string destinationDirectory)
        {
            try
            {
                var files = Directory.GetFiles(sourceDirectory, "*.*", SearchOption.AllDirectories);

                foreach (var file in files)
                {
                    // This strips the source folder and one separator from the path: with source
                    // "/tmp/X", "/tmp/X/a/b.dll" becomes "a/b.dll".
                    string relativePath = file.Substring(sourceDirectory.Length + 1);
                    string destFile = Path.Combine(destinationDirectory, relativePath);

                    Directory.CreateDirectory(Path.GetDirectoryName(destFile));

                    // An existing destination file is never replaced; its extracted copy stays
                    // behind and is deleted with the temp folder.
                    if (!File.Exists(destFile))
                    {
                        File.Move(file, destFile);
                        Console.ForegroundColor = ConsoleColor.Cyan;
                        Console.WriteLine("Файл перемещен: " + destFile);
                    }
                }
            }
            catch (Exception ex)
            {
                Console.ForegroundColor = ConsoleColor.Red;
                Console.WriteLine("Ошибка при перемещении файлов: " + ex.Message);
                Console.ResetColor();
                throw;
            }
        }

        /// <summary>
        /// The value is divided by 1024 until it drops below 1024 or the unit reaches TB: 1536
        /// gives "1.50 KB", and 5 × 1024^5 gives "5120.00 TB".
        /// </summary>
        private string FormatBytes(double bytes)
        {
            string[] suffix = { "B", "KB", "MB", "GB", "TB" };
            int i = 0;
            while (bytes >= 1024 && i < suffix.Length - 1)
            {
                bytes /= 1024;
                i++;
            }
            return $"{bytes:F2} {suffix[i]}";
        }

        /// <summary>
        /// The archive is saved next to the executable; any exception rethrown by the downloader
        /// ends here as a printed message, so the process still exits normally.
        /// </summary>
        static async Task Main(string[] args)
        {
            try
            {
                var downloader = new YandexDiskDownloader();
                string yandexDiskUrl = "https://disk.yandex.ru/d/EXAMPLE_SHARE_ID";
                string savePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "valheim1.zip");

                await downloader.DownloadFolderOrArchiveAsync(yandexDiskUrl, savePath);
            }
            catch (Exception ex)
            {
                Console.ForegroundColor = ConsoleColor.Red;
                Console.WriteLine("Произошла ошибка: " + ex.Message);
                Console.ResetColor();
            }
        }
    }
}
