/*
 * Drives the plug-in end to end through DecalHost: a test may write a settings file, then starts
 * the host, logs a character in, works the view's controls or sends chat lines, and waits on the
 * window's thread so timers fire. It then checks the screenshot files, the chat lines captured
 * from the console, the live settings object or the saved XML. Tests run one at a time because all
 * of them share one settings folder and the process-wide Console.Out.
 */
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Screenr.Tests {
  using System;
  using System.Drawing;
  using System.IO;
  using System.Linq;
  using Decal.Adapter;
  using MyClasses.MetaViewWrappers;
  using Xunit;

  /// <summary>
  /// Each test starts the plug-in as the stand-in host loads it, in a settings folder emptied for it.
  /// </summary>
  public class PluginTests : IDisposable {
    private static readonly string settingsFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Decal Plugins", "screenr");
    private static readonly string shots = Path.Combine(settingsFolder, "screenshots");
    private const string marker = "You have discovered an Exploration Marker!";
    /// <summary>
    /// Fits shots spaced by the delay across 3000 ms: 4 shots at slow 1000 ms, 7 at the default 500
    /// ms, with 600 ms of slack.
    /// </summary>
    private const int burst = 3600; // a burst of any delay ends within this
    /// <summary>
    /// Set as Console.Out by the constructor, so it collects the host's chat lines.
    /// </summary>
    private StringWriter chat = new StringWriter();
    private DecalHost host;

    public PluginTests() {
      // Fails before anything is deleted unless the folder is under /tmp, so the recursive delete
      // only ever removes a throwaway folder.
      Assert.StartsWith("/tmp/", settingsFolder);
      if (Directory.Exists(settingsFolder)) { Directory.Delete(settingsFolder, true); }
      Console.SetOut(chat);
    }

    public void Dispose() { host?.Quit(); }

    private PluginSettings settings { get { return ((PluginCore)host.Plugin).pluginSettings; } }

    /// <summary>
    /// The root name is the one XmlSerializer expects for PluginSettings. Any running host is
    /// replaced, so a second call restarts the plug-in and it rereads the file. With null, no file
    /// is written.
    /// </summary>
    private void start(string settingsXml = null) {
      if (settingsXml != null) {
        Directory.CreateDirectory(settingsFolder);
        File.WriteAllText(Path.Combine(settingsFolder, "screenr.xml"), "<PluginSettings>" + settingsXml + "</PluginSettings>");
      }
      host?.Quit();
      host = new DecalHost(typeof(PluginCore).Assembly.Location);
    }

    /// <summary>
    /// Gives the Dawnsong--Hero-- prefix expected on every file name below.
    /// </summary>
    private void login() { host.Login("acct", "Hero", "Dawnsong"); }

    private T control<T>(string name) { return (T)host.View[name]; }

    /// <summary>
    /// The names are sorted, and the zero-padded counters make that order match the order of the
    /// shots.
    /// </summary>
    private string[] files(string pattern, string folder = null) {
      return Directory.GetFiles(folder ?? shots, pattern).Select(Path.GetFileName).OrderBy(name => name).ToArray();
    }

    /// <summary>
    /// For example, numbered("x", 3, "png") gives x-001.png, x-002.png and x-003.png.
    /// </summary>
    private static string[] numbered(string prefix, int count, string extension) {
      return Enumerable.Range(1, count).Select(i => string.Format("{0}-{1:000}.{2}", prefix, i, extension)).ToArray();
    }

    [Fact]
    public void StartShowsTheLoadedSettingsInTheViewAndMakesTheFolders() {
      start("<delay>250</delay><method>1</method><filetype>1</filetype><stopMotionDelay>60000</stopMotionDelay><stopMotionFolder>run</stopMotionFolder><chkExplorationMarkers>true</chkExplorationMarkers>");
      Assert.Equal("ScreenR", host.View.Title);
      Assert.Equal(new[] { "slow", "medium", "fast" }, control<Choice>("choDelay").Options);
      // Delay 250 is option 2, fast; stopMotionDelay 60000 is option 3.
      Assert.Equal(2, control<ICombo>("choDelay").Selected);
      Assert.Equal(1, control<ICombo>("choMethod").Selected);
      Assert.Equal(1, control<ICombo>("choFiletype").Selected);
      Assert.Equal(3, control<ICombo>("choStopMotionDelay").Selected);
      Assert.Equal("run", control<ITextBox>("edtStopMotionFolder").Text);
      Assert.True(control<ICheckBox>("chkExplorationMarkers").Checked);
      Assert.False(control<ICheckBox>("chkStopMotionRun").Checked);
      Assert.True(Directory.Exists(Path.Combine(shots, "exploration")));
    }

    [Fact]
    public void LoginGreetsInChatAndNamesTheFiles() {
      start("<chkExplorationMarkers>true</chkExplorationMarkers>");
      login();
      Assert.Contains("chat[5]: [screenr] All ready. Happy leveling.", chat.ToString());
      host.Chat(marker, 0);
      // With markers enabled by the file, the shot lands in the exploration folder, named by the
      // login's server and character.
      Assert.StartsWith("Dawnsong--Hero--Exploration Marker-", Assert.Single(files("*", Path.Combine(shots, "exploration"))));
    }

    [Fact]
    public void TestButtonTakesABurstWithTheChosenDelayFileTypeAndMethod() {
      start();
      login();
      // Selections take effect without saving, as the method check at the end shows.
      host.Select("choDelay", 0);
      host.Select("choFiletype", 1);
      host.Select("choMethod", 1);
      host.Click("btnTest");
      host.Wait(burst + 500);
      var taken = files("*");
      Assert.Equal(4, taken.Length); // slow: 1 + 3000 / 1000
      Assert.Matches(@"^Dawnsong--Hero--manual-\d{8}-\d{8}-001\.jpg$", taken[0]);
      // Cutting the 8 characters of -001.jpg off the first name leaves the shared prefix, so the
      // names must run -001 to -004.
      Assert.Equal(numbered(taken[0].Substring(0, taken[0].Length - 8), 4, "jpg"), taken);
      var first = File.GetLastWriteTime(Path.Combine(shots, taken[0]));
      // Three 1000 ms gaps, less 200 ms for timer jitter.
      Assert.True((File.GetLastWriteTime(Path.Combine(shots, taken[3])) - first).TotalMilliseconds >= 2800);
      Assert.Equal(1, settings.method);
    }

    [Fact]
    public void LevelChatTakesABurstNamedByTheLevel() {
      start();
      login();
      // Colors 0x11 and 7 start no burst; only the color 0 line below does.
      host.Chat("You are now level 7!", 0x11);
      host.Chat("You are now level 7!", 7);
      host.Wait(200);
      Assert.Empty(files("*.png"));
      host.Chat("You are now level 7!", 0);
      host.Wait(burst);
      host.Chat("You have reached the maximum level of 275!", 0);
      host.Wait(burst);
      // The level is padded to three digits. Each burst at the default delay holds 7 shots, and
      // 275 comes from the maximum-level message.
      var expected = numbered("Dawnsong--Hero--level007", 7, "png").Concat(numbered("Dawnsong--Hero--level275", 7, "png"));
      Assert.Equal(expected, files("*"));
    }

    [Fact]
    public void AugmentationAndMaxedSkillChatTakeTheirBursts() {
      start();
      login();
      host.Chat("Congratulations! You have succeeded in acquiring the Might of the Mule augmentation.", 0);
      host.Wait(burst);
      host.Chat("Your base Melee Defense is now 500 and has reached its upper limit!", 0);
      host.Wait(burst);
      Assert.Equal(7, files("Dawnsong--Hero--Might of the Mule-*-0??.png").Length);
      Assert.Matches(@"^Dawnsong--Hero--Melee Defense maxed-\d{8}-\d{8}-007\.png$", files("*Melee*").Last());
      Assert.Equal(14, files("*").Length);
    }

    [Fact]
    public void ExplorationMarkerTakesOneShotNamedByThePositionWhenChecked() {
      start();
      login();
      // The position prints as 12.3N, 45.6W, and the expected file name below carries it as 12.3N
      // 45.6W.
      host.Move(12.34, -45.6);
      host.Chat(marker, 0);
      var exploration = Path.Combine(shots, "exploration");
      Assert.Empty(files("*", exploration));
      host.Check("chkExplorationMarkers", true);
      host.Chat(marker, 0);
      // There is no wait before this check, so the shot is taken while the chat line is handled,
      // and it goes to the exploration folder only.
      Assert.Equal(new[] { "Dawnsong--Hero--Exploration Marker-12.3N  45.6W-001.png" }, files("*", exploration));
      Assert.Empty(files("*"));
    }

    [Fact]
    public void SettingsAreChangedSavedAndShownAfterARestart() {
      start();
      host.Select("choDelay", 2);
      host.Select("choMethod", 1);
      host.Select("choFiletype", 1);
      host.Select("choStopMotionDelay", 4);
      host.Check("chkExplorationMarkers", true);
      // Delay option 2 is 250 and stop-motion option 4 is 120000.
      Assert.Equal(new[] { 250, 1, 1, 120000 }, new[] { settings.delay, settings.method, settings.filetype, settings.stopMotionDelay });
      Assert.True(settings.chkExplorationMarkers);
      host.Click("btnSaveSettings");
      // The restart writes no file, so the plug-in reads the one just saved.
      start();
      Assert.Equal(new[] { 2, 1, 1, 4 }, new[] { "choDelay", "choMethod", "choFiletype", "choStopMotionDelay" }.Select(name => control<ICombo>(name).Selected));
      Assert.True(control<ICheckBox>("chkExplorationMarkers").Checked);
      host.Select("choDelay", 1);
      // Logoff saves by itself: option 1, 500, reaches the file without the save button.
      host.Logoff();
      Assert.Contains("<delay>500</delay>", File.ReadAllText(Path.Combine(settingsFolder, "screenr.xml")));
    }

    [Fact]
    public void StopMotionRunsIntoTheCleanedFolderUntilUnchecked() {
      start("<stopMotionDelay>5000</stopMotionDelay>");
      login();
      host.Type("edtStopMotionFolder", "my run!");
      // Spaces and punctuation are dropped, as a b/c! becomes abc further below.
      Assert.Equal("myrun", control<ITextBox>("edtStopMotionFolder").Text);
      host.Check("chkStopMotionRun", true);
      host.Wait(600);
      var folder = Path.Combine(shots, "myrun-" + DateTime.Now.ToString("yyyyMMdd"));
      // The first shot comes within 600 ms, as .jpg although the file type stays at its default.
      Assert.Matches(@"^Dawnsong--Hero--\d{6}-001\.jpg$", Assert.Single(files("*", folder)));
      Assert.Contains("[screenr] Stop-Motion mode started.", chat.ToString());
      host.Check("chkStopMotionRun", false);
      // One full 5000 ms delay passes after unchecking, and no second shot is taken.
      host.Wait(5000);
      Assert.Single(files("*", folder));
    }

    [Fact]
    public void BothMethodsCaptureTheClientWindowAsPngAndJpeg() {
      start("<chkExplorationMarkers>true</chkExplorationMarkers>");
      login();
      foreach (var method in new[] { 0, 1 }) {
        foreach (var filetype in new[] { 0, 1 }) {
          host.Select("choMethod", method);
          host.Select("choFiletype", filetype);
          // Gives each shot its own name; for example, method 1 with type 0 gives 1.0N
          // 0.0E-001.png.
          host.Move(method, filetype);
          host.Wait(100);
          host.Chat(marker, 0);
          var file = Path.Combine(shots, "exploration", string.Format("Dawnsong--Hero--Exploration Marker-{0}.0N  {1}.0E-001.{2}", method, filetype, filetype == 0 ? "png" : "jpg"));
          using (var image = new Bitmap(file)) {
            // The window has no border, so capturing the window rectangle also gives the client
            // size.
            Assert.Equal(host.Window.ClientSize, image.Size);
            Assert.Equal(filetype == 0 ? System.Drawing.Imaging.ImageFormat.Png : System.Drawing.Imaging.ImageFormat.Jpeg, image.RawFormat);
            // This pixel lies below the text and left of the view panel at x 300, so it should be
            // the 20, 40, 90 background; the tolerance allows for JPEG loss.
            var background = image.GetPixel(200, 300);
            Assert.True(Math.Abs(background.R - 20) + Math.Abs(background.G - 40) + Math.Abs(background.B - 90) < 30, background.ToString());
            Assert.Contains(Enumerable.Range(10, 200).Select(x => image.GetPixel(x, 24)), pixel => pixel.R > 200 && pixel.B > 200); // the name drawn in white
          }
        }
      }
    }

    [Fact]
    public void AnErrorInAHandlerIsLoggedAndThePluginGoesOn() {
      start("<chkExplorationMarkers>true</chkExplorationMarkers>");
      login();
      // A plain file sits where today's folder for the default name stopmotion would go, so
      // creating that folder fails with an IOException.
      File.WriteAllText(Path.Combine(shots, "stopmotion-" + DateTime.Now.ToString("yyyyMMdd")), "a file in the folder's place");
      host.Check("chkStopMotionRun", true);
      Assert.Contains("IOException", File.ReadAllText(Path.Combine(settingsFolder, "errorlog.txt")));
      // The plug-in still handles chat after the logged failure.
      host.Chat(marker, 0);
      Assert.Single(files("*", Path.Combine(shots, "exploration")));
    }

    [Fact]
    public void LoadedSettingsAreClampedAndAnUnreadableFileGivesTheDefaults() {
      // Every value is out of range: 10 becomes 125, method 5 and filetype 9 become 1, and 100
      // becomes 5000.
      start("<delay>10</delay><method>5</method><filetype>9</filetype><stopMotionDelay>100</stopMotionDelay><stopMotionFolder>a b/c!</stopMotionFolder>");
      Assert.Equal(new[] { 125, 1, 1, 5000 }, new[] { settings.delay, settings.method, settings.filetype, settings.stopMotionDelay });
      Assert.Equal("abc", settings.stopMotionFolder);
      // 5000 is not a listed option, so nothing is selected.
      Assert.Equal(-1, control<ICombo>("choStopMotionDelay").Selected);
      // fast is not an integer, so XmlSerializer throws InvalidOperationException; load logs it
      // and returns the defaults 500, 0, 0 and 10000.
      start("<delay>fast</delay>");
      Assert.Equal(new[] { 500, 0, 0, 10000 }, new[] { settings.delay, settings.method, settings.filetype, settings.stopMotionDelay });
      Assert.Contains("InvalidOperationException", File.ReadAllText(Path.Combine(settingsFolder, "errorlog.txt")));
    }

    [Fact]
    public void ATriggerDuringABurstIsDropped() {
      start();
      login();
      host.Click("btnTest");
      host.Wait(1000);
      // This arrives 1000 ms into the 7-shot burst started by the button, so it is dropped.
      host.Chat("You are now level 8!", 0);
      host.Wait(burst);
      Assert.Empty(files("*level*"));
      Assert.Equal(7, files("*manual*").Length);
    }

    [Fact]
    public void StopMotionDelayWithNoSelectionTakesTheFirst() {
      start("<stopMotionDelay>60000</stopMotionDelay>");
      // No selection falls back to option 0, 10000 ms, in both the settings and the list.
      host.Select("choStopMotionDelay", -1);
      Assert.Equal(10000, settings.stopMotionDelay);
      Assert.Equal(0, control<ICombo>("choStopMotionDelay").Selected);
    }
  }
}
