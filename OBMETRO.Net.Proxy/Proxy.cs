/*
 * Wraps an IWebProxy, taken from the system settings or built from a URI with optional
 * credentials, and probes it with live HTTP requests sent through it. Uri, IsProxyUsable and
 * RequiresAuthentication walk a fixed list of test sites and stop at the first site that gives a
 * positive answer, returning null or false if none does. Every request goes through
 * GetWebRequestStatusCode, which turns HTTP error replies into their status code.
 */
using System;
using System.Net;
using System.Text.RegularExpressions;

namespace OBMETRO.Net.Proxy
{
    public sealed class Proxy
    {
        /// <summary>
        /// Order matters: the aggregate checks return on the first site that succeeds.
        /// </summary>
        private static readonly String[] SitesToTest = { "http://www.google.com/", "http://www.wikipedia.org/", "http://www.bbc.co.uk/" };
        private IWebProxy CurrentProxy;

        public Proxy()
        {
            CurrentProxy = WebRequest.GetSystemWebProxy();
        }

        public Proxy(String uri)
        {
            if(!IsValidUri(uri))
            {
                throw new ArgumentException("Invalid URI specified.");
            }
            CurrentProxy = new WebProxy(uri);
        }

        public Proxy(String customProxyUri, String username, String password)
            : this(customProxyUri)
        {
            // The chained constructor validates the URI and creates the WebProxy first, so
            // CurrentProxy is set before credentials are attached.
            this.CurrentProxy.Credentials = new NetworkCredential(username, password);
        }

        public ICredentials Credentials
        {
            get
            {
                return CurrentProxy.Credentials;
            }
            set
            {
                CurrentProxy.Credentials = value;
            }
        }

        public IWebProxy AsWebProxy
        {
            get
            {
                return CurrentProxy;
            }
        }

        public Uri Uri
        {
            get
            {
                foreach (string uri in SitesToTest)
                {
                    Uri siteUri = new Uri(uri);
                    // GetProxy returns the site URI itself when the request would go direct, so a
                    // different result means a proxy is in use.
                    Uri remoteProxyUri = CurrentProxy.GetProxy(siteUri);
                    if (!object.Equals(remoteProxyUri, siteUri))
                    {
                        return remoteProxyUri;
                    }
                }
                // All three test sites bypass the proxy.
                return null;
            }
        }

        public Boolean IsProxyBypassedFor(String uri)
        {
            if (!IsValidUri(uri))
            {
                throw new ArgumentException("Invalid URI specified.");
            }
            return CurrentProxy.IsBypassed(new Uri(uri));
        }

        public Boolean IsProxyUsable
        {
            get
            {
                foreach (String uri in SitesToTest)
                {
                    if (IsProxyUsableFor(uri))
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        public Boolean IsProxyUsableFor(String uri)
        {
            if(!IsValidUri(uri))
            {
                throw new ArgumentException("Invalid URI specified.");
            }
            try
            {
                if (GetWebRequestStatusCode(uri) == HttpStatusCode.OK)
                {
                    return true;
                }
            }
            catch { }
            return false;
        }

        public Boolean RequiresAuthentication
        {
            get
            {
                foreach (String uri in SitesToTest)
                {
                    if (RequiresAuthenticationFor(uri))
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        public Boolean RequiresAuthenticationFor(String uri)
        {
            // Only a 407 reply counts; any other status, including the NotFound returned when no
            // response arrived, gives false.
            if(GetWebRequestStatusCode(uri) == HttpStatusCode.ProxyAuthenticationRequired)
            {
                return true;
            }
            return false;
        }

        static Boolean IsValidUri(String uri)
        {
            // Every group is optional and the pattern is anchored only at the start, so any
            // non-null string matches; a null argument makes Regex.IsMatch throw
            // ArgumentNullException.
            return Regex.IsMatch(uri, "^(([^:/?#]+):)?(//([^/?#]*))?([^?#]*)(\\?([^#]*))?(#(.*))?");
        }

        HttpStatusCode GetWebRequestStatusCode(String uri)
        {
            try
            {
                WebRequest request = WebRequest.Create(uri);
                request.Proxy = CurrentProxy;
                // The cast assumes an HTTP response; disposing it releases the connection.
                using (HttpWebResponse response = ((HttpWebResponse)request.GetResponse()))
                {
                    return response.StatusCode;
                }
            }
            catch (WebException webex)
            {
                // Error replies such as 407 arrive as a WebException that carries the response, so
                // its status code is read from there.
                if (webex.Response != null)
                {
                    using (HttpWebResponse errorResponse = (HttpWebResponse)webex.Response)
                    {
                        return errorResponse.StatusCode;
                    }
                }
                // No response at all, for example after a DNS failure or timeout, is reported as
                // NotFound.
                return HttpStatusCode.NotFound;
            }
        }
    }
}
