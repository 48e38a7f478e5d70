/*
 * Checks PageFileUploader and ServiceFileUploader against the site program run by Site, or against
 * a bare TCP listener. Their callback-based Init and Upload are turned into blocking calls with a
 * 30-second limit. Results are checked through the uploaders' URLs, the request lines the site
 * logs and the files found under its data folder. Each test starts its own site, so folders and
 * list ids never carry over between tests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace AddAttachments.Tests
{
    public class UploaderTests
    {
        /// <summary>
        /// Nothing listens there, so a test that uses it shows that no request was made.
        /// </summary>
        private const string Nowhere = "http://127.0.0.1:9/sites/hp";

        /// <summary>
        /// Both uploads are compared byte for byte with what lands on disk.
        /// </summary>
        private static readonly List<KeyValuePair<string, byte[]>> Files = new List<KeyValuePair<string, byte[]>>
        {
            new KeyValuePair<string, byte[]>("a.txt", Encoding.UTF8.GetBytes("first file")),
            new KeyValuePair<string, byte[]>("b.bin", new byte[] { 0, 255, 13, 10, 45, 45, 10 })
        };

        /// <summary>
        /// Runs an Init and waits for its callback: null when successAction ran, else the message
        /// that failAction got.
        /// </summary>
        private static string Init(Action<Action<IFileUploader>, Action<string>> init)
        {
            // TrySetResult keeps only the first answer: null for success, or the failure message.
            // A timeout fails the assertion before Result could block.
            TaskCompletionSource<string> answer = new TaskCompletionSource<string>();
            init(uploader => answer.TrySetResult(null), message => answer.TrySetResult(message));
            Assert.True(answer.Task.Wait(TimeSpan.FromSeconds(30)), "Init called back neither action");
            return answer.Task.Result;
        }

        private static List<string> Upload(IFileUploader uploader, string requestDigest, List<KeyValuePair<string, byte[]>> files)
        {
            TaskCompletionSource<List<string>> answer = new TaskCompletionSource<List<string>>();
            uploader.Upload(requestDigest, files, paths => answer.TrySetResult(paths));
            Assert.True(answer.Task.Wait(TimeSpan.FromSeconds(30)), "Upload did not call back");
            return answer.Task.Result;
        }

        private static void AssertUploadPage(Site site, string page, IFileUploader uploader)
        {
            string folder = uploader.GetDestinationUrl();
            Assert.StartsWith(Site.ListRoot + "/", folder);
            Assert.True(Directory.Exists(site.OnDisk(folder)));
            // Only slashes are replaced, because the folder is the list root plus a GUID, and URL
            // encoding leaves the letters, digits and hyphens of both unchanged;
            // /sites/hp/HPDiscussionBoardAttachStore/<guid> becomes
            // %2Fsites%2Fhp%2FHPDiscussionBoardAttachStore%2F<guid>.
            Assert.Equal(site.Web + page + "?IsAJAX=1&List={" + site.ListId + "}&RootFolder=" + folder.Replace("/", "%2F"), uploader.GetLoaderUrl());
        }

        [Fact]
        public void PageInitAppMakesFolderAndUploadPageOfTheVersion()
        {
            // The site serves the upload page of its version: 15 by default, 14 with --version 14.
            // Each case gets a fresh site.
            foreach (var (options, page) in new[] { ("", "/_layouts/15/upload.aspx"), ("--version 14", "/_layouts/HPDiscussionBoard/upload.aspx") })
            {
                using (Site site = new Site(options))
                {
                    PageFileUploader uploader = new PageFileUploader();
                    Assert.Null(Init((ok, fail) => uploader.Init(site.Web, null, null, true, ok, fail)));
                    AssertUploadPage(site, page, uploader);
                }
            }
        }

        [Fact]
        public void PageInitServiceBuildsUrlsFromTheServiceAnswer()
        {
            using (Site site = new Site())
            {
                PageFileUploader uploader = new PageFileUploader();
                // With isApp false, Init asks hpdb.svc for the folder; because folderonly is off,
                // this site answers with an object holding destinationUrl and uploadUrl.
                Assert.Null(Init((ok, fail) => uploader.Init(site.Web, null, null, false, ok, fail)));
                Assert.True(site.Served("POST /sites/hp/_vti_bin/hpdb/hpdb.svc/GetDestinationUrl 200"));
                AssertUploadPage(site, "/_layouts/15/upload.aspx", uploader);
            }
        }

        [Fact]
        public void PageInitKeepsGivenUrlsAndFailsOnAnUnservedSite()
        {
            using (Site site = new Site())
            {
                foreach (bool isApp in new[] { true, false })
                {
                    PageFileUploader uploader = new PageFileUploader();
                    // With both URLs given, Init succeeds for either isApp value and keeps both
                    // URLs unchanged.
                    Assert.Null(Init((ok, fail) => uploader.Init(Nowhere, "/given/folder", "http://127.0.0.1:9/upload.aspx", isApp, ok, fail)));
                    Assert.Equal("/given/folder", uploader.GetDestinationUrl());
                    Assert.Equal("http://127.0.0.1:9/upload.aspx", uploader.GetLoaderUrl());
                    // No route exists under /sites/other, so the site answers 404 and Init must
                    // call failAction.
                    Assert.NotNull(Init((ok, fail) => new PageFileUploader().Init(site.Web.Replace("/sites/hp", "/sites/other"), null, null, isApp, ok, fail)));
                }
            }
        }

        [Fact]
        public void PageUploadSavesAllFilesOnlyWithADigest()
        {
            using (Site site = new Site())
            {
                PageFileUploader uploader = new PageFileUploader();
                Assert.Null(Init((ok, fail) => uploader.Init(site.Web, null, null, true, ok, fail)));
                string folder = uploader.GetDestinationUrl();
                // An empty digest makes the upload page answer 403; Upload then calls back an
                // empty list, and no file is written.
                Assert.Empty(Upload(uploader, "", Files));
                Assert.Empty(Directory.GetFiles(site.OnDisk(folder)));
                // The site's JSON holds only a "1" for each saved file, so these folder-plus-name
                // paths, in the order of Files, come from the uploader.
                Assert.Equal(Files.Select(file => folder + "/" + file.Key), Upload(uploader, "digest", Files));
                foreach (KeyValuePair<string, byte[]> file in Files)
                {
                    Assert.Equal(file.Value, File.ReadAllBytes(site.OnDisk(folder + "/" + file.Key)));
                }
            }
        }

        [Fact]
        public void ServiceInitTakesTheFolderFromTheServiceOrKeepsTheGivenOne()
        {
            // With folderonly set, the service answers with the new folder as a bare JSON string.
            using (Site site = new Site("--folderonly true"))
            {
                ServiceFileUploader uploader = new ServiceFileUploader();
                Assert.Null(Init((ok, fail) => uploader.Init(site.Web, null, ok, fail)));
                Assert.StartsWith(Site.ListRoot + "/", uploader.GetDestinationUrl());
                Assert.True(Directory.Exists(site.OnDisk(uploader.GetDestinationUrl())));
            }
            ServiceFileUploader given = new ServiceFileUploader();
            Assert.Null(Init((ok, fail) => given.Init(Nowhere, "/given/folder", ok, fail)));
            Assert.Equal("/given/folder", given.GetDestinationUrl());
        }

        [Fact]
        public void ServiceUploadSavesTheFirstFileAndGivesItsPlainPath()
        {
            using (Site site = new Site("--folderonly true"))
            {
                ServiceFileUploader uploader = new ServiceFileUploader();
                Assert.Null(Init((ok, fail) => uploader.Init(site.Web, Site.ListRoot, ok, fail)));
                // Only a.txt comes back, as the folder plus its name from the site's JSON answer.
                Assert.Equal(new[] { Site.ListRoot + "/a.txt" }, Upload(uploader, "digest", Files));
                Assert.Equal(Files[0].Value, File.ReadAllBytes(site.OnDisk(Site.ListRoot + "/a.txt")));
                // An empty file list gives an empty list, not a missing callback.
                Assert.Empty(Upload(uploader, "digest", new List<KeyValuePair<string, byte[]>>()));
                // The name holds &, #, + and spaces, which must reach the fileName query value
                // intact for the returned path to match.
                KeyValuePair<string, byte[]> named = new KeyValuePair<string, byte[]>("Q&A #1+2.txt", Files[0].Value);
                Assert.Equal(new[] { Site.ListRoot + "/" + named.Key }, Upload(uploader, "digest", new List<KeyValuePair<string, byte[]>> { named }));
            }
        }

        [Fact]
        public void InitsFailWhenTheServiceAnswersAnotherSuccessStatus()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Task.Run(() =>
            {
                // Two connections are served, one for each Init below. Each request's header lines
                // are read up to the blank line, the body is ignored, and a 204 with no content is
                // sent.
                for (int i = 0; i < 2; i++)
                {
                    using (TcpClient client = listener.AcceptTcpClient())
                    using (StreamReader request = new StreamReader(client.GetStream()))
                    {
                        while (!string.IsNullOrEmpty(request.ReadLine())) { }
                        byte[] answer = Encoding.ASCII.GetBytes("HTTP/1.1 204 No Content\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
                        client.GetStream().Write(answer, 0, answer.Length);
                    }
                }
            });
            string web = "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/sites/hp";
            // A 204 is a success status without the expected answer, and both Inits must still
            // call failAction.
            Assert.NotNull(Init((ok, fail) => new PageFileUploader().Init(web, null, null, false, ok, fail)));
            Assert.NotNull(Init((ok, fail) => new ServiceFileUploader().Init(web, null, ok, fail)));
            listener.Stop();
        }
    }
}
