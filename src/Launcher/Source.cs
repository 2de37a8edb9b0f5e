using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using Lunar.Delivery;

namespace Lunar.Launcher {

    /// <summary>
    /// Where bundles and manifests come from: a local directory or the update host.
    /// Same relative paths either side, so nothing downstream cares.
    /// </summary>
    internal sealed class Source {
        private readonly string _root;
        private readonly bool _local;

        // Slow enough to be worth retrying, fast enough that one hiccup never shows as a hang.
        private static readonly HttpClient Http = MakeHttp();

        public Source(string root) {
            _root = root.TrimEnd('/', '\\');
            // Anything other than http or https is taken as a local directory.
            _local = !_root.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
                     !_root.StartsWith("https://", StringComparison.OrdinalIgnoreCase);
        }

        private static HttpClient MakeHttp() {
            // Raises the per-host limit for the whole process, not just this client.
            ServicePointManager.DefaultConnectionLimit = 32;
            HttpClient c = new HttpClient(new HttpClientHandler {
                AutomaticDecompression = DecompressionMethods.None, UseCookies = false
            });
            // Caps every request at 60 s as well, so a timeout argument above 60 gains nothing.
            c.Timeout = TimeSpan.FromSeconds(60);
            c.DefaultRequestHeaders.UserAgent.ParseAdd(Paths.UserAgent);
            return c;
        }

        public override string ToString() { return _root; }

        public async Task<byte[]> Get(string relative, bool fresh, CancellationToken ct,
            int attempts = 5, int timeout = 60) {
            // Local reads are tried once. Paths.Prefix.TrimEnd('/') is "windows", and '/' in
            // relative becomes the local separator.
            if (_local) return File.ReadAllBytes(Path.Combine(_root, Paths.Prefix.TrimEnd('/'), relative.Replace('/', Path.DirectorySeparatorChar)));

            string url = _root + "/" + Paths.Prefix + relative;
            for (int attempt = 1; ; attempt++) {
                try {
                    using (CancellationTokenSource limit = CancellationTokenSource.CreateLinkedTokenSource(ct))
                    using (HttpRequestMessage req = new HttpRequestMessage(HttpMethod.Get, url)) {
                        // The per-attempt limit is linked to the caller's token. Either one
                        // cancels the request.
                        limit.CancelAfter(TimeSpan.FromSeconds(timeout));
                        if (fresh) req.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true };
                        using (HttpResponseMessage resp = await Http.SendAsync(req, HttpCompletionOption.ResponseContentRead, limit.Token).ConfigureAwait(false)) {
                            // A 404 is final: the filter below never retries
                            // FileNotFoundException.
                            if (resp.StatusCode == HttpStatusCode.NotFound)
                                throw new FileNotFoundException("not on the server: " + url);
                            resp.EnsureSuccessStatusCode();
                            return await resp.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                        }
                    }
                } catch (Exception e) when (attempt < attempts && !ct.IsCancellationRequested &&
                    !(e is FileNotFoundException)) {
                    // The backoff grows with each attempt. The default 5 attempts wait 0.6, 1.2,
                    // 1.8 and 2.4 s. Cancelling during the wait throws.
                    await Task.Delay(600 * attempt, ct).ConfigureAwait(false);
                }
            }
        }
    }
}
