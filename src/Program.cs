using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace Pridania.PresentaidSetup {

  /// <summary>
  /// Unelevated first stage: downloads the current installer, verifies it, and starts it.
  /// </summary>
  static class Program {

    /// <summary>
    /// Both values are fixed at build time; the signer must match the certificate's simple name
    /// exactly, case included.
    /// </summary>
    internal const string DownloadUrl = "https://product-site.example/downloads/presentaid.msi";
    internal const string ExpectedSigner = "Example Publisher Inc.";
    /// <summary>SetDefaultDllDirectories flag selecting System32 only.</summary>
    const uint LoadLibrarySearchSystem32 = 0x00000800;
    const int ExitFailure = 1;

    [DllImport("kernel32.dll")]
    static extern bool SetDefaultDllDirectories(uint directoryFlags);

    [STAThread]
    static int Main() {
      // Resolve system DLLs System32-only, which disables the current-directory search.
      SetDefaultDllDirectories(LoadLibrarySearchSystem32);
      Application.EnableVisualStyles();
      Application.SetCompatibleTextRenderingDefault(false);
      // Fresh folder with an unpredictable name for every run.
      string folder = Path.Combine(Path.GetTempPath(), "presentaid-setup-" + Guid.NewGuid().ToString("N"));
      try {
        using (SetupForm form = new SetupForm(new Uri(DownloadUrl), Path.Combine(folder, "presentaid.msi"))) {
          Application.Run(form);
          // No installer means the form ended on an error or a cancellation, and its exit code is
          // reported instead.
          if (form.Installer == null) return form.ExitCode;
          // Reports the installer's own exit code.
          using (Process installer = form.Installer) {
            // The process must have exited before the folder is deleted in finally, or msiexec
            // would lose its package.
            installer.WaitForExit();
            return installer.ExitCode;
          }
        }
      } catch (Exception) {
        // Any unexpected error still gives a nonzero exit code instead of a crash.
        return ExitFailure;
      } finally {
        // Runs on every path, including cancellation and failure.
        DeleteFolder(folder);
      }
    }

    /// <summary>Removes a folder, retrying while its files are still in use.</summary>
    internal static void DeleteFolder(string folder) {
      // Gives up after 10 attempts, about 5 seconds, and leaves the folder behind instead of
      // failing.
      for (int attempt = 0; attempt < 10 && Directory.Exists(folder); attempt++)
        try {
          Directory.Delete(folder, true);
        } catch (IOException) {
          Thread.Sleep(500);
        } catch (UnauthorizedAccessException) {
          Thread.Sleep(500);
        }
    }
  }
}
