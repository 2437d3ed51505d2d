/*
 * Holds the plug-in's options as public fields, which XmlSerializer reads and writes under their
 * own element names; their defaults come from PluginCore's constants. load returns a new default
 * instance when the file is absent or fails to deserialize, logging any failure. save creates the
 * folder and rewrites the whole file, logging instead of throwing.
 */
namespace Screenr {
  using System;
  using System.IO;
  using System.Xml.Serialization;

  public class PluginSettings {
    public int delay = PluginCore.DELAY_MEDIUM;
    public int method = PluginCore.METHOD_WIN32;
    public int filetype = PluginCore.IDX_FILETYPE_PNG;
    public int stopMotionDelay = PluginCore.STOPMOTION_DELAYS[0];
    public string stopMotionFolder = "stopmotion";
    public bool chkExplorationMarkers = false;

    /// <summary>
    /// Reads the settings file; a missing or unreadable one gives the defaults
    /// </summary>
    public static PluginSettings load(string file, string errorLogFile) {
      try {
        if (File.Exists(file)) {
          using (var stream = File.OpenRead(file)) {
            return (PluginSettings)new XmlSerializer(typeof(PluginSettings)).Deserialize(stream);
          }
        }
      }
      catch (Exception ex) { ErrorLogging.LogError(errorLogFile, ex); }
      return new PluginSettings();
    }

    public void save(string file, string errorLogFile) {
      try {
        Directory.CreateDirectory(Path.GetDirectoryName(file));
        using (var stream = File.Create(file)) {
          new XmlSerializer(typeof(PluginSettings)).Serialize(stream, this);
        }
      }
      catch (Exception ex) { ErrorLogging.LogError(errorLogFile, ex); }
    }
  }
}
