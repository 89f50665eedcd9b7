/*
 * Runs the download, signature check and installer start in that order from OnShown, then either
 * closes itself or turns into an error panel. Download and verification run on pool threads via
 * Task.Run, and progress reports return to the UI thread through Progress<int>. A close request
 * while work is pending becomes a cancellation, which OnShown maps to exit code 1602. On success,
 * Installer holds the started msiexec process and the read lock on the package stays open until
 * disposal. On failure, ShowError releases the lock, deletes the download folder and shows the
 * manual-download link and Close button.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Pridania.PresentaidSetup {

  /// <summary>
  /// Shows progress while the installer is downloaded, verified and started.
  /// </summary>
  sealed class SetupForm : Form {

    const int ExitFailure = 1;
    /// <summary>Windows Installer error 1602: the user cancelled.</summary>
    const int ExitUserCancelled = 1602;
    /// <summary>Width of all controls in pixels.</summary>
    const int ContentWidth = 380;

    readonly Uri _downloadUrl;
    readonly string _msiPath;
    readonly Label _message;
    readonly ProgressBar _progress;
    readonly LinkLabel _manualDownload;
    readonly Button _close;

    /// <summary>
    /// Read-only share on the downloaded file, held from before verification until the form is
    /// disposed, so the file cannot be replaced after it was verified.
    /// </summary>
    FileStream _msiLock;
    readonly CancellationTokenSource _cancellation = new CancellationTokenSource();
    /// <summary>
    /// True from construction until Finish or ShowError; while true, OnFormClosing keeps the form
    /// open and requests cancellation instead.
    /// </summary>
    bool _busy = true;

    internal SetupForm(Uri downloadUrl, string msiPath) {
      _downloadUrl = downloadUrl;
      _msiPath = msiPath;
      Text = Strings.Title;
      Font = SystemFonts.MessageBoxFont;
      // Uses the executable's icon for the window.
      Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
      AutoScaleMode = AutoScaleMode.Font;
      // The form grows and shrinks with its content.
      AutoSize = true;
      AutoSizeMode = AutoSizeMode.GrowAndShrink;
      FormBorderStyle = FormBorderStyle.FixedDialog;
      MaximizeBox = false;
      MinimizeBox = false;
      StartPosition = FormStartPosition.CenterScreen;

      // A MaximumSize height of 0 lets the label wrap at ContentWidth and grow downwards as
      // needed.
      _message = new Label {
        AutoSize = true,
        MaximumSize = new Size(ContentWidth, 0),
        Margin = new Padding(0, 0, 0, 10),
        Text = Strings.Downloading
      };

      // Stays a marquee when the response has no Content-Length, because Downloader reports no
      // percentages then; ShowPercent switches it to continuous on the first report.
      _progress = new ProgressBar {
        Width = ContentWidth,
        Height = 18,
        Margin = Padding.Empty,
        Style = ProgressBarStyle.Marquee
      };

      _manualDownload = new LinkLabel {
        AutoSize = true,
        MaximumSize = new Size(ContentWidth, 0),
        Margin = new Padding(0, 0, 0, 10),
        Text = Strings.ManualDownload,
        Visible = false
      };
      _manualDownload.LinkClicked += (s, e) => OpenManualDownloadPage();

      _close = new Button {
        AutoSize = true,
        Anchor = AnchorStyles.Right,
        Margin = Padding.Empty,
        Text = Strings.Close,
        Visible = false
      };
      _close.Click += (s, e) => Close();

      FlowLayoutPanel layout = new FlowLayoutPanel {
        AutoSize = true,
        AutoSizeMode = AutoSizeMode.GrowAndShrink,
        FlowDirection = FlowDirection.TopDown,
        WrapContents = false,
        Padding = new Padding(16)
      };
      // The order of this array is the top-to-bottom order in the panel.
      layout.Controls.AddRange(new Control[] { _message, _progress, _manualDownload, _close });
      Controls.Add(layout);
    }

    /// <summary>The started installer process, or null if none was started.</summary>
    internal Process Installer { get; private set; }

    /// <summary>The exit code this stage reports to Windows.</summary>
    internal int ExitCode { get; private set; }

    /// <summary>
    /// Being async void, every exception must be caught here; the three catch clauses do so.
    /// </summary>
    protected override async void OnShown(EventArgs e) {
      base.OnShown(e);
      try {
        // The download goes into a folder that does not exist yet, since Downloader opens the file
        // with CreateNew.
        Directory.CreateDirectory(Path.GetDirectoryName(_msiPath));
        Progress<int> progress = new Progress<int>(ShowPercent);
        try {
          await Task.Run(() => Downloader.Download(_downloadUrl, _msiPath, progress, _cancellation.Token));
        } catch (Exception exc) when (!_cancellation.IsCancellationRequested) {
          // Only failures not caused by cancellation are wrapped with the localized prefix; a
          // cancellation abort passes unwrapped to the outer filter.
          throw new IOException(Strings.DownloadFailed + "\n" + exc.Message, exc);
        }
        // FileShare.Read still lets WinVerifyTrust and msiexec open the file for reading.
        _msiLock = new FileStream(_msiPath, FileMode.Open, FileAccess.Read, FileShare.Read);
        await Task.Run(() => SignatureVerifier.Verify(_msiPath, Program.ExpectedSigner));
        // A close requested during verification is honoured here, before the installer is
        // launched.
        _cancellation.Token.ThrowIfCancellationRequested();
        Installer = StartInstaller(_msiPath);
        Finish();
      } catch (Exception) when (_cancellation.IsCancellationRequested) {
        ExitCode = ExitUserCancelled;
        Finish();
      } catch (Exception exc) {
        ExitCode = ExitFailure;
        ShowError(exc.Message);
      }
    }

    /// <summary>
    /// The first close while busy only cancels; OnShown later calls Finish, which clears _busy and
    /// closes for real. Further close attempts only repeat the cancel.
    /// </summary>
    protected override void OnFormClosing(FormClosingEventArgs e) {
      if (_busy) {
        e.Cancel = true;
        _cancellation.Cancel();
      }
      base.OnFormClosing(e);
    }

    /// <summary>
    /// Main disposes the form only after the installer has exited, so the lock lasts through the
    /// installation.
    /// </summary>
    protected override void Dispose(bool disposing) {
      if (disposing) {
        if (_msiLock != null) _msiLock.Dispose();
        _cancellation.Dispose();
      }
      base.Dispose(disposing);
    }

    /// <summary>Starts Windows Installer from the system folder on the package.</summary>
    static Process StartInstaller(string msiPath) {
      try {
        // The full System32 path and working directory avoid resolving msiexec elsewhere; the
        // package path is quoted.
        return Process.Start(new ProcessStartInfo {
          FileName = Path.Combine(Environment.SystemDirectory, "msiexec.exe"),
          Arguments = "/i \"" + msiPath + "\"",
          WorkingDirectory = Environment.SystemDirectory,
          UseShellExecute = false
        });
      } catch (Win32Exception exc) {
        throw new IOException(Strings.StartFailed + "\n" + exc.Message, exc);
      }
    }

    /// <summary>
    /// Receives integer percentages from 0 to 100, which match the ProgressBar's default range.
    /// </summary>
    void ShowPercent(int percent) {
      _progress.Style = ProgressBarStyle.Continuous;
      _progress.Value = percent;
    }

    /// <summary>
    /// _busy is cleared before Close so that OnFormClosing lets this close through.
    /// </summary>
    void Finish() {
      _busy = false;
      Close();
    }

    /// <summary>
    /// The lock is released before the folder is deleted, because an open file would make every
    /// delete attempt fail.
    /// </summary>
    void ShowError(string message) {
      _busy = false;
      // Releases the file so its folder can be deleted.
      if (_msiLock != null) _msiLock.Dispose();
      _msiLock = null;
      Program.DeleteFolder(Path.GetDirectoryName(_msiPath));
      _message.Text = message;
      _progress.Visible = false;
      _manualDownload.Visible = true;
      _close.Visible = true;
      // Both Enter and Esc now trigger the Close button.
      AcceptButton = _close;
      CancelButton = _close;
      _close.Focus();
    }

    void OpenManualDownloadPage() {
      try {
        Process.Start(new ProcessStartInfo(Strings.ManualDownloadUrl) { UseShellExecute = true });
      } catch (Exception exc) when (exc is Win32Exception || exc is InvalidOperationException) {
        // No browser could be started: show the URL instead.
        _manualDownload.Text = Strings.ManualDownloadUrl;
      }
    }
  }
}
