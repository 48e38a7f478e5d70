/*
 * Uploads attachment files to a SharePoint site in two ways behind IFileUploader. PageFileUploader
 * posts all given files in one multipart/form-data request to an upload page whose address it
 * builds. ServiceFileUploader posts the raw bytes of a single file to a web service. Both need
 * Init called first: Init fills destinationUrl (and, for the page uploader, uploaderUrl) either
 * from the caller's values or by asking the server, then reports through successAction or
 * failAction. All network work is asynchronous, and Upload reports through its callback with a
 * list of file paths that is empty when the upload failed.
 */
using System;
using Microsoft.SharePoint.Client;
using System.Json;
using System.Windows;
using System.Net;
using System.Text;
using System.Linq;
using System.IO;
using Microsoft.SharePoint.Client.Utilities;
using System.Collections.Generic;
using System.Runtime.Serialization.Json;
using System.ServiceModel.Web;
using System.Windows.Browser;

namespace AddAttachments
{
    /// <summary>
    /// Shared surface of both uploaders. ServiceFileUploader throws from GetLoaderUrl, so code
    /// holding only the interface cannot count on that method.
    /// </summary>
    public interface IFileUploader
    {
        string GetDestinationUrl();

        string GetLoaderUrl();

        /// <summary>
        /// uploadFiles pairs each file name with its content. The callback receives the resulting
        /// server paths.
        /// </summary>
        void Upload(string requestDigest, List<KeyValuePair<string, byte[]>> uploadFiles, Action<List<string>> compleateAction);
    }

    public abstract class FileUploader : IFileUploader
    {
        /// <summary>
        /// Both fields stay unset until an Init method succeeds. Upload reads them, so it should
        /// only run after successAction has fired.
        /// </summary>
        protected string uploaderUrl;
        protected string destinationUrl;

        public abstract string GetDestinationUrl();

        public abstract string GetLoaderUrl();

        public abstract void Upload(string requestDigest, List<KeyValuePair<string, byte[]>> uploadFiles, Action<List<string>> completeCallBack);

        /// <summary>
        /// Copies the string's UTF-16 code units as raw bytes with no encoding step, two bytes per
        /// char, so "ab" gives a 4-byte array.
        /// </summary>
        protected static byte[] GetBytes(string str)
        {
            byte[] bytes = new byte[str.Length * sizeof(char)];
            System.Buffer.BlockCopy(str.ToCharArray(), 0, bytes, 0, bytes.Length);
            return bytes;
        }
    }

    public class PageFileUploader : FileUploader
    {    
        public override string GetDestinationUrl()
        {
            return this.destinationUrl;
        }

         public override string GetLoaderUrl()
        {
            return this.uploaderUrl;
        }

         /// <summary>
         /// isApp picks the path: true creates a folder through the client object model, false asks
         /// the server-side service. In either case, when both URLs are passed in non-empty, they
         /// are stored as given and successAction runs at once without any request.
         /// </summary>
         public void Init(string webUrl, string destinationurl, string uploaderurl, bool isApp, Action<IFileUploader> successAction, Action<string> failAction)
         {
             if (isApp)
             {
                 this.InitWithoutService(webUrl, destinationurl,uploaderurl, successAction, failAction);
             }
             else
             {
                 this.InitWithService(webUrl, destinationurl, uploaderurl, successAction, failAction);
             }
        }

        public PageFileUploader()
        {
        }

