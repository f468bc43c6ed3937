// Stand-in for the SharePoint client library (Microsoft.SharePoint.Client): only the members this
// project calls. Requests are queued as in the real library and run by ExecuteQuery against the
// plain site store in Store.cs instead of a SharePoint server.
using System;
using System.Collections.Generic;
using System.Net;
using System.Security;
using Microsoft.SharePoint.Client.Store;

namespace Microsoft.SharePoint.Client
{
    public enum ClientAuthenticationMode { Default, FormsAuthentication, Anonymous }

    public class ClientRuntimeContext : IDisposable
    {
        private readonly List<Action> pending = new List<Action>();
        private SiteStore store;
        private bool changed;

        public ClientRuntimeContext(string webFullUrl) { Url = webFullUrl; }

        public string Url { get; }
        public int RequestTimeout { get; set; } = 180000;
        /// <summary>Kept, not checked: the user name only stamps the Editor of an Update.</summary>
        public ICredentials Credentials { get; set; }
        public ClientAuthenticationMode AuthenticationMode { get; set; }
        public event EventHandler<WebRequestEventArgs> ExecutingWebRequest;

        public void Load<T>(T clientObject) where T : ClientObject
        {
            Enqueue(clientObject.Resolve);
        }

        public IEnumerable<T> LoadQuery<T>(IEnumerable<T> clientObjects)
        {
            var result = new List<T>();
            Enqueue(() => { result.Clear(); result.AddRange(clientObjects); });
            return result;
        }

        /// <summary>
        /// Runs the queued requests in order and writes the site back when one of them changed it.
        /// The first failure drops the rest of the batch and is thrown.
        /// </summary>
        public virtual void ExecuteQuery()
        {
            ExecutingWebRequest?.Invoke(this, new WebRequestEventArgs(new WebRequestExecutor(WebRequest.CreateHttp(Url))));
            var actions = pending.ToArray();
            pending.Clear();
            var site = Store;
            try
            {
                foreach (var action in actions) action();
            }
            finally
            {
                if (changed) site.Save();
                changed = false;
            }
        }

        internal SiteStore Store
        {
            get
            {
                if (store == null)
                    store = SiteStore.Find(Url) ?? throw new InvalidOperationException("Cannot contact site at the specified URL " + Url + ".");
                return store;
            }
        }

        internal void Enqueue(Action action) { pending.Add(action); }
        internal void Changed() { changed = true; }

        internal string UserName
        {
            get { return Credentials?.GetCredential(new Uri(Url), "Basic")?.UserName ?? Environment.UserName; }
        }

        public void Dispose() { }
    }

    public class ClientContext : ClientRuntimeContext
    {
        public ClientContext(string webFullUrl) : base(webFullUrl) { }

        public Site Site { get { return new Site(this); } }

        /// <summary>The web whose server-relative URL is the longest prefix of the context's URL.</summary>
        public Web Web
        {
            get { return new Web(this, () => Store.WebAt(new Uri(Url).AbsolutePath) ?? throw new InvalidOperationException("There is no Web named \"" + new Uri(Url).AbsolutePath + "\".")); }
        }
    }

    public abstract class ClientObject
    {
        private readonly Func<object> find;
        private object data;

        internal ClientObject(ClientRuntimeContext context, Func<object> find)
        {
            Context = context;
            this.find = find;
        }

        public ClientRuntimeContext Context { get; }

        /// <summary>The object's data in the store, looked up on first use.</summary>
        internal object Data { get { return data ?? (data = find()); } }

        /// <summary>Looks the object up again in the store; a missing object throws here.</summary>
        internal void Resolve() { data = find(); }
    }

    public class WebRequestEventArgs : EventArgs
    {
        public WebRequestEventArgs(WebRequestExecutor webRequestExecutor) { WebRequestExecutor = webRequestExecutor; }
        public WebRequestExecutor WebRequestExecutor { get; }
    }

    /// <summary>Carries the request that ExecuteQuery would send; the stand-in never sends it.</summary>
    public class WebRequestExecutor
    {
        public WebRequestExecutor(HttpWebRequest webRequest) { WebRequest = webRequest; }
        public HttpWebRequest WebRequest { get; }
    }

    public class SharePointOnlineCredentials : ICredentials
    {
        private readonly SecureString password;

        public SharePointOnlineCredentials(string username, SecureString password)
        {
            UserName = username;
            this.password = password;
        }

        public string UserName { get; }

        public NetworkCredential GetCredential(Uri uri, string authType)
        {
            return new NetworkCredential(UserName, password);
        }
    }
}

namespace Microsoft.SharePoint.Client.Utilities
{
    public enum PrincipalType { None = 0, User = 1, DistributionList = 2, SecurityGroup = 4, SharePointGroup = 8, All = 15 }
}
