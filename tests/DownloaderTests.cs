/*
 * Checks the downloader against the package prepared under stubs/out: the served file must arrive
 * byte for byte with its last progress report at 100, and a plain http address must fail with
 * IOException before the target file exists. Each test gets its own temporary path, deleted on
 * dispose.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Xunit;

namespace Pridania.PresentaidSetup {

  public class DownloaderTests : IDisposable {

    /// <summary>
    /// A new GUID per instance keeps tests from sharing one file.
    /// </summary>
    readonly string _path = Path.Combine(Path.GetTempPath(), "presentaid-download-" + Guid.NewGuid().ToString("N") + ".msi");

    /// <summary>Keeps each report on the calling thread, in order.</summary>
    sealed class Reports : List<int>, IProgress<int> {
      public void Report(int value) { Add(value); }
    }

    public void Dispose() {
      File.Delete(_path);
    }

    [Fact]
    public void DownloadsTheServedPackage() {
      Reports reports = new Reports();
      Downloader.Download(new Uri(Program.DownloadUrl), _path, reports, CancellationToken.None);
      Assert.Equal(File.ReadAllBytes(Stubs.Out("site/downloads/presentaid.msi")), File.ReadAllBytes(_path));
      Assert.Equal(100, reports[reports.Count - 1]);
    }

    [Fact]
    public void RefusesPlainHttpBeforeCreatingTheFile() {
      Assert.Throws<IOException>(() => Downloader.Download(
        new Uri("http://product-site.example/downloads/presentaid.msi"), _path, new Reports(), CancellationToken.None));
      // Refusal must come before the target file is opened.
      Assert.False(File.Exists(_path));
    }
  }
}
