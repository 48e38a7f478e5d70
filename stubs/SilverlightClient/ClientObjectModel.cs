// Stand-in for the SharePoint client object model (Microsoft.SharePoint.Client) of the Silverlight
// client assemblies, with only the members AddAttachments calls. ExecuteQuery sends what is queued
// to the site, one line a client object, and fills each object in from its line of the answer; the
// site stand-in in stubs/Site answers it, and tells its version in every answer's header.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Net;
using System.Threading;
using Microsoft.SharePoint.Client.Utilities;

namespace Microsoft.SharePoint.Client
{
    public delegate void ClientRequestSucceededEventHandler(object sender, ClientRequestSucceededEventArgs args);

    public delegate void ClientRequestFailedEventHandler(object sender, ClientRequestFailedEventArgs args);

    public class ClientRequestSucceededEventArgs : EventArgs
    {
    }

    public class ClientRequestFailedEventArgs : EventArgs
    {
        internal ClientRequestFailedEventArgs(Exception exception)
        {
            this.Exception = exception;
        }

        public Exception Exception { get; private set; }
    }

    public class ClientContext
    {
        private readonly string webUrl;
        private readonly List<ClientObject> queued = new List<ClientObject>();

        public ClientContext(string webUrl)
        {
            this.webUrl = webUrl;
            this.Web = new Web(this);
        }

        public Web Web { get; private set; }

        public Version ServerVersion { get; private set; }

        /// <summary>
        /// Queues the object; the stand-in loads every property of it, whatever the retrievals.
        /// </summary>
        public void Load<T>(T clientObject, params Expression<Func<T, object>>[] retrievals) where T : ClientObject
        {
            if (!this.queued.Contains(clientObject))
            {
                this.queued.Add(clientObject);
            }
        }

        public void ExecuteQuery()
        {
            ClientObject[] objects = this.queued.ToArray();
            this.queued.Clear();
            using (WebClient client = new WebClient())
            {
                string answer = client.UploadString(this.webUrl + ClientProtocol.QueryPath, string.Join("\n", objects.Select(o => o.Query)));
                this.ServerVersion = new Version(client.ResponseHeaders[ClientProtocol.VersionHeader]);
                string[] lines = answer.Split('\n');
                for (int i = 0; i < objects.Length; i++)
                {
                    objects[i].Fill(lines[i].Split('\t'));
                }
            }
        }

        public void ExecuteQueryAsync(ClientRequestSucceededEventHandler succeededCallback, ClientRequestFailedEventHandler failedCallback)
        {
            ThreadPool.QueueUserWorkItem(state =>
            {
                try
                {
                    this.ExecuteQuery();
                }
                catch (Exception ex)
                {
                    failedCallback(this, new ClientRequestFailedEventArgs(ex));
                    return;
                }
                succeededCallback(this, new ClientRequestSucceededEventArgs());
            });
        }
    }

    public abstract class ClientObject
    {
        internal readonly string Query;

        internal ClientObject(string query)
        {
            this.Query = query;
        }

        internal virtual void Fill(string[] answer)
        {
        }
    }

    public class Web : ClientObject
    {
        internal Web(ClientContext context) : base("web")
        {
            this.Lists = new ListCollection(context);
        }

        public ListCollection Lists { get; private set; }
    }

    public class ListCollection
    {
        private readonly ClientContext context;

        internal ListCollection(ClientContext context)
        {
            this.context = context;
        }

        public List GetByTitle(string title)
        {
            return new List(this.context, title);
        }
    }

    /// <summary>
    /// The site answers a list's line with its id and its root folder's URL, tab-separated.
    /// </summary>
    public class List : ClientObject
    {
        internal List(ClientContext context, string title) : base("list\t" + title)
        {
            this.RootFolder = new Folder(context, this.Query);
        }

        public Guid Id { get; private set; }

        public Folder RootFolder { get; private set; }

        internal override void Fill(string[] answer)
        {
            this.Id = new Guid(answer[0]);
        }
    }

    /// <summary>
    /// A folder's URL is the last field of its line: a list's root folder, or a folder just added.
    /// </summary>
    public class Folder : ClientObject
    {
        internal Folder(ClientContext context, string query) : base(query)
        {
            this.Folders = new FolderCollection(context);
        }

        public string ServerRelativeUrl { get; private set; }

        public FolderCollection Folders { get; private set; }

        /// <summary>
        /// The site creates a folder with its URL already, so there is nothing left to update.
        /// </summary>
        public void Update()
        {
        }

        internal override void Fill(string[] answer)
        {
            this.ServerRelativeUrl = answer[answer.Length - 1];
        }
    }

    public class FolderCollection
    {
        private readonly ClientContext context;

        internal FolderCollection(ClientContext context)
        {
            this.context = context;
        }

        public Folder Add(string url)
        {
            Folder folder = new Folder(this.context, "folder\t" + url);
            this.context.Load(folder);
            return folder;
        }
    }
}

namespace Microsoft.SharePoint.Client.Utilities
{
    internal static class ClientProtocol
    {
        internal const string QueryPath = "/_vti_bin/client.svc/ProcessQuery";
        internal const string VersionHeader = "MicrosoftSharePointTeamServices";
    }
}
