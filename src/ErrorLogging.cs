namespace Screenr {
  using System;
  using System.IO;

  public static class ErrorLogging {
    /// <summary>
    /// Appends a dated entry with the exception to the file; never throws
    /// </summary>
    public static void LogError(string file, Exception ex) {
      try {
        Directory.CreateDirectory(Path.GetDirectoryName(file));
        File.AppendAllText(file, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + ex + Environment.NewLine);
      }
      catch (Exception) {
        // nowhere left to report it
      }
    }
  }
}
