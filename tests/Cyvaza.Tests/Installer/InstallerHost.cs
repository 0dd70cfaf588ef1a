using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Microsoft.Deployment.WindowsInstaller;

namespace Cyvaza.Tests.Installer
{
    /// <summary>
    /// Builds stand-in sessions for the custom actions, as the installer would hand them in.
    /// </summary>
    internal static class InstallerHost
    {
        /// <summary>An immediate session from "NAME=value" pairs.</summary>
        public static Session Immediate(params string[] properties)
        {
            var values = new Dictionary<string, string>();
            foreach (var p in properties)
            {
                values[p.Substring(0, p.IndexOf('='))] = p.Substring(p.IndexOf('=') + 1);
            }
            return new Session(values);
        }

        /// <summary>A deferred session: only CustomActionData can be read.</summary>
        public static Session Deferred(string customActionData)
        {
            return new Session(new Dictionary<string, string> { { "CustomActionData", customActionData } }, true);
        }

        public static string TempDirectory()
        {
            var path = Path.Combine(Path.GetTempPath(), "dalmezo-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }

        /// <summary>An executable shell script that writes each argument it gets on a line of &lt;script&gt;.args.</summary>
        public static string ArgumentRecorder(string directory)
        {
            var script = Path.Combine(directory, "dbutil.sh");
            File.WriteAllText(script, "#!/bin/sh\nfor a in \"$@\"; do echo \"$a\"; done > \"$0.args\"\n");
            using (var chmod = Process.Start(new ProcessStartInfo("chmod", "+x \"" + script + "\"") { UseShellExecute = false }))
            {
                chmod.WaitForExit();
            }
            return script;
        }
    }

    /// <summary>An HTTP server on 127.0.0.1 that answers every GET with the same bytes.</summary>
    internal sealed class LoopbackFileServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();

        public LoopbackFileServer(byte[] content)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint) probe.LocalEndpoint).Port;
            probe.Stop();
            BaseUrl = "http://127.0.0.1:" + port + "/";
            _listener.Prefixes.Add(BaseUrl);
            _listener.Start();
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        var context = _listener.GetContext();
                        context.Response.ContentLength64 = content.Length;
                        context.Response.OutputStream.Write(content, 0, content.Length);
                        context.Response.Close();
                    }
                }
                catch (Exception)
                {
                    // stopped
                }
            }) { IsBackground = true }.Start();
        }

        public string BaseUrl { get; private set; }

        public void Dispose()
        {
            _listener.Close();
        }
    }
}
