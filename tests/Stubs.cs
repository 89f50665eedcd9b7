using System;
using System.IO;

namespace Pridania.PresentaidSetup {

  /// <summary>What stubs/setup prepared in stubs/out/.</summary>
  static class Stubs {

    /// <summary>
    /// Found by walking up from the test assembly's folder to the checkout; CodeBase, because the
    /// runner may load a shadow copy from elsewhere.
    /// </summary>
    internal static string Out(string name) {
      for (DirectoryInfo folder = new FileInfo(new Uri(typeof(Stubs).Assembly.CodeBase).LocalPath).Directory;
           folder != null; folder = folder.Parent) {
        string candidate = Path.Combine(folder.FullName, "stubs", "out");
        if (Directory.Exists(candidate)) return Path.Combine(candidate, name);
      }
      throw new DirectoryNotFoundException("stubs/out not found: run stubs/setup first.");
    }
  }
}
