using System;
using System.IO;
using System.Net;

namespace Pridania.PresentaidSetup {

  /// <summary>
  /// Downloads the installer package over HTTPS only, using the proxy and credentials of the
  /// interactive user.
  /// </summary>
  static class Downloader {

    /// <summary>Connection timeout in milliseconds.</summary>
    const int ConnectTimeoutMs = 30000;
    /// <summary>Read timeout in milliseconds.</summary>
    const int ReadTimeoutMs = 60000;
    /// <summary>First build whose Schannel supports TLS 1.3.</summary>
    const int FirstBuildWithTls13 = 20348;

    /// <summary>
    /// Downloads <paramref name="url"/> to <paramref name="path"/> (which must not exist yet),
    /// reporting percentage changes on <paramref name="progress"/>.
    /// </summary>
    internal static void Download(Uri url, string path, IProgress<int> progress,
                                  System.Threading.CancellationToken cancellation) {
      // Offer TLS 1.3 only where Schannel can negotiate it.
      ServicePointManager.SecurityProtocol = Environment.OSVersion.Version.Build >= FirstBuildWithTls13
        ? SecurityProtocolType.Tls13 | SecurityProtocolType.Tls12
        : SecurityProtocolType.Tls12;
      // A plain http URL is refused before any connection is opened.
      RequireHttps(url);
      HttpWebRequest request = (HttpWebRequest) WebRequest.Create(url);
      request.UserAgent = "presentaid-setup";
      request.Timeout = ConnectTimeoutMs;
      request.ReadWriteTimeout = ReadTimeoutMs;
      request.Proxy = WebRequest.GetSystemWebProxy();
      // Proxy credentials are those of the interactive user, so an authenticating proxy needs no
      // prompt.
      request.Proxy.Credentials = CredentialCache.DefaultCredentials;
      // Cancellation aborts the in-flight request and unblocks the read below.
      using (cancellation.Register(request.Abort))
      using (HttpWebResponse response = (HttpWebResponse) request.GetResponse())
      using (Stream source = response.GetResponseStream())
      using (FileStream destination = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
        // Checked again after redirects.
        RequireHttps(response.ResponseUri);
        // ContentLength is -1 when the server sends no length; progress and the length check are
        // then skipped and the bar stays a marquee.
        long total = response.ContentLength;
        long received = 0;
        // Starts at -1 so the first chunk always reports, even at 0 percent.
        int last = -1;
        byte[] buffer = new byte[81920];
        int count;
        while ((count = source.Read(buffer, 0, buffer.Length)) > 0) {
          destination.Write(buffer, 0, count);
          received += count;
          if (total > 0) {
            // The 100L keeps the multiplication in long; for a 50,000,000 byte file with
            // 12,500,000 received this gives 25.
            int percent = (int) (received * 100L / total);
            // Reports only when the whole percentage changes, so at most 101 reports reach the UI
            // thread.
            if (percent != last) progress.Report(last = percent);
          }
        }
        // A connection closed early ends the loop without an error; this turns a short body into a
        // failure.
        if (total > 0 && received != total)
          throw new IOException(string.Format("Incomplete download: {0} of {1} bytes.", received, total));
      }
    }

    /// <summary>
    /// Applied to the requested URL and again to the final URL after redirects.
    /// </summary>
    static void RequireHttps(Uri url) {
      if (url.Scheme != Uri.UriSchemeHttps) throw new IOException("Refusing to download over " + url.Scheme + ".");
    }
  }
}
