/*
 * Supplies the UI texts, choosing German when the UI culture's two-letter language is "de" and
 * English otherwise. The choice is made once, when the class is initialized, so later culture
 * changes have no effect. Every property except Title and the manual download URL returns fixed
 * text for each language.
 */
using System.Globalization;

namespace Pridania.PresentaidSetup {

  /// <summary>German and English texts, chosen by the user's language.</summary>
  static class Strings {

    /// <summary>
    /// Matches every German culture, whatever its region, because only the two-letter language code
    /// is compared.
    /// </summary>
    static readonly bool German = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "de";

    internal static string Title { get { return "presentaid Installer"; } }
    internal static string Downloading { get { return German
      ? "Installer-Daten werden heruntergeladen..."
      : "Downloading Installer Data..."; } }
    internal static string DownloadFailed { get { return German
      ? "Der Installer konnte nicht heruntergeladen werden."
      : "The installer could not be downloaded."; } }
    /// <summary>
    /// Begins every SignatureException message, followed by a newline and the detail.
    /// </summary>
    internal static string SignatureFailed { get { return German
      ? "Der Installer wurde nicht gestartet, weil seine digitale Signatur nicht gültig ist."
      : "The installer was not started because its digital signature is not valid."; } }
    /// <summary>
    /// Followed by a space and the actual signer name.
    /// </summary>
    internal static string UnexpectedSigner { get { return German
      ? "Unerwarteter Herausgeber:" : "Unexpected publisher:"; } }
    internal static string StartFailed { get { return German
      ? "Der Installer konnte nicht gestartet werden."
      : "The installer could not be started."; } }
    internal static string ManualDownload { get { return German
      ? "Installer manuell von der presentaid-Website herunterladen"
      : "Download the installer manually from the presentaid website"; } }
    /// <summary>
    /// Opened with the shell from SetupForm, and shown as the link text when no browser can be
    /// started.
    /// </summary>
    internal static string ManualDownloadUrl { get { return German
      ? "https://product-site.example/de/download" : "https://product-site.example/en/download"; } }
    internal static string Close { get { return German ? "Schließen" : "Close"; } }
  }
}
