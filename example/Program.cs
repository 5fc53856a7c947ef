/*
 * Console demo that drives the terminal helper from start to finish. It connects, writes two users
 * with their card numbers, and lists every user it reads back. It then downloads user photos into
 * a temp folder and prints the files found there. Helper log lines reach the console through
 * ConsoleLoger, and the result of each step goes through reportLog.
 */
using ChamCong.InterfaceHub;
using ClassLibraryHelper;
using SdkHelper;
using System;
using System.Collections.Generic;
using System.IO;

namespace SdkHelper.Example
{
    internal class ConsoleLoger : ILoger
    {
        public void _log(string msg)
        {
            Console.WriteLine("log: " + msg);
        }
    }

    internal static class Program
    {
        // Usage: dotnet run --project example [ip] [port]; this machine by default.
        private static int Main(string[] args)
        {
            string ip = args.Length > 0 ? args[0] : "127.0.0.1";
            // int.Parse throws on a port that is not a number; with no arguments the port is 4370.
            int port = args.Length > 1 ? int.Parse(args[1]) : 4370;
            Action<string, bool> reportLog = (msg, ok) => Console.WriteLine((ok ? "ok: " : "lỗi: ") + msg);

            // Leaving the using block disposes the helper, which ends the connection before
            // Disconnected is printed.
            using (var helper = new RonaldJackX958AHelper(new ConsoleLoger()))
            {
                // The failure reason has already gone to the log through ConsoleLoger, so only the
                // exit code 1 is left to report.
                if (!helper.Connect(ip, port))
                {
                    return 1;
                }
                Console.WriteLine($"Connected to {helper}");

                var users = new List<UserData>
                {
                    new UserData { Pin = "1", Name = "Nguyễn Văn An", Password = "", CardNo = "0004512345" },
                    new UserData { Pin = "2", Name = "Trần Thị Lan", Password = "", CardNo = "0004512346" }
                };
                // With clearAllData false, these two users are written on top of whatever the
                // terminal already holds.
                helper.save(users, eSyncTB.set, false, reportLog);

                foreach (var user in helper.GetAllInfoUser(reportLog))
                {
                    Console.WriteLine($"user {user.Pin}: {user.Name}, card {user.CardNo}");
                }

                string folder = Path.Combine(Path.GetTempPath(), "SdkHelperPhotos");
                helper.GetAllPhotoUser(folder, reportLog);
                // Lists every file in the folder, so photos left there by earlier runs are printed
                // too.
                foreach (string file in Directory.GetFiles(folder))
                {
                    Console.WriteLine("photo: " + file);
                }
            }
            Console.WriteLine("Disconnected");
            return 0;
        }
    }
}
