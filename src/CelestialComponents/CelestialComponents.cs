using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using System.Web.Script.Serialization;

namespace CelestialComponents
{
    public sealed class SignedEnvelope { public string payload; public string signature; }
    public sealed class Release { public int format; public string channel; public long revision; public int launcherVersion; public string expiresUtc; public Entry[] files; }
    public sealed class Entry { public string path; public string sha256; public long size; }
    public sealed class Journal { public string envelope; public string mode; public string transaction; public string[] paths; }
    internal sealed class HttpReply : IDisposable
    {
        public int Status;
        public string Location;
        /// <summary>
        /// -1 marks that no content length is known.
        /// </summary>
        public long ContentLength = -1;
        public string ContentRange;
        public Stream Body;
        public IDisposable Owner;
        public void Dispose()
        {
            // Body is disposed before Owner, so the stream is closed while the object that owns it
            // still exists. Either may be null and is then skipped. Calling Dispose twice disposes
            // both again.
            if (Body != null) Body.Dispose();
            if (Owner != null) Owner.Dispose();
        }
    }
}