        private void InitWithoutService(string webUrl, string destinationurl, string uploaderurl, Action<IFileUploader> successAction, Action<string> failAction)
        {
            // A request is made whenever either URL is missing, and then both are rebuilt, so
            // passing just one of them is treated like passing neither.
            if (string.IsNullOrEmpty(destinationurl) || string.IsNullOrEmpty(uploaderurl))
            {
                ClientContext context = new ClientContext(webUrl);
                // The first round-trip loads the list's root folder URL and its id. The id later
                // becomes the List parameter of the uploader URL.
                List dbList = context.Web.Lists.GetByTitle("HPDiscussionBoardAttachStore");
                context.Load(dbList, list => list.RootFolder, list => list.Id);
                Folder listRootFolder = dbList.RootFolder;
                context.Load(listRootFolder, rootFolder => rootFolder.ServerRelativeUrl);
                context.ExecuteQueryAsync((o, a) =>
                {
                    // Each Init on this path adds a new subfolder, named with a fresh GUID, under
                    // the root folder, so every uploader instance gets its own destination folder.
                    Folder currentFolder = listRootFolder.Folders.Add(listRootFolder.ServerRelativeUrl + "/" + System.Guid.NewGuid());
                    currentFolder.Update();
                    context.Load(currentFolder, currLF => currLF.ServerRelativeUrl);
                    try
                    {
                        // The folder is created by a synchronous second query inside the async
                        // callback. An error from it, like an error from the first query, reaches
                        // failAction as its message.
                        context.ExecuteQuery();
                        this.destinationUrl = currentFolder.ServerRelativeUrl;
                        this.uploaderUrl = this.GetUploaderUrl(context.ServerVersion.Major, webUrl, dbList.Id.ToString(), currentFolder.ServerRelativeUrl);
                        successAction(this);
                    }
                    catch (Exception ex)
                    {
                        failAction(ex.Message);
                    }
                },
                (o, a) =>
                {
                    failAction(a.Exception.Message);
                }
            );
        }
            else
            {
                this.destinationUrl = destinationurl;
                this.uploaderUrl = uploaderurl;
                successAction(this);
            }
        }

        private void InitWithService(string webUrl, string destinationurl, string uploaderurl, Action<IFileUploader> successAction, Action<string> failAction)
        {
            string serviceUrl = webUrl + "/_vti_bin/hpdb/hpdb.svc";
            if (string.IsNullOrEmpty(destinationurl) || string.IsNullOrEmpty(uploaderurl))
            {
                // A POST with no body. Its JSON reply is read into DestinationUrls, which supplies
                // both the folder URL and the store id.
                HttpWebRequest requestDestinationUrl = (HttpWebRequest)WebRequest.Create(serviceUrl + "/GetDestinationUrl");
                requestDestinationUrl.Method = "POST";
                AsyncCallback respCallBack = new AsyncCallback((resultResp) =>
                {
                    HttpWebRequest req = (HttpWebRequest)resultResp.AsyncState;
                    // No response, or a status other than OK, goes to failAction.
                    if (req.HaveResponse)
                    {
                        try
                        {
                            var respDestinationUrl = (HttpWebResponse)req.EndGetResponse(resultResp);
                            if (respDestinationUrl != null && respDestinationUrl.StatusCode == HttpStatusCode.OK)
                            {
                                DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(DestinationUrls));
                                var destinationUrls = (DestinationUrls)serializer.ReadObject(respDestinationUrl.GetResponseStream());
                                respDestinationUrl.Close();
                                // This query loads only the Web, which makes context.ServerVersion
                                // available. The major version decides which upload page
                                // GetUploaderUrl points at.
                                ClientContext context = new ClientContext(webUrl);
                                context.Load(context.Web);
                                context.ExecuteQueryAsync((oo, aa) =>
                                {
                                    this.destinationUrl = destinationUrls.DestinationUrl;
                                    this.uploaderUrl = this.GetUploaderUrl(context.ServerVersion.Major, webUrl, destinationUrls.AttachStoreId, destinationUrls.DestinationUrl);
                                    successAction(this);
                                },
                                (oo, aa) =>
                                {
                                    failAction(aa.Exception.Message);
                                }
                                );
                            }
                            else
                            {
                                failAction(respDestinationUrl.StatusDescription);
                            }
                        }
                        catch (Exception ex)
                        {
                            failAction(ex.Message);                            
                        }
                    }
                    else
                    {
                        failAction("No response");
                    }
                });
                // The request is passed as the async state so that the callback can call
                // EndGetResponse on it.
                requestDestinationUrl.BeginGetResponse(respCallBack, requestDestinationUrl);
            }
            else
            {
                this.destinationUrl = destinationurl;
                this.uploaderUrl = uploaderurl;
                successAction(this);
            }
        }

