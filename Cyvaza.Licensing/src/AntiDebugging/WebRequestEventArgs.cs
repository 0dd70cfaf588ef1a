/*
 * Event payload that hands an HttpWebRequest to handlers so they can inspect or adjust it; the
 * request itself is fixed at construction.
 */
using System;
using System.Net;

namespace AntiDebugging
{
    public class WebRequestEventArgs : EventArgs
    {
        internal HttpWebRequest request;

        internal WebRequestEventArgs(HttpWebRequest request)
        {
            this.request = request;
        }

        public HttpWebRequest Request
        {
            get
            {
                return request;
            }
        }
    }
}
