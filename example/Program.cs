/*
 * Runs one upload from the command line. The first argument picks a page uploader ("app" or
 * "page") or a service uploader, whose Init gets the web URL and no given folder or page; the
 * remaining arguments are the digest and the files. Both asynchronous steps report through
 * callbacks that set one shared ManualResetEvent, which Main waits on for at most a minute,
 * resetting it between Init and Upload. Exit code 2 means too few arguments, 1 a failed or
 * unanswered step, and 0 that paths were printed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace AddAttachments.Example
{
    /// <summary>
    /// Example.exe app|page|service webUrl requestDigest file...: inits an uploader of that kind,
    /// then uploads the files and prints the path of each.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 4)
            {
                Console.Error.WriteLine("usage: Example.exe app|page|service <webUrl> <requestDigest> <file>...");
                return 2;
            }
            ManualResetEvent answered = new ManualResetEvent(false);
            IFileUploader uploader = null;
            string failure = "no answer";
            Action<IFileUploader> successAction = initialized => { uploader = initialized; answered.Set(); };
            Action<string> failAction = message => { failure = message; answered.Set(); };
            if (args[0] == "service")
            {
                new ServiceFileUploader().Init(args[1], null, successAction, failAction);
            }
            else
            {
                new PageFileUploader().Init(args[1], null, null, args[0] == "app", successAction, failAction);
            }
            // A timeout is not checked here; it shows up as uploader still being null.
            answered.WaitOne(TimeSpan.FromMinutes(1));
            if (uploader == null)
            {
                Console.Error.WriteLine("Init failed: " + failure);
                return 1;
            }
            Console.WriteLine("destination: " + uploader.GetDestinationUrl());
            if (args[0] != "service")
            {
                Console.WriteLine("upload page: " + uploader.GetLoaderUrl());
            }
            List<KeyValuePair<string, byte[]>> files = args.Skip(3).Select(file => new KeyValuePair<string, byte[]>(Path.GetFileName(file), File.ReadAllBytes(file))).ToList();
            List<string> paths = new List<string>();
            // The event is still set from Init; without the reset, the wait below would return at
            // once with no paths.
            answered.Reset();
            uploader.Upload(args[2], files, uploaded => { paths = uploaded; answered.Set(); });
            answered.WaitOne(TimeSpan.FromMinutes(1));
            if (paths.Count == 0)
            {
                Console.Error.WriteLine("Upload failed: no file was uploaded");
                return 1;
            }
            paths.ForEach(Console.WriteLine);
            return 0;
        }
    }
}
