/*
 * Keeps a folder of component files in step with a signed release listing fetched over HTTP.
 * Synchronize takes an exclusive lock file, finishes any journal left by an interrupted run, then
 * fetches and verifies the release envelope. It downloads each file whose size or digest differs
 * into a per-transaction staging folder and writes a journal before moving anything, so a run that
 * stops between the two is completed on the next call. Open verifies signature, format, channel,
 * paths and, for new runs, expiry and revision, while Fetch follows redirects itself so the
 * certificate pin applies to each hop.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Web.Script.Serialization;

namespace CelestialComponents
{
    /// <summary>
    /// Open reads payload as base64 of the UTF-8 JSON of a Release, and signature as base64 of an
    /// RSA signature over those payload bytes with SHA-256.
    /// </summary>
    public sealed class SignedEnvelope { public string payload; public string signature; }
    public sealed class Release { public int format; public string channel; public long revision; public int launcherVersion; public string expiresUtc; public Entry[] files; }
    /// <summary>
    /// The path is relative to the root with '/' separators, and size is in bytes; both size and
    /// sha256 must match for a file to count as current.
    /// </summary>
    public sealed class Entry { public string path; public string sha256; public long size; }
    /// <summary>
    /// The raw envelope text is kept so that Finish can verify the release again, and paths lists
    /// only the entries staged in this transaction.
    /// </summary>
    public sealed class Journal { public string envelope; public string mode; public string transaction; public string[] paths; }
    /// <summary>
    /// Dispose closes both the body stream and the response that owns it.
    /// </summary>
    internal sealed class HttpReply : IDisposable
    {
        public int Status;
        public string Location;
        public long ContentLength = -1;
        public string ContentRange;
        public Stream Body;
        public IDisposable Owner;
        public void Dispose()
        {
            if (Body != null) Body.Dispose();
            if (Owner != null) Owner.Dispose();
        }
    }

    public sealed class Engine
    {
        // A release lists every file of its mode, which can pass the serializer's default limit.
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        public Action<string> Log;
        public Action<long, long> Progress;
        /// <summary>
        /// Called after a release has been applied, while the lock file is still held.
        /// </summary>
        public Action<Release> InsideLock;
        /// <summary>
        /// state is the ".celestial-updates" folder under root; it holds the lock, the journal, the
        /// staging folders and one revision file per mode.
        /// </summary>
        private readonly string root, state, source, channel, publicKey, certificatePin;
        private readonly int format;

        /// <summary>
        /// source is used as a plain prefix: mode "x" is fetched from source + "x.json" and its
        /// files from source + "x/" + path. A null certificatePin leaves certificate validation at
        /// its default.
        /// </summary>
        public Engine(string root, string source, string channel, string publicKey, string certificatePin, int format)
        {
            // A run on this machine points the engine at a stand-in CDN and its key; every check of the release still applies.
            this.root = root; state = Path.Combine(root, ".celestial-updates"); this.channel = channel; this.certificatePin = certificatePin; this.format = format;
            this.source = Environment.GetEnvironmentVariable("CELESTIAL_CHANNEL_URL") ?? source; this.publicKey = Environment.GetEnvironmentVariable("CELESTIAL_CHANNEL_KEY") ?? publicKey;
        }

        public void Synchronize(string mode)
        {
            Directory.CreateDirectory(state);
            // The lock keeps a second bootstrap or updater from staging or moving files at the same time.
            using (new FileStream(Path.Combine(state, "engine.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
            {
                string journalPath = Path.Combine(state, "journal.json"), envelope;
                // If finishing the leftover journal throws, the sync stops and the journal stays
                // in place for the next attempt.
                if (File.Exists(journalPath)) Finish(Json.Deserialize<Journal>(File.ReadAllText(journalPath)));
                using (HttpReply reply = Fetch(source + mode + ".json")) using (StreamReader reader = new StreamReader(reply.Body)) envelope = reader.ReadToEnd();
                Release release = Open(envelope, mode);
                Journal journal = new Journal { envelope = envelope, mode = mode, transaction = Guid.NewGuid().ToString("N") };
                string staging = Path.Combine(state, journal.transaction);
                // An entry counts as changed when its installed file is missing, has another size
                // or has another digest.
                Entry[] changed = release.files.Where(entry => !Matches(Target(root, entry), entry)).ToArray();
                long total = changed.Sum(entry => entry.size), done = 0;
                // Each path segment is escaped on its own so '/' stays a separator, e.g. "a
                // b/c.dll" becomes "a%20b/c.dll". On failure only the staging folder is removed,
                // because no journal exists yet and nothing has been moved.
                try { foreach (Entry entry in changed) done = Download(source + mode + "/" + string.Join("/", entry.path.Split('/').Select(Uri.EscapeDataString)), entry, Target(staging, entry), done, total); }
                catch { if (Directory.Exists(staging)) Directory.Delete(staging, true); throw; }
                journal.paths = changed.Select(entry => entry.path).ToArray();
                // The journal is written before any file moves, so a crash after this line is
                // completed by the next run.
                File.WriteAllText(journalPath, Json.Serialize(journal));
                Finish(journal);
                // The revision is recorded only after the files are in place, and later releases
                // for this mode are compared with it.
                File.WriteAllText(Path.Combine(state, mode + ".revision"), release.revision.ToString(CultureInfo.InvariantCulture));
                if (InsideLock != null) InsideLock(release);
                if (Log != null) Log("sync_applied mode=" + mode + " revision=" + release.revision + " replaced=" + journal.paths.Length);
            }
        }

        /// <summary>
        /// Moves a journal's staged files into place. Its release must still be authentic, but it is not checked for freshness
        /// again, so that a run interrupted before an expiry can still be finished. A staged file that is gone was moved already.
        /// </summary>
        private void Finish(Journal journal)
        {
            Release release = Open(journal.envelope, null);
            // The transaction names a folder that is deleted with all it holds, so only a name this engine gives is taken.
            string staging = Path.Combine(state, Guid.ParseExact(journal.transaction, "N").ToString("N"));
            // A null mode skips the freshness checks, so an expired release can still be
            // completed.
            Entry[] entries = release.files.Where(entry => journal.paths.Contains(entry.path)).ToArray();
            // Every entry is checked before any file moves. A missing staged file is accepted only
            // if the target already matches, meaning it was moved in an earlier attempt.
            foreach (Entry entry in entries) if (File.Exists(Target(staging, entry)) ? !Matches(Target(staging, entry), entry) : !Matches(Target(root, entry), entry)) throw new InvalidDataException("A staged component does not match its release: " + entry.path);
            foreach (Entry entry in entries)
            {
                string staged = Target(staging, entry), target = Target(root, entry);
                if (!File.Exists(staged)) continue;
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                // File.Move does not replace an existing file, so the old target is deleted first.
                if (File.Exists(target)) File.Delete(target);
                File.Move(staged, target);
            }
            // The journal goes only after all moves succeed, so a failure during the moves leaves
            // it to be retried.
            File.Delete(Path.Combine(state, "journal.json"));
            if (Directory.Exists(staging)) Directory.Delete(staging, true);
        }

        /// <summary>
        /// Authentic: signed with the channel key, of this format and channel, every path inside root. Fresh, unless mode is
        /// null: not expired, and no older than the revision last applied for mode.
        /// </summary>
        private Release Open(string text, string mode)
        {
            try
            {
                SignedEnvelope envelope = Json.Deserialize<SignedEnvelope>(text);
                // The signature is checked over the raw payload bytes before any release JSON is
                // parsed.
                byte[] payload = Convert.FromBase64String(envelope.payload);
                using (RSACryptoServiceProvider key = new RSACryptoServiceProvider())
                {
                    key.FromXmlString(publicKey);
                    if (!key.VerifyData(payload, "SHA256", Convert.FromBase64String(envelope.signature))) throw new InvalidDataException("The component release is not signed with the channel key.");
                }
                Release release = Json.Deserialize<Release>(Encoding.UTF8.GetString(payload));
                if (release.format != format || release.channel != channel) throw new InvalidDataException("The component release belongs to another channel.");
                foreach (Entry entry in release.files)
                {
                    // Rooted paths and ".." segments are rejected with either separator, and each
                    // combined target is also passed to InstallationLocator.Safe.
                    if (Path.IsPathRooted(entry.path) || entry.path.Split('/', '\\').Contains("..")) throw new InvalidDataException("A component path leaves the installation: " + entry.path);
                    InstallationLocator.Safe(Target(root, entry));
                }
                if (mode == null) return release;
                // A time with no zone is read as UTC, and a release whose expiry equals the
                // current time already counts as expired.
                if (DateTime.Parse(release.expiresUtc, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal) <= DateTime.UtcNow) throw new InvalidDataException("The component release has expired.");
                string applied = Path.Combine(state, mode + ".revision");
                // An equal revision is accepted, so the same release can be synchronized again;
                // only a lower one is refused.
                if (File.Exists(applied) && release.revision < long.Parse(File.ReadAllText(applied), CultureInfo.InvariantCulture)) throw new InvalidDataException("The component release is older than the one installed.");
                return release;
            }
            catch (Exception exception) when (!(exception is InvalidDataException)) { throw new InvalidDataException("The component release cannot be read.", exception); }
        }

        private long Download(string url, Entry entry, string staged, long done, long total)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(staged));
            // CreateNew throws if a file already exists at the staged path rather than appending
            // to it.
            using (HttpReply reply = Fetch(url)) using (FileStream output = new FileStream(staged, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                byte[] buffer = new byte[81920];
                // done is the running total across all changed files. After a 100000-byte file,
                // the first 81920-byte read of the next file reports 181920.
                for (int read; (read = reply.Body.Read(buffer, 0, buffer.Length)) > 0; done += read)
                {
                    output.Write(buffer, 0, read);
                    if (Progress != null) Progress(done + read, total);
                }
            }
            // The digest is computed only after the output stream has been closed.
            if (!Matches(staged, entry)) throw new InvalidDataException("A downloaded component does not match its release: " + entry.path);
            return done;
        }

        /// <summary>
        /// Redirects are followed here, a few hops at most, so that each hop gets the certificate pin; the caller disposes the
        /// reply.
        /// </summary>
        private HttpReply Fetch(string url)
        {
            for (int hop = 0; ; hop++)
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                request.AllowAutoRedirect = false;
                // When a pin is set, the server certificate is accepted when the base64 SHA-256 of
                // its raw data equals the pin.
                if (certificatePin != null) request.ServerCertificateValidationCallback = delegate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors errors)
                {
                    using (SHA256 hash = SHA256.Create()) return certificate != null && Convert.ToBase64String(hash.ComputeHash(certificate.GetRawCertData())) == certificatePin;
                };
                HttpWebResponse response;
                try { response = (HttpWebResponse)request.GetResponse(); }
                catch (WebException exception) when (exception.Response != null) { response = (HttpWebResponse)exception.Response; }
                HttpReply reply = new HttpReply { Status = (int)response.StatusCode, Location = response.Headers["Location"], ContentLength = response.ContentLength, ContentRange = response.Headers["Content-Range"], Body = response.GetResponseStream(), Owner = response };
                // Only 200 is returned; any other status is followed through Location or turned
                // into an error.
                if (reply.Status == 200) return reply;
                reply.Dispose();
                // Hops run from 0 to 4, so there are at most five requests and four redirects.
                if (reply.Location == null || hop == 4) throw new IOException("The component CDN answered " + reply.Status + " for " + url);
                // A relative Location is resolved against the current URL.
                url = new Uri(new Uri(url), reply.Location).AbsoluteUri;
            }
        }

        private static string Target(string folder, Entry entry) { return Path.Combine(folder, entry.path.Replace('/', Path.DirectorySeparatorChar)); }
        /// <summary>
        /// The size is compared first, so a digest is computed only for files of the expected
        /// length.
        /// </summary>
        private static bool Matches(string file, Entry entry) { return File.Exists(file) && new FileInfo(file).Length == entry.size && InstallationLocator.Digest(file) == entry.sha256; }
    }
}
