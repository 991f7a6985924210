/*
 * These tests run the UpdateRepository program as a separate `dotnet` process against local
 * development storage, and then check its console output and the files it leaves in a temporary
 * folder. Each test uploads a blob with a GUID-based name to the shared "repositories" container.
 * It then calls run with a folder and file name, and compares the folder's contents before and
 * after. The unique names keep tests from seeing one another's blobs or files.
 */
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Blob;
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Xunit;

namespace UpdateRepository.Tests
{
    public class ProgramTests
    {
        /// <summary>
        /// One container reference shared by all tests. The program is given the same development
        /// storage through its environment variable.
        /// </summary>
        private static readonly CloudBlobContainer container = CloudStorageAccount.DevelopmentStorageAccount.CreateCloudBlobClient().GetContainerReference("repositories");

        static ProgramTests()
        {
            // This runs once before any test, so the first upload never hits a missing container.
            container.CreateIfNotExistsAsync().Wait();
        }

        //Run the program as its users do, with standard input closed, and return its output
        private static string run(params string[] args)
        {
            var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardInput = true };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "UpdateRepository.dll"));
            foreach (string arg in args) start.ArgumentList.Add(arg);
            start.Environment["AZURE_STORAGE_CONNECTION_STRING"] = "UseDevelopmentStorage=true";
            using Process process = Process.Start(start);
            // A wait for Enter then sees end of input rather than blocking the test forever.
            process.StandardInput.Close();
            // Output is read to the end before WaitForExit, so a full output pipe cannot stall the
            // child while the test waits.
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return output;
        }

        //Fresh folder holding fileName with text, unless text is null
        private static string newFolder(string fileName, string text)
        {
            // A GUID path gives every call its own empty directory.
            string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
            if (text != null) File.WriteAllText(Path.Combine(folder, fileName), text);
            return folder;
        }

        [Fact]
        public async Task UpdateMovesOldFileToBackupAndDownloads()
        {
            string name = "app" + Guid.NewGuid().ToString("N");
            await container.GetBlockBlobReference(name + ".dll").UploadTextAsync("v2");
            string folder = newFolder(name + ".dll", "v1");

            Assert.Contains("Downloaded", run(folder, name + ".dll"));
            Assert.Equal("v2", File.ReadAllText(Path.Combine(folder, name + ".dll")));
            // Exactly one other file must appear, and that file is the backup.
            string backup = Assert.Single(Directory.GetFiles(folder), f => Path.GetFileName(f) != name + ".dll");
            // The backup keeps the base name and extension, with 14 digits inserted between them.
            Assert.Matches("^" + name + @"\d{14}\.dll$", Path.GetFileName(backup));
            Assert.Equal("v1", File.ReadAllText(backup));
        }

        [Fact]
        public async Task FirstDownloadNeedsNoBackup()
        {
            string name = Guid.NewGuid().ToString("N") + ".dll";
            await container.GetBlockBlobReference(name).UploadTextAsync("v1");
            string folder = newFolder(name, null);

            Assert.Contains("does not already exist so no need to backup", run(folder, name));
            // Only the downloaded file exists, so no backup copy was made.
            Assert.Equal(new[] { Path.Combine(folder, name) }, Directory.GetFiles(folder));
            Assert.Equal("v1", File.ReadAllText(Path.Combine(folder, name)));
        }

        [Fact]
        public async Task ErrorsAreShownAndWaitForEnter()
        {
            // With no arguments, the program fails while reading its arguments and still prints
            // the exit prompt.
            string output = run();
            Assert.Contains("Error:", output);
            Assert.Contains("IndexOutOfRangeException", output);
            Assert.Contains("Press Enter to Exit", output);

            string name = Guid.NewGuid().ToString("N") + ".dll";
            string folder = newFolder(name, "v1");
            output = run(folder, name);
            Assert.Contains("Error:", output);
            Assert.Contains("The specified blob does not exist", output);
            // A missing blob leaves the existing file unmoved and unchanged.
            Assert.Equal(new[] { Path.Combine(folder, name) }, Directory.GetFiles(folder));
            Assert.Equal("v1", File.ReadAllText(Path.Combine(folder, name)));

            //A download that fails after the backup puts the old file back
            CloudBlockBlob blob = container.GetBlockBlobReference(name);
            await blob.UploadTextAsync("v2");
            // A stored MD5 that the download checks makes the download fail after the backup step.
            blob.Properties.ContentMD5 = "AAAAAAAAAAAAAAAAAAAAAA==";
            await blob.SetPropertiesAsync();
            Assert.Contains("MD5", run(folder, name));
            Assert.Equal(new[] { Path.Combine(folder, name) }, Directory.GetFiles(folder));
            Assert.Equal("v1", File.ReadAllText(Path.Combine(folder, name)));
        }
    }
}
