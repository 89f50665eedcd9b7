using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;
using Xunit;

namespace Pridania.PresentaidSetup {

  /// <summary>
  /// Runs SetupForm as Program.Main does. Mono's WinForms runs one message loop at a time, so all
  /// form tests stay in this one class.
  /// </summary>
  public class SetupFormTests {

    readonly string _folder = Path.Combine(Path.GetTempPath(), "presentaid-setup-test-" + Guid.NewGuid().ToString("N"));

    /// <summary>
    /// Runs the form until <paramref name="done"/> holds, then closes it as the user would; after
    /// 30 seconds it is closed anyway, so a broken job fails instead of hanging the run.
    /// </summary>
    static void Run(SetupForm form, Func<bool> done) {
      DateTime deadline = DateTime.UtcNow.AddSeconds(30);
      using (Timer timer = new Timer { Interval = 200 }) {
        timer.Tick += (s, e) => { if (done() || DateTime.UtcNow > deadline) form.Close(); };
        // Started once the form is shown, so the work has begun when the first tick comes.
        form.Shown += (s, e) => timer.Start();
        Application.Run(form);
      }
    }

    [Fact]
    public void PlainHttpEndsOnTheErrorScreen() {
      using (SetupForm form = new SetupForm(new Uri("http://product-site.example/downloads/presentaid.msi"),
                                            Path.Combine(_folder, "presentaid.msi"))) {
        // Closed like the Close button once the error screen is up.
        Run(form, () => form.ExitCode != 0);
        Assert.Equal(1, form.ExitCode);
        Assert.Null(form.Installer);
        Assert.False(Directory.Exists(_folder));
      }
    }

    [Fact]
    public void ClosingWhileDownloadingCancels() {
      // Accepts the connection and never answers, so the download hangs until it is cancelled.
      TcpListener server = new TcpListener(IPAddress.Loopback, 0);
      server.Start();
      try {
        int port = ((IPEndPoint) server.LocalEndpoint).Port;
        using (SetupForm form = new SetupForm(new Uri("https://127.0.0.1:" + port + "/presentaid.msi"),
                                              Path.Combine(_folder, "presentaid.msi"))) {
          Run(form, () => true);
          Assert.Equal(1602, form.ExitCode);
          Assert.Null(form.Installer);
        }
      } finally {
        server.Stop();
        Program.DeleteFolder(_folder);
      }
    }
  }
}
