using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Blob;
using System;
using System.IO;
using System.Threading;

namespace UpdateRepository
{
    class Program
    {
        static void Main(string[] args)
        {
            // If fewer than two arguments are given, the resulting exception is caught and shown
            // below.
            try
            {                                                                                            
                //Download to Maintenance Directory
                //Move to Repository needs to be manual
                updateMaintenanceRep(args[0], args[1]);
                // On success this keeps the output visible for three seconds before the window
                // closes.
                Thread.Sleep(3000);
            }
            catch (Exception ex)
            {
                writeOut("Error: \n" + ex.ToString());
                Console.WriteLine("\nPress Enter to Exit");
                Console.ReadLine();
            }
        }

        /// <summary>
        /// The backup name puts a 14-digit local timestamp before the extension, so app.dll becomes
        /// app plus that timestamp plus .dll. Two runs in the same second give the same name, and
        /// File.Move then throws.
        /// </summary>
        private static void updateMaintenanceRep(string folder, string fileName)
        {
            //Construct full destination path
            string repFilePath = Path.Combine(folder, fileName);
            
            //Construct backup name
            string backupFilePath = Path.Combine(folder, Path.GetFileNameWithoutExtension(repFilePath) + DateTime.Now.ToString("yyyyMMddHHmmss") + Path.GetExtension(repFilePath));

            writeOut("Using path:\n" + repFilePath);

            // Retrieve storage account from connection string.
            writeOut("Connecting to Azure");
            string connectionString = Environment.GetEnvironmentVariable("AZURE_STORAGE_CONNECTION_STRING") ?? "DefaultEndpointsProtocol=https;AccountName=<account-name>;AccountKey=<account-key>";
            CloudStorageAccount storageAccount = CloudStorageAccount.Parse(connectionString);

            // Create the blob client.
            CloudBlobClient blobClient = storageAccount.CreateCloudBlobClient();

            // Get a reference to the storage container
            CloudBlobContainer container = blobClient.GetContainerReference("repositories");

            //Finding Blob Reference
            writeOut("Finding " + fileName + " in Azure Storage");
            CloudBlockBlob blockBlob = container.GetBlockBlobReference(fileName);
            // This throws if the blob does not exist, before the old file is moved to backup or
            // any local file is written.
            blockBlob.FetchAttributesAsync().Wait();

            writeOut("Creating backup copy at:\n" + backupFilePath);

            //Move existing file to backup
            try { File.Move(repFilePath, backupFilePath); }
            catch (FileNotFoundException) { writeOut(fileName + " does not already exist so no need to backup"); }

            //Perform Download
            writeOut("Downloading to:\n" + repFilePath);            
            // FileMode.Create overwrites the file at repFilePath; the old copy was already moved
            // to the backup name. Wait() blocks until the download ends, and a failure reaches
            // Main as an AggregateException.
            try
            {
                blockBlob.DownloadToFileAsync(repFilePath, FileMode.Create).Wait();
            }
            //Put the backup back if the download fails
            catch { if (File.Exists(backupFilePath)) File.Move(backupFilePath, repFilePath, true); throw; }
            writeOut("Downloaded");
        }

        private static void writeOut(string msg)
        {
            Console.WriteLine("\n" + DateTime.Now.ToShortTimeString() + " - " + msg);
        }        
    }
}
