/*
 * Starts the site program from stubs/Site as a child dotnet process on a free loopback port, with
 * a new temporary data folder, and blocks until it prints its startup line, which carries the list
 * id. Every line the process prints afterwards is kept, so Served can look for the request lines
 * the site logs. OnDisk maps a server-relative URL into the same data folder the site writes to.
 * Dispose stops the process and deletes that folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace AddAttachments.Tests
{
    /// <summary>
    /// Runs the site stand-in (stubs/Site, which the test project builds) on a free 127.0.0.1 port, with a
    /// data folder of its own, until disposed.
    /// </summary>
    public sealed class Site : IDisposable
    {
        public const string ListRoot = "/sites/hp/HPDiscussionBoardAttachStore";
        private readonly Process process;
        private readonly List<string> requests = new List<string>();

        public Site(string options = "")
        {
            // Port 0 lets the system pick a free port; the listener is then stopped so the child
            // process can bind that port.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            this.Web = "http://127.0.0.1:" + port + "/sites/hp";
            this.Data = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            // From tests/bin/Debug/net10.0, this gives Debug as the build name and the repository
            // root three levels above it, so the path becomes
            // stubs/Site/bin/Debug/net10.0/Site.dll.
            DirectoryInfo build = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory).Parent;
            string site = Path.Combine(build.Parent.Parent.Parent.FullName, "stubs/Site/bin", build.Name, "net10.0/Site.dll");
            this.process = Process.Start(new ProcessStartInfo("dotnet", string.Format("\"{0}\" --urls http://127.0.0.1:{1} --data \"{2}\" {3}", site, port, this.Data, options))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            TaskCompletionSource<string> started = new TaskCompletionSource<string>();
            this.process.OutputDataReceived += (sender, line) =>
            {
                // The startup line reads "list ID in FOLDER, version N", so the second
                // space-separated word is the list id.
                if (line.Data != null && line.Data.StartsWith("list "))
                {
                    started.TrySetResult(line.Data.Split(' ')[1]);
                }
                lock (this.requests)
                {
                    this.requests.Add(line.Data);
                }
            };
            this.process.EnableRaisingEvents = true;
            // If the process ends before printing that line, this ends the wait at once with null
            // instead of after a minute.
            this.process.Exited += (sender, e) => started.TrySetResult(null);
            this.process.BeginOutputReadLine();
            if (!started.Task.Wait(TimeSpan.FromSeconds(60)) || started.Task.Result == null)
            {
                // The constructor is about to throw, so no using statement will ever dispose this
                // instance; the process is stopped here instead.
                this.Dispose();
                throw new InvalidOperationException("The site stand-in did not start: " + site);
            }
            this.ListId = started.Task.Result;
        }

        public string Web { get; private set; }

        public string Data { get; private set; }

        public string ListId { get; private set; }

        public string OnDisk(string url)
        {
            return Path.Combine(this.Data, url.TrimStart('/'));
        }

        /// <summary>
        /// Whether the stand-in printed this request line (method, path, status); it prints it
        /// once the answer is sent, so this waits a little for it.
        /// </summary>
        public bool Served(string request)
        {
            return SpinWait.SpinUntil(() =>
            {
                lock (this.requests)
                {
                    return this.requests.Contains(request);
                }
            }, TimeSpan.FromSeconds(10));
        }

        public void Dispose()
        {
            if (!this.process.HasExited)
            {
                this.process.Kill();
            }
            this.process.WaitForExit();
            if (Directory.Exists(this.Data))
            {
                Directory.Delete(this.Data, true);
            }
        }
    }
}
