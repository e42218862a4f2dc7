/*
 * Runs one round trip through the sync service: downloads a module file into a fresh HostStation,
 * prints the station, uploads the station into a second file and prints that file. Exit code 2
 * means wrong arguments. Exit code 1 means either sync reported failure or an ArgumentException
 * escaped, and 0 means both syncs succeeded.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using ABB.Robotics.RobotStudio.Stations;
using RobotStudio.Services.RapidSync;

namespace RapidSync.Example
{
    /// <summary>
    /// A short host: downloads the procedures of one module file into a station, prints the
    /// station, then uploads the station into another module file and prints its new text.
    /// </summary>
    public static class Program
    {
        public static async Task<int> Main(string[] args)
        {
            // Exactly two arguments are needed: the source module file and the target module file.
            if (args.Length != 2)
            {
                Console.Error.WriteLine("usage: dotnet run --project example -- SOURCE.mod TARGET.mod");
                return 2;
            }

            var station = new HostStation();
            var service = new RapidSyncService();
            try
            {
                Console.WriteLine("== Download " + args[0]);
                // The download runs first, so the upload then writes the station as the download
                // left it, together with the data HostStation declares.
                RapidSyncResult down = await service.SynchronizeModuleFileAsync(station.Task, args[0], SyncDirection.DownloadFromRobot, null);
                PrintLog(down);
                station.Print();

                Console.WriteLine("== Upload " + args[1]);
                RapidSyncResult up = await service.SynchronizeModuleFileAsync(station.Task, args[1], SyncDirection.UploadToRobot, null);
                PrintLog(up);
                // Prints the target file as it stands on disk once the upload has finished.
                Console.Write(File.ReadAllText(args[1]));
                // Both directions must succeed for exit code 0.
                return down.Success && up.Success ? 0 : 1;
            }
            catch (ArgumentException e)
            {
                // Only ArgumentException becomes exit code 1; any other exception leaves Main
                // unhandled.
                Console.Error.WriteLine(e.Message);
                return 1;
            }
        }

        /// <summary>
        /// Each log message is printed through its own ToString, indented two spaces under the
        /// success line.
        /// </summary>
        private static void PrintLog(RapidSyncResult result)
        {
            Console.WriteLine("success: " + result.Success);
            foreach (SyncLogMessage message in result.LogMessages)
                Console.WriteLine("  " + message);
        }
    }
}