        /// <summary>
        /// Major version 14 selects the upload page under the feature's own layouts folder; any
        /// other version selects the standard page under _layouts/15. For attachStoreId "abc", the
        /// result is webUrl + "/_layouts/15/upload.aspx?IsAJAX=1&amp;List={abc}&amp;RootFolder="
        /// followed by the URL-encoded folder URL.
        /// </summary>
        private string GetUploaderUrl(int serverVersion, string webUrl, string attachStoreId, string attachStoreFolderUrl)
        {
            string uploaderUrl = serverVersion == 14 ? "/_layouts/HPDiscussionBoard/upload.aspx" : "/_layouts/15/upload.aspx";
            string uploaderFullUrl = string.Format(webUrl + uploaderUrl + "?IsAJAX=1&List={0}&RootFolder={1}", "{" + attachStoreId + "}", HttpUtility.UrlEncode(attachStoreFolderUrl));        
            return uploaderFullUrl;
        }

        public override void Upload(string requestDigest, List<KeyValuePair<string, byte[]>> uploadFiles, Action<List<string>> completeCallBack)
        {
            // Turns the success flag into the callback's list. On success there is one path per
            // file, destinationUrl + '/' + file name, so files a.txt and b.txt in folder /F give
            // /F/a.txt and /F/b.txt. On failure the list is empty.
            Action<bool> compleateAction = (success) =>
            {
                List<string> uploadFilePaths = new List<string>();
                if (success)
                {
                    uploadFilePaths.AddRange(uploadFiles.Select(uploadFile => this.destinationUrl + '/' + uploadFile.Key));
                }
                completeCallBack(uploadFilePaths);
            };
            // Shared by the callbacks below. It is set to true only after a 200 reply is parsed as
            // a JSON array.
            bool succeded = false;
            try
            {
                // The boundary comes from the current tick count in hex, prefixed with six dashes.
                // Each part line adds two more dashes in front, and the closing line also adds two
                // after.
                string boundary = "------" + DateTime.Now.Ticks.ToString("x");
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uploaderUrl);
                request.ContentType = "multipart/form-data; boundary=" + boundary;
                request.Method = "POST";
                request.Headers["X-RequestDigest"] = requestDigest;
                byte[] endOfLine = Encoding.UTF8.GetBytes("\r\n");
                byte[] boundaryData = Encoding.UTF8.GetBytes("--" + boundary + "\r\n");
                byte[] boundaryEndData = Encoding.UTF8.GetBytes("--" + boundary + "--\r\n");
                // The whole body is built in memory first, so ContentLength is known before the
                // request stream is opened. Each file becomes one part: a boundary line, headers
                // that use the file name as both field name and file name, the raw bytes, then
                // CRLF.
                MemoryStream memStream = new System.IO.MemoryStream();
                foreach (var uploadFile in uploadFiles)
                {
                    string headerTemplate = string.Format(
                    "Content-Disposition: form-data; name=\"{0}\"; filename=\"{0}\"\r\nContent-Type: application/octet-stream\r\n\r\n", uploadFile.Key);
                    byte[] headerData = Encoding.UTF8.GetBytes(headerTemplate);
                    memStream.Write(boundaryData, 0, boundaryData.Length);
                    memStream.Write(headerData, 0, headerData.Length);
                    memStream.Write(uploadFile.Value, 0, uploadFile.Value.Length);
                    memStream.Write(endOfLine, 0, endOfLine.Length);                    
                }
                memStream.Write(boundaryEndData, 0, boundaryEndData.Length);
                // ContentLength is set from the buffered body; the callback below writes exactly
                // those bytes.
                request.ContentLength = memStream.Length;
                AsyncCallback respCallBack = new AsyncCallback((resultResp) =>
                {
                    HttpWebRequest req = (HttpWebRequest)resultResp.AsyncState;
                    // Without a response, or after an exception while reading it, the flag keeps
                    // its current value, normally false, and the callback gets an empty list.
                    if (req.HaveResponse)
                    {
                        try
                        {
                        var respUpload = (HttpWebResponse)req.EndGetResponse(resultResp);
                        if (respUpload != null && respUpload.StatusCode == HttpStatusCode.OK)
                        {
                            StreamReader reader = new StreamReader(respUpload.GetResponseStream());
                            // The reply must be a JSON array; any other shape makes the cast throw
                            // before the flag is set.
                            var responseJson = (JsonArray)JsonValue.Parse(reader.ReadToEnd());
                            respUpload.Close();
                                // Success is assumed first. Any element whose JSON text differs
                                // from that of the string primitive "1" then clears it, so an
                                // empty array counts as success.
                                succeded = true;
                            foreach (JsonValue value in responseJson)
                            {
                                    JsonValue oneValue = new JsonPrimitive("1");
                                    if (String.Compare(value.ToString(), oneValue.ToString(), StringComparison.OrdinalIgnoreCase) != 0)
                                    {
                                        succeded = false;
                                        break;
                                    }
                                }                                 
                            }
                        }
                        catch (Exception ex)
                        {

                        }
                    }    
                    compleateAction(succeded);
                });
                // Runs once the request stream is available. It copies the buffered body into the
                // stream, closes it, then starts reading the response. A failure here reports
                // failure through compleateAction.
                AsyncCallback getRequestStreamCallback = new AsyncCallback((result) =>
                {
                    try
                    {
                        HttpWebRequest req = (HttpWebRequest)result.AsyncState;
                        Stream requestStream = req.EndGetRequestStream(result);
                        memStream.Position = 0;
                        byte[] buffer = new byte[memStream.Length];
                        memStream.Read(buffer, 0, buffer.Length);
                        memStream.Close();
                        requestStream.Write(buffer, 0, buffer.Length);
                        requestStream.Close();
                        req.BeginGetResponse(respCallBack, req);
                    }
                    catch (Exception ex)
                    {
                        compleateAction(succeded);
                    }
                });
                // Starting the stream request is the last step of the call. Results arrive only
                // through the callbacks above.
                request.BeginGetRequestStream(getRequestStreamCallback, request);
            } catch (Exception ex)
            {
                // Errors while building the request or body, such as a null uploaderUrl before
                // Init, end here and report an empty list.
                compleateAction(succeded);
            }
        }
    }

    /// <summary>
    /// Init finds only the destination folder, and each Upload call sends one file to the service.
    /// </summary>
    public class ServiceFileUploader : FileUploader
    {        
        private string serviceUrl;
        
        public ServiceFileUploader()
        {
        }

        /// <summary>
        /// Only destinationurl decides whether the service is called. uploaderUrl is set to the
        /// service's UploadFile address on every call, though GetLoaderUrl does not expose it.
        /// </summary>
        public void Init(string webUrl, string destinationurl, Action<IFileUploader> successAction, Action<string> failAction)
        {
            this.serviceUrl = webUrl + "/_vti_bin/hpdb/hpdb.svc";
            this.uploaderUrl = this.serviceUrl + "/UploadFile";
            if (string.IsNullOrEmpty(destinationurl))
            {
                HttpWebRequest requestAttachStorerFolder = (HttpWebRequest)WebRequest.Create(this.serviceUrl + "/GetDestinationUrl");
                requestAttachStorerFolder.Method = "POST";
                AsyncCallback respCallBack = new AsyncCallback((resultResp) =>
                {
                    HttpWebRequest req = (HttpWebRequest)resultResp.AsyncState;
                    if (req.HaveResponse)
                    {
                        try
                        {
                            var respDestinationUrl = (HttpWebResponse)req.EndGetResponse(resultResp);
                            if (respDestinationUrl != null && respDestinationUrl.StatusCode == HttpStatusCode.OK)
                            {
                                // Here the reply is a bare JSON string holding the folder URL, not
                                // a DestinationUrls object.
                                DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(string));
                                this.destinationUrl = (string)serializer.ReadObject(respDestinationUrl.GetResponseStream());
                                respDestinationUrl.Close();
                                successAction(this);
                            }
                            else
                            {
                                // A non-OK status passes its description to failAction;
                                // successAction is not called and destinationUrl stays unset.
                                failAction(respDestinationUrl.StatusDescription);
                            }
                        }
                        catch (Exception ex)
                        {
                            failAction(ex.Message);
                        }
                    }
                    else
                    {
                        failAction("No response");
                    }
                });
                requestAttachStorerFolder.BeginGetResponse(respCallBack, requestAttachStorerFolder);
            }
            else
            {
                this.destinationUrl = destinationurl;
                successAction(this);
            }
        }

        public override string GetDestinationUrl()
        {
            return this.destinationUrl;
        }

        public override string GetLoaderUrl()
        {
            // This uploader has no page URL to hand out, so asking for one throws.
            throw new NotSupportedException();
        }

        public override void Upload(string requestDigest, List<KeyValuePair<string, byte[]>> uploadFiles, Action<List<string>> completeCallBack)
        {
            Action<List<string>> compleateAction = (uploadFilePaths) =>
            {                
                completeCallBack(uploadFilePaths);
            };
            // Starts empty and is replaced only by a successful reply, so every failure path
            // reports an empty list.
            List<string> succeded = new List<string>();
            try
            {
                // Only the first entry of uploadFiles is sent. With an empty list, First throws
                // and the outer catch reports an empty list.
                KeyValuePair<string, byte[]> uploadFile = uploadFiles.First();
                // The file name and folder travel URL-encoded in the query string. The body is the
                // file's raw bytes with no multipart framing.
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(string.Format(this.serviceUrl + "/UploadFile?fileName={0}&folder={1}", HttpUtility.UrlEncode(uploadFile.Key), HttpUtility.UrlEncode(this.destinationUrl)));
                request.ContentType = "application/octet-stream";
                request.Method = "POST";
                MemoryStream memStream = new System.IO.MemoryStream();
                memStream.Write(uploadFile.Value, 0, uploadFile.Value.Length);
                request.ContentLength = memStream.Length;
                AsyncCallback respCallBack = new AsyncCallback((resultResp) =>
                {
                    HttpWebRequest req = (HttpWebRequest)resultResp.AsyncState;
                    if (req.HaveResponse)
                    {
                        try
                        {
                            HttpWebResponse respUpload = (HttpWebResponse)req.EndGetResponse(resultResp);
                            if (respUpload != null && respUpload.StatusCode == HttpStatusCode.OK)
                            {
                                StreamReader reader = new StreamReader(respUpload.GetResponseStream());
                                var result = (JsonArray)JsonValue.Parse(reader.ReadToEnd());
                                respUpload.Close();
                                // Each element of the JSON array is cast to string, so the
                                // callback gets the paths as the service lists them. A non-array
                                // reply or a non-string element throws and leaves the list empty.
                                succeded = result.Select(item => (string)item).ToList();
                            }
                        }
                        catch (Exception ex)
                        { }
                    }
                    compleateAction(succeded);
                });
                AsyncCallback getRequestStreamCallback = new AsyncCallback((result) =>
                {
                    try
                    {
                        HttpWebRequest req = (HttpWebRequest)result.AsyncState;
                        Stream requestStream = req.EndGetRequestStream(result);
                        // The stream is rewound because writing the file left its position at the
                        // end.
                        memStream.Position = 0;
                        byte[] buffer = new byte[memStream.Length];
                        memStream.Read(buffer, 0, buffer.Length);
                        memStream.Close();
                        requestStream.Write(buffer, 0, buffer.Length);
                        requestStream.Close();
                        req.BeginGetResponse(respCallBack, req);
                    }
                    catch (Exception ex)
                    {
                        compleateAction(succeded);
                    }
                });
                request.BeginGetRequestStream(getRequestStreamCallback, request);
            }
            catch (Exception ex)
            {
                compleateAction(succeded);
            }
        }        
    }
}
