/*
 * Takes automatic in-game screenshots in response to chat events and timers, and manages the
 * settings UI that controls them. Startup builds the view, subscribes to character and chat
 * events, picks the image folder and loads settings into the controls; Shutdown undoes this in
 * roughly reverse order. Matching chat lines call autoScreenshots, which runs autoTimer through a
 * short burst of numbered shots. The Stop-Motion checkbox drives a second timer that takes one
 * JPEG per interval into a dated subfolder until it is unchecked, the disk runs low or the image
 * limit is reached. Every shot goes through screenshot, which builds the file name and uses the
 * Win32 or DirectX capture class according to pluginSettings.method.
 */
namespace Screenr {
  using Microsoft.DirectX.Direct3D;
  using System;
  using System.Drawing.Imaging;
  using System.IO;
  using System.Text.RegularExpressions;
  using System.Windows.Forms;
  using System.Runtime.InteropServices;

  using Decal.Adapter;
  using Decal.Adapter.Wrappers;

  using VirindiViewService.Controls;

  using MyClasses.MetaViewWrappers;

  [FriendlyName("ScreenR")]
  public partial class PluginCore : PluginBase {

    // messages
    private int MessageColor = 0x05;

    // player data
    private string accountName = "";
    /// <summary>
    /// Filled in at LoginComplete; until then server and character are empty, so screenshot names
    /// begin with empty parts such as "folder\----reason-001.png".
    /// </summary>
    private string charName = "";
    private string serverName = "";

    // settings/logging
    public string settingsFolder {
      // Resolves to the user's Personal (My Documents) folder plus "Decal Plugins\screenr", and is
      // recomputed on every read.
      get {
        return
          System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal) + DIR_SEP +
          "Decal Plugins" + DIR_SEP +
          PLUGIN;
      }
    }
    /// <summary>
    /// The error log lives beside the settings file; every catch block in this class passes this
    /// path to ErrorLogging.LogError.
    /// </summary>
    public string errorLogFile {
      get {
        return settingsFolder + DIR_SEP + FILENAME_ERRORLOG;
      }
    }

    // screenshotting
    static private string DIR_SEP = "\\";
    /// <summary>
    /// Also used as the chat prefix, so plugin messages appear as "[screenr] message".
    /// </summary>
    static private string PLUGIN = "screenr";
    static private string FILENAME_ERRORLOG = "errorlog.txt";
    /// <summary>
    /// Loaded at Startup through loadSettings and written back at Logoff and by the save button.
    /// </summary>
    static private string FILENAME_SETTINGS = "screenr.xml";
    /// <summary>
    /// Subfolder name used both when initPath creates the folder and when exploration-marker shots
    /// choose their target folder.
    /// </summary>
    static private string FOLDERNAME_EXPLORATION = "exploration";

    // settings
    public static int IDX_DELAY_SLOW = 0;
    /// <summary>
    /// The IDX_DELAY_* values are combo indices and DELAY_* are milliseconds; onChoDelayChange and
    /// initSettings map between them.
    /// </summary>
    public static int IDX_DELAY_MEDIUM = 1;
    public static int IDX_DELAY_FAST = 2;
    public static int DELAY_SLOW = 1000;
    public static int DELAY_MEDIUM = 500;
    public static int DELAY_FAST = 250;
    /// <summary>
    /// Interval of the first auto tick after initAutoTimer, and of the extra tick spent hiding the
    /// view when it is still visible.
    /// </summary>
    public static int DELAY_INIT = 75;
    /// <summary>
    /// Stored directly as the choMethod index; initSettings forces any value other than
    /// METHOD_WIN32 to METHOD_DX.
    /// </summary>
    public static int METHOD_WIN32 = 0;
    public static int METHOD_DX = 1;
    /// <summary>
    /// Used both as a combo index and as the stored filetype; any value other than PNG is treated
    /// as JPEG.
    /// </summary>
    public static int IDX_FILETYPE_PNG = 0;
    public static int IDX_FILETYPE_JPEG = 1;

    // automode
    protected int maxCount { // how many shots are taken when automatically screenshotting
      // Shots per burst: one plus how many delays fit into ANIMATION_PERIOD, capped at 12. At 1000
      // ms that gives 1+3=4, at 500 ms 1+6=7, and at 250 ms 1+12=13, capped to 12.
      get {
        return Math.Min(12, 1 + PluginCore.ANIMATION_PERIOD / pluginSettings.delay);
      }
    }
    public static int ANIMATION_PERIOD = 3000; // how long does a save/logout animation run (press tab to win color to see the animation)

    // stopmotion
    public static int[] STOPMOTION_DELAYS = new int[] { 10 * 1000, 20 * 1000, 30 * 1000, 60 * 1000, 2 * 60 * 1000, 5 * 60 * 1000 };
    /// <summary>
    /// Lower bound applied in initSettings; it is not in STOPMOTION_DELAYS, so a clamped value
    /// leaves the delay combo unselected.
    /// </summary>
    public static int STOPMOTION_MINDELAY = 5 * 1000;
    public static int MIN_FREE_SPACE = 104857600; // 100MByte

    // filename stuff
    public static Regex CLEANFOLDERNAME = new Regex("[^a-zA-Z0-9_-]", RegexOptions.Compiled);
    /// <summary>
    /// Used for unique name suffixes; initStopMotionTimer takes the part before the '-'
    /// ("yyyyMMdd") as the date suffix of the stop-motion folder.
    /// </summary>
    public static string dateTimeFormat = "yyyyMMdd-HHmmssff";
    public static string dateFormat = "yyyyMMDD";
    public static string timeFormat = "HHmmss";

    // chat matchers
    private Regex lvlRegex = new Regex(@"^You are now level (?<lvl>\d+)!", RegexOptions.Compiled);
    /// <summary>
    /// Each pattern captures a named group that Core_ChatBoxMessage reads with Result("${name}") to
    /// build the screenshot reason.
    /// </summary>
    private Regex maxlvlRegex = new Regex(@"^You have reached the maximum level of (?<lvl>\d+)!", RegexOptions.Compiled);
    private Regex augRegex = new Regex(@"^Congratulations! You have succeeded in acquiring the (?<aug>.*) augmentation.", RegexOptions.Compiled);
    private Regex maxSkillRegex = new Regex(@"^Your base (?<skill>.*) is now \d+ and has reached its upper limit!", RegexOptions.Compiled);

    /// <summary>
    /// Set by initPath to the screenshots folder, or base.Path if that folder could not be created;
    /// all shot folders are built under it.
    /// </summary>
    private string imageFolder = "";

    #region getDiskFreeSpaceEx
    /// <summary>
    /// Only freeBytesForUser is read, by diskCapacityOK, which compares it with MIN_FREE_SPACE.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
    internal static extern bool GetDiskFreeSpaceEx(string drive, out long freeBytesForUser,
    out long totalBytes, out long freeBytes);
    #endregion

    #region charstats
    /// <summary>
    /// Subscribes only the two handlers this class uses: LoginComplete captures the names used in
    /// file names, and Logoff saves and stops timers.
    /// </summary>
    private void initCharStats() {
      Core.CharacterFilter.Logoff += new EventHandler<LogoffEventArgs>(CharacterFilter_Logoff);
      Core.CharacterFilter.LoginComplete += new EventHandler(CharacterFilter_LoginComplete);
    }

    /// <summary>
    /// Removing with a fresh delegate works because delegates are compared by target and method, so
    /// the handlers added in initCharStats are detached.
    /// </summary>
    private void destroyCharStats() {
      Core.CharacterFilter.Logoff -= new EventHandler<LogoffEventArgs>(CharacterFilter_Logoff);
      Core.CharacterFilter.LoginComplete -= new EventHandler(CharacterFilter_LoginComplete);
    }

    private void CharacterFilter_ActionComplete(object sender, EventArgs e) {
    }
    void CharacterFilter_SpellCast(object sender, SpellCastEventArgs e) {
    }

    void CharacterFilter_ChangeEnchantments(object sender, ChangeEnchantmentsEventArgs e) {
    }

    void CharacterFilter_ChangeFellowship(object sender, ChangeFellowshipEventArgs e) {
    }

    void CharacterFilter_ChangePlayer(object sender, ChangePlayerEventArgs e) {
    }

    void CharacterFilter_ChangePortalMode(object sender, ChangePortalModeEventArgs e) {
    }

    void CharacterFilter_ChangeSettings(object sender, SettingsEventArgs e) {
    }

    void CharacterFilter_ChangeShortcut(object sender, ChangeShortcutEventArgs e) {
    }

    void CharacterFilter_ChangeSpellbar(object sender, ChangeSpellbarEventArgs e) {
    }

    void CharacterFilter_ChangeVital(object sender, ChangeVitalEventArgs e) {
    }

    void CharacterFilter_ChangeExperience(object sender, ChangeExperienceEventArgs e) {
    }

    void CharacterFilter_Death(object sender, DeathEventArgs e) {
    }

    void CharacterFilter_Login(object sender, LoginEventArgs e) {
    }

    /// <summary>
    /// The three names read here are used by screenshot in every file name, so shots taken before
    /// login completes carry empty name parts.
    /// </summary>
    void CharacterFilter_LoginComplete(object sender, EventArgs e) {
      accountName = Core.CharacterFilter.AccountName;
      charName = Core.CharacterFilter.Name;
      serverName = Core.CharacterFilter.Server;
      WriteToChat("All ready. Happy leveling.");
    }
    /// <summary>
    /// Saves before the timers are removed, so settings changed during a running Stop-Motion
    /// session are kept.
    /// </summary>
    void CharacterFilter_Logoff(object sender, LogoffEventArgs e) {
      saveSettings();
      removeTimers();
    }

    void CharacterFilter_SpellbookChange(object sender, SpellbookEventArgs e) {
    }

    void CharacterFilter_StatusMessage(object sender, StatusMessageEventArgs e) {
    }
    #endregion

    #region world filter
    private void initWorldFilter() {
    }

    // Events that aren't being used right now
    #region world filter that isnt being used
    private void WorldFilter_AcceptTrade(object sender, AcceptTradeEventArgs e) {
    }
    private void WorldFilter_AddTradeItem(object sender, AddTradeItemEventArgs e) {
    }
    private void WorldFilter_ApproachVendor(object sender, ApproachVendorEventArgs e) {
    }

    private void WorldFilter_ChangeObject(object sender, ChangeObjectEventArgs e) {
    }

    private void WorldFilter_CreateObject(object sender, CreateObjectEventArgs e) {
    }
    private void WorldFilter_DeclineTrade(object sender, DeclineTradeEventArgs e) {
    }
    private void WorldFilter_EndTrade(object sender, EndTradeEventArgs e) {
    }
    private void WorldFilter_EnterTrade(object sender, EnterTradeEventArgs e) {
    }
    private void WorldFilter_FailToAddTradeItem(object sender, FailToAddTradeItemEventArgs e) {
    }
    private void WorldFilter_FailToCompleteTrade(object sender, EventArgs e) {
    }

    private void WorldFilter_MoveObject(object sender, MoveObjectEventArgs e) {
    }

    private void WorldFilter_ReleaseDone(object sender, EventArgs e) {
    }

    private void WorldFilter_ReleaseObject(object sender, ReleaseObjectEventArgs e) {
    }

    private void WorldFilter_ResetTrade(object sender, ResetTradeEventArgs e) {
    }
    #endregion

    private void destroyWorldFilter() {
    }
    #endregion
    #region Events

    #region view events
    /// <summary>
    /// Connects the view xml to the member variables
    /// </summary>
    private void ViewInit() {
      // Controls are looked up by their names in the embedded mainView.xml resource; a name that
      // is renamed in the XML but not here makes the cast or lookup fail at Startup.
      View = MyClasses.MetaViewWrappers.ViewSystemSelector.CreateViewResource(Host, "Screenr.ViewXML.mainView.xml");
      this.choDelayText0 = ((MyClasses.MetaViewWrappers.IStaticText)(View["choDelayText0"]));
      this.choDelay = ((MyClasses.MetaViewWrappers.ICombo)(View["choDelay"]));
      this.choDelayText1 = ((MyClasses.MetaViewWrappers.IStaticText)(View["choDelayText1"]));
      this.choMethodText0 = ((MyClasses.MetaViewWrappers.IStaticText)(View["choMethodText0"]));
      this.choMethod = ((MyClasses.MetaViewWrappers.ICombo)(View["choMethod"]));
      this.choMethodText1 = ((MyClasses.MetaViewWrappers.IStaticText)(View["choMethodText1"]));
      this.choFiletypeText0 = ((MyClasses.MetaViewWrappers.IStaticText)(View["choFiletypeText0"]));
      this.choFiletype = ((MyClasses.MetaViewWrappers.ICombo)(View["choFiletype"]));
      this.choFiletypeText1 = ((MyClasses.MetaViewWrappers.IStaticText)(View["choFiletypeText1"]));
      this.btnSaveSettings = ((MyClasses.MetaViewWrappers.IButton)(View["btnSaveSettings"]));
      this.btnTest = ((MyClasses.MetaViewWrappers.IButton)(View["btnTest"]));
      this.chkExplorationMarkers = ((MyClasses.MetaViewWrappers.ICheckBox)(View["chkExplorationMarkers"]));
      this.txtStopMotionDuration0 = ((MyClasses.MetaViewWrappers.IStaticText)(View["txtStopMotionDuration0"]));
      this.txtStopMotionDuration1 = ((MyClasses.MetaViewWrappers.IStaticText)(View["txtStopMotionDuration1"]));
      this.txtStopMotionDuration2 = ((MyClasses.MetaViewWrappers.IStaticText)(View["txtStopMotionDuration2"]));
      this.edtStopMotionFolderText0 = ((MyClasses.MetaViewWrappers.IStaticText)(View["edtStopMotionFolderText0"]));
      this.edtStopMotionFolder = ((MyClasses.MetaViewWrappers.ITextBox)(View["edtStopMotionFolder"]));
      this.choStopMotionDelayText0 = ((MyClasses.MetaViewWrappers.IStaticText)(View["choStopMotionDelayText0"]));
      this.choStopMotionDelay = ((MyClasses.MetaViewWrappers.ICombo)(View["choStopMotionDelay"]));
      this.chkStopMotionRun = ((MyClasses.MetaViewWrappers.ICheckBox)(View["chkStopMotionRun"]));
      this.AboutText1 = ((MyClasses.MetaViewWrappers.IStaticText)(View["AboutText1"]));
      this.UseAtOwnRisk = ((MyClasses.MetaViewWrappers.IStaticText)(View["UseAtOwnRisk"]));
      this.nbkMain = ((MyClasses.MetaViewWrappers.INotebook)(View["nbkMain"]));
      // Handlers are wired after every control is assigned, because several handlers read other
      // controls.
      chkExplorationMarkers.Change += new EventHandler(chkExplorationMarkers_Change);
      btnTest.Hit += new EventHandler(onBtnTestClick);
      btnSaveSettings.Hit += new EventHandler(onBtnSaveSettingsClick);
      choDelay.Change += new EventHandler(onChoDelayChange);
      choMethod.Change += new EventHandler(onChoMethodChange);
      choFiletype.Change += new EventHandler(onChoFiletypeChange);
      edtStopMotionFolder.End += new EventHandler(onEdtStopMotionFolderEnd);
      choStopMotionDelay.Change += new EventHandler(onChoStopMotionDelayChange);
      chkStopMotionRun.Change += new EventHandler(onChkStopMotionRunChange);
    }

    /// <summary>
    /// References are cleared first so nothing keeps using controls from the view that is disposed
    /// below.
    /// </summary>
    private void ViewDestroy() {
      this.choDelayText0 = null;
      this.choDelay = null;
      this.choDelayText1 = null;
      this.choMethodText0 = null;
      this.choMethod = null;
      this.choMethodText1 = null;
      this.choFiletypeText0 = null;
      this.choFiletype = null;
      this.choFiletypeText1 = null;
      this.btnSaveSettings = null;
      this.btnTest = null;
      this.chkExplorationMarkers = null;
      this.txtStopMotionDuration0 = null;
      this.txtStopMotionDuration1 = null;
      this.txtStopMotionDuration2 = null;
      this.edtStopMotionFolderText0 = null;
      this.edtStopMotionFolder = null;
      this.choStopMotionDelayText0 = null;
      this.choStopMotionDelay = null;
      this.chkStopMotionRun = null;
      this.AboutText1 = null;
      this.UseAtOwnRisk = null;
      this.nbkMain = null;

      View.Dispose(); // always do this last
    }

    #region mainView handlers
    private void chkExplorationMarkers_Change(object sender, EventArgs e) {
      try {
        // The value is only held in memory; it reaches disk through saveSettings at Logoff or via
        // the save button.
        pluginSettings.chkExplorationMarkers = chkExplorationMarkers.Checked;
      }
      catch (Exception ex) {
        ErrorLogging.LogError(errorLogFile, ex);
      }
    }
    void onBtnTestClick(object sender, EventArgs args) { // EventHandler
      try {
        // Uses the same burst path as a level-up, with a reason such as "manual-" plus the
        // dateTimeFormat timestamp.
        autoScreenshots("manual-" + DateTime.Now.ToString(dateTimeFormat));
      }
      catch (Exception ex) {
        ErrorLogging.LogError(errorLogFile, ex);
      }
    }
    void onBtnSaveSettingsClick(object sender, EventArgs args) {
      try {
        // initSettings runs after saving to re-apply the clamps and refresh the controls from the
        // normalized values.
        saveSettings();
        initSettings();
      }
      catch (Exception ex) {
        ErrorLogging.LogError(errorLogFile, ex);
      }
    }
    void onChoDelayChange(object sender, EventArgs args) {
      try {
        // Index 2 is fast and 1 is medium; any other index, including -1 for no selection, falls
        // to DELAY_SLOW.
        if (choDelay.Selected == IDX_DELAY_FAST) {
          pluginSettings.delay = PluginCore.DELAY_FAST;
        }
        else if (choDelay.Selected == IDX_DELAY_MEDIUM) {
          pluginSettings.delay = PluginCore.DELAY_MEDIUM;
        }
        else {
          pluginSettings.delay = PluginCore.DELAY_SLOW;
        }
      }
      catch (Exception ex) {
        ErrorLogging.LogError(errorLogFile, ex);
      }
    }
    void onChoMethodChange(object sender, EventArgs args) {
      try {
        // Index 0 selects Win32 capture; every other index, including -1, selects DirectX.
        pluginSettings.method = choMethod.Selected == METHOD_WIN32 ? METHOD_WIN32 : METHOD_DX;
      }
      catch (Exception ex) {
        ErrorLogging.LogError(errorLogFile, ex);
      }
    }
    void onChoFiletypeChange(object sender, EventArgs args) {
      try {
        // Index 0 selects PNG; anything else becomes JPEG, the same rule that initSettings
        // applies.
        pluginSettings.filetype = choFiletype.Selected == IDX_FILETYPE_PNG ? IDX_FILETYPE_PNG : IDX_FILETYPE_JPEG;
      }
      catch (Exception ex) {
        ErrorLogging.LogError(errorLogFile, ex);
      }
    }
    void onEdtStopMotionFolderEnd(object sender, EventArgs args) {
      try {
        // The folder of a running session was fixed when the timer was initialized, so the edit
        // only takes effect at the next start; the warning says so.
        warnStopMotionSettingsChange();
        setStopMotionFolder();
      }
      catch (Exception ex) {
        ErrorLogging.LogError(errorLogFile, ex);
      }
    }
    void onChoStopMotionDelayChange(object sender, EventArgs args) {
      try {
        // A selection of -1 is treated as index 0 (10 seconds) and written back to the combo so
        // the UI matches the stored delay.
        int idx = choStopMotionDelay.Selected > -1 ? choStopMotionDelay.Selected : 0;
        pluginSettings.stopMotionDelay = PluginCore.STOPMOTION_DELAYS[idx];
        // onStopMotionTick reads stopMotionDelay on every tick, so a new delay applies to a
        // running session from its next tick on.
        choStopMotionDelay.Selected = idx;
      }
      catch (Exception ex) {
        ErrorLogging.LogError(errorLogFile, ex);
      }
    }
    void onChkStopMotionRunChange(object sender, EventArgs args) {
      try {
        if (chkStopMotionRun.Checked) {
          // Only starts when no session is running, so rechecking the box does not reset the
          // counter or folder of an active run.
          if (stopMotionTimer == null || !stopMotionTimer.Enabled) {
            // The folder name must be cleaned before initStopMotionTimer, because that method
            // builds stopMotionState.folder from pluginSettings.stopMotionFolder.
            setStopMotionFolder();
            initStopMotionTimer();
            // CreateDirectory may throw; the exception reaches the outer catch and is logged with
            // the box left checked, while the Exists test below handles a folder that is still
            // missing.
            if (!Directory.Exists(stopMotionState.folder)) { Directory.CreateDirectory(stopMotionState.folder); }
            if (Directory.Exists(stopMotionState.folder)) {
              // diskCapacityOK reports the reason to chat itself, so this branch only unchecks the
              // box.
              if (diskCapacityOK()) {
                // The view is hidden so it does not appear in the shots; the first tick fires
                // after DELAY_FAST/2 ms set by initStopMotionTimer.
                View.Visible = false;
                WriteToChat("Stop-Motion mode started.");
                stopMotionTimer.Start();
              }
              else { // just quit
                chkStopMotionRun.Checked = false;
              }
            }
            else { // just quit
              chkStopMotionRun.Checked = false;
              WriteToChat("Could not create directory " + stopMotionState.folder + ". Stop-Motion mode stopped.");
            }
          }
        }
        else {
          if (stopMotionTimer != null && stopMotionTimer.Enabled) {
            initStopMotionTimer(); // should stop the timer for us
          }
        }
      }
      catch (Exception ex) {
        ErrorLogging.LogError(errorLogFile, ex);
      }
    }
    #endregion
    #endregion
    #region utility functions
    /// <summary>
    /// convenience wrapper function
    /// </summary>
    /// <returns>true when Stop-Motion mode is active</returns>
    private bool warnStopMotionSettingsChange() {
      // Returns true when a session is running; the only caller here ignores the result and relies
      // on the chat message.
      if (stopMotionTimer != null && stopMotionTimer.Enabled) {
        WriteToChat("Stop-Motion mode is currently active, the setting change you just made will be used on the next run only.");
        return true;
      }
      else {
        return false;
      }
    }
    /// <summary>
    /// cleans the folder name
    /// </summary>
    private void setStopMotionFolder() {
      // Strips every character outside letters, digits, '_' and '-', so "my run!" becomes "myrun",
      // and shows the cleaned name back in the edit box.
      pluginSettings.stopMotionFolder = CLEANFOLDERNAME.Replace(edtStopMotionFolder.Text, "");
      edtStopMotionFolder.Text = pluginSettings.stopMotionFolder;
    }
    #endregion
    private void initSettings() {
      try {
        // Clamps the loaded values before they reach the UI: delay to at least 125 ms, unknown
        // method to DX, unknown filetype to JPEG, stop-motion delay to at least 5000 ms, and the
        // folder name to allowed characters.
        if (pluginSettings.delay < DELAY_FAST / 2) { pluginSettings.delay = DELAY_FAST / 2; }
        if (pluginSettings.method != METHOD_WIN32) { pluginSettings.method = METHOD_DX; }
        if (pluginSettings.filetype != IDX_FILETYPE_PNG) { pluginSettings.filetype = IDX_FILETYPE_JPEG; }
        if (pluginSettings.stopMotionDelay < STOPMOTION_MINDELAY) { pluginSettings.stopMotionDelay = STOPMOTION_MINDELAY; }
        pluginSettings.stopMotionFolder = CLEANFOLDERNAME.Replace(pluginSettings.stopMotionFolder, "");
        // defaults
        if (pluginSettings.delay == DELAY_FAST) {
          // A delay that matches none of the three presets (for example the clamped 125 ms) leaves
          // choDelay as it was while pluginSettings keeps that delay.
          choDelay.Selected = IDX_DELAY_FAST;
        }
        else if (pluginSettings.delay == DELAY_MEDIUM) {
          choDelay.Selected = IDX_DELAY_MEDIUM;
        }
        else if (pluginSettings.delay == DELAY_SLOW) {
          choDelay.Selected = IDX_DELAY_SLOW;
        }
        // Method and filetype can be used as indices directly because the clamps above limit each
        // to 0 or 1.
        choMethod.Selected = pluginSettings.method;
        choFiletype.Selected = pluginSettings.filetype;
        chkExplorationMarkers.Checked = pluginSettings.chkExplorationMarkers;
        // Deselected first so a delay that is not an exact entry of STOPMOTION_DELAYS shows no
        // selection instead of a stale one.
        choStopMotionDelay.Selected = -1;
        for (var i = 0; i < PluginCore.STOPMOTION_DELAYS.Length; i++) {
          if (PluginCore.STOPMOTION_DELAYS[i] == pluginSettings.stopMotionDelay) {
            choStopMotionDelay.Selected = i;
            break;
          }
        }
        edtStopMotionFolder.Text = pluginSettings.stopMotionFolder;
        // The checkbox mirrors the timer, so after a save or reload it shows whether a session is
        // really running.
        chkStopMotionRun.Checked = stopMotionTimer != null && stopMotionTimer.Enabled;
      }
      catch (Exception ex) {
        ErrorLogging.LogError(errorLogFile, ex);
      }
    }
    #endregion
    /// <summary>
    /// Setup chat events
    /// </summary>
    private void initChatEvents() {
      // Core_ChatBoxMessage is the only chat hook subscribed, and destroyChatEvents removes it at
      // Shutdown.
      Core.ChatBoxMessage += new EventHandler<ChatTextInterceptEventArgs>(Core_ChatBoxMessage);
    }

    private void Core_CommandLineText(object sender, ChatParserInterceptEventArgs e) {
    }

    /// <summary>
    /// Takes screenshots on level-ups, augmentations, maxed skills and exploration markers
    /// </summary>
    /// <param name="sender">The object that is raising the event</param>
    /// <param name="e">parameters</param>
    private void Core_ChatBoxMessage(object sender, ChatTextInterceptEventArgs e) {
      // Messages in chat colors 0x11 and 7 are skipped entirely; every other color is checked
      // against the patterns below.
      if (e.Color != 0x11 && e.Color != 7) {
        string lvl = string.Empty;
        string chatMessage = e.Text.Trim();
        // Level patterns are checked first; if either matches, the augmentation, skill and marker
        // checks are skipped for that line.
        if (lvlRegex.IsMatch(chatMessage)) {
          lvl = lvlRegex.Match(chatMessage).Result("${lvl}").Trim();
        }
        else if (maxlvlRegex.IsMatch(chatMessage)) {
          lvl = maxlvlRegex.Match(chatMessage).Result("${lvl}").Trim();
        }
        if (!lvl.Equals(string.Empty)) {
          int lvlNumber;
          // Pads parsed levels to three digits: "You are now level 5!" gives reason "level005" and
          // level 275 gives "level275"; unparsable text is appended unchanged.
          autoScreenshots(int.TryParse(lvl, out lvlNumber) ? string.Format("level{0:000}", lvlNumber) : "level" + lvl);
        }
        else {
          string aug, skill;
          string filename;
          if (augRegex.IsMatch(chatMessage)) {
            aug = augRegex.Match(chatMessage).Result("${aug}");
            if (!aug.Equals(string.Empty)) {
              // An augmentation triggers a full burst named after the captured augmentation text
              // plus a timestamp, so repeated augmentations produce distinct names.
              autoScreenshots(string.Format("{0}-{1}", aug, DateTime.Now.ToString(PluginCore.dateTimeFormat)));
            }
          }
          else if (maxSkillRegex.IsMatch(chatMessage)) {
            skill = maxSkillRegex.Match(chatMessage).Result("${skill}");
            if (!skill.Equals(string.Empty)) {
              // The captured skill text keeps its spaces, so names look like "Skill Name maxed-"
              // plus the timestamp.
              autoScreenshots(string.Format("{0} maxed-{1}", skill, DateTime.Now.ToString(PluginCore.dateTimeFormat)));
            }
          }
          else if (chatMessage.StartsWith("You have discovered an Exploration Marker!") && pluginSettings.chkExplorationMarkers) {
            // The timestamp is the fallback name if reading the player's coordinates throws below.
            filename = DateTime.Now.ToString(PluginCore.dateTimeFormat);
            try {
              // Commas are replaced because the coordinates string is used as a file name; any
              // failure keeps the timestamp name.
              filename = Core.WorldFilter[Core.CharacterFilter.Id].Coordinates().ToString().Replace(',', ' ');
            }
            catch (Exception) {
              // nevermind..
            }
            // A single shot with index 1, no burst and no view hiding; the file type comes from
            // the combo's current selection, and it goes to the exploration subfolder.
            screenshot("Exploration Marker-" + filename, 1, choFiletype.Selected, imageFolder + PluginCore.DIR_SEP + FOLDERNAME_EXPLORATION);
          }
        }
      }
    }
    /// <summary>
    /// Remove the chat events
    /// </summary>
    private void destroyChatEvents() {
      Core.ChatBoxMessage -= new EventHandler<ChatTextInterceptEventArgs>(Core_ChatBoxMessage);
    }

    /// <summary>
    /// Prints to chat if message has content
    /// </summary>
    /// <param name="message">message</param>
    private void WriteToChat(String message) {
      try {
        // Null or whitespace-only messages are dropped; failures in AddChatText are logged rather
        // than thrown to the caller.
        if (message != null && message.Trim() != "") { Host.Actions.AddChatText("[" + PLUGIN + "] " + message, MessageColor); }
      }
      catch (Exception ex) { ErrorLogging.LogError(errorLogFile, ex); }
    }
    /// <summary>
    /// Called when the plugin first starts up
    /// </summary>
    protected override void Startup() {
      try {
        // The view must exist before loadSettings, because initSettings writes the loaded values
        // into its controls.
        ViewInit();
        initCharStats();
        initWorldFilter();
        initChatEvents();
        // initPath runs before any shot can be taken, so imageFolder is set before chat events
        // lead to a screenshot.
        initPath();
        // Settings load last; until then pluginSettings is unset, and handlers that read it would
        // fail into their catch blocks.
        loadSettings();
      }
      catch (Exception ex) { ErrorLogging.LogError(errorLogFile, ex); }
    }
    /// <summary>
    /// Called when the plugin shuts down
    /// </summary>
    protected override void Shutdown() {
      try {
        // Events are detached first so no chat line or logoff starts new work while teardown
        // proceeds.
        destroyChatEvents();
        destroyCharStats();
        destroyWorldFilter();
        // Timers are removed before the view is destroyed because their tick handlers use View and
        // chkStopMotionRun.
        removeTimers();
        // ViewDestroy runs last because it disposes the view that every other part of the plugin
        // uses.
        ViewDestroy();
      }
      catch (Exception ex) { ErrorLogging.LogError(errorLogFile, ex); }
    }
    /// <summary>
    /// Sets the image folder, falls back to base.Path if the screenshots folder is not found
    /// </summary>
    protected void initPath() {
      // Creating screenshots\exploration also creates screenshots, since CreateDirectory builds
      // any missing parent folders.
      string path;
      // create exploration folder, check if screenshot folder exists
      path = settingsFolder + PluginCore.DIR_SEP + "screenshots" + PluginCore.DIR_SEP + FOLDERNAME_EXPLORATION;
      // A creation failure is only logged; the fallback below then picks base.Path as the image
      // folder.
      if (!Directory.Exists(path)) {
        try {
          Directory.CreateDirectory(path);
        }
        catch (Exception ex) { ErrorLogging.LogError(errorLogFile, ex); }
      }
      path = settingsFolder + PluginCore.DIR_SEP + "screenshots";
      // Chosen once at startup; the auto-burst state, stop-motion folders and exploration shots
      // all build their paths from it.
      imageFolder = Directory.Exists(path) ? path : base.Path;
    }

    #region automatic screenshotting
    public void onAutoTimerTick(Object o, EventArgs e) {
      // Only acts while a burst is running: a non-empty reason and a negative count set by
      // autoScreenshots.
      if (autoState.reason != "" && autoState.count < 0) {
        // If the view is still visible at a tick, that tick only hides it and waits another
        // DELAY_INIT ms so the view is gone before the first shot.
        if (!autoState.deactivated && View.Visible) {
          View.Visible = false;
          autoTimer.Interval = DELAY_INIT;
          autoState.deactivated = true;
        }
        else {
          autoTimer.Interval = pluginSettings.delay;
          // Numbers shots upward from 1: at 500 ms maxCount is 7 and count starts at -7, so the
          // index is 7+1-7 = 1, then 2, up to 7 when count reaches 0.
          screenshot(autoState.reason, maxCount + 1 + autoState.count++, pluginSettings.filetype, autoState.folder);
        }
      }
      // Once count reaches 0 the burst is over; initAutoTimer stops the timer and clears the
      // state, leaving the view hidden.
      if (autoState.count >= 0) {
        initAutoTimer();
      }
    }
    protected void initAutoTimer() {
      // The timer is created once and reused; removeTimers disposes it and sets it to null, so the
      // next burst builds a new one.
      if (autoTimer == null) {
        autoTimer = new System.Windows.Forms.Timer();
        autoTimer.Tick += new EventHandler(this.onAutoTimerTick);
      }
      // Stopping here is what ends a finished burst; every call also resets the interval and state
      // for the next one.
      if (autoTimer.Enabled) { autoTimer.Stop(); }
      autoTimer.Interval = PluginCore.DELAY_INIT;
      // A fresh state with an empty reason marks the timer idle, so a stray tick takes no shot.
      autoState = new timerState();
      autoState.count = 0;
      autoState.reason = "";
      autoState.folder = this.imageFolder;
      autoState.deactivated = false;
    }
    protected void autoScreenshots(string reason) {
      // A trigger that arrives while a burst is running is ignored rather than queued or
      // restarted.
      if (autoTimer == null || !autoTimer.Enabled) {
        initAutoTimer();
        autoState.reason = reason;
        // maxCount is computed from the current delay; a negative count marks the burst active and
        // counts up to 0 over maxCount shots.
        autoState.count = -maxCount;
        autoTimer.Start();
        // Hidden right after starting, before the first tick, so that tick normally skips the
        // extra hiding step and shoots at once.
        View.Visible = false;
      }
    }
    #endregion
    #region Stop-Motion
    /// <summary>
    /// inits the stop motion timer
    /// </summary>
    protected void initStopMotionTimer() {
      // Created once and reused; removeTimers disposes it at Logoff and Shutdown.
      if (stopMotionTimer == null) {
        stopMotionTimer = new System.Windows.Forms.Timer();
        stopMotionTimer.Tick += new EventHandler(this.onStopMotionTick);
      }
      if (stopMotionTimer.Enabled) { stopMotionTimer.Stop(); }
      // The first tick comes after 125 ms; onStopMotionTick then switches to the user's
      // stop-motion delay.
      stopMotionTimer.Interval = PluginCore.DELAY_FAST / 2;
      stopMotionState.count = 1;
      // The folder is imageFolder plus the cleaned name and the date part of dateTimeFormat, so
      // sessions with the same name on the same day share a folder.
      stopMotionState.folder = (this.imageFolder + PluginCore.DIR_SEP + pluginSettings.stopMotionFolder + "-" + DateTime.Now.ToString(dateTimeFormat.Split(new char[] { '-' })[0]));
      stopMotionState.reason = pluginSettings.stopMotionFolder;
    }
    /// <summary>
    /// checks the disk space
    /// </summary>
    /// <returns>returns false when less than 100MB left</returns>
    public bool diskCapacityOK() {
      long diskFree, diskSize, free;
      // The boolean result is not checked; only freeBytesForUser, the space available to the
      // current user, is compared with the limit.
      GetDiskFreeSpaceEx(this.imageFolder, out diskFree, out diskSize, out free);
      // 104857600 bytes is 100 MiB; anything at or below that refuses to start or stops a running
      // session.
      if (diskFree > PluginCore.MIN_FREE_SPACE) { return true; }
      WriteToChat("Less than 100MByte disk space left, Stop-Motion mode stopped.");
      return false;
    }
    /// <summary>
    /// takes the next stop-motion shot
    /// </summary>
    public void onStopMotionTick(Object o, EventArgs e) {
      // The interval is reset on every tick, so the first short startup interval is replaced by
      // the configured delay.
      bool doStop = false;
      // set timer
      stopMotionTimer.Interval = pluginSettings.stopMotionDelay;
      // do shot
      if (stopMotionState.count < 1000) {
        // The disk is checked only on counts 10, 20, 30 and so on, not on every shot.
        if (stopMotionState.count % 10 == 0) {
          doStop = !diskCapacityOK();
        }
      }
      else {
        // Count starts at 1, so at most 999 shots (indices 001 to 999) are taken per session.
        WriteToChat("Reached image limit, Stop-Motion mode stopped.");
        doStop = true;
      }
      if (doStop) {
        stopMotionTimer.Stop();
        // If unchecking raises the Change event, its unchecked branch finds the timer already
        // stopped and does nothing.
        chkStopMotionRun.Checked = false;
        return;
      }
      // Stop-motion shots are always JPEG whatever the filetype setting, named by time of day with
      // the running count as index.
      screenshot(DateTime.Now.ToString(timeFormat), stopMotionState.count++, PluginCore.IDX_FILETYPE_JPEG, stopMotionState.folder);
    }
    protected void removeTimers() {
      // Both timers are stopped, disposed and nulled, so later calls to initAutoTimer or
      // initStopMotionTimer create new ones.
      if (autoTimer != null) {
        autoTimer.Stop();
        autoTimer.Dispose();
        autoTimer = null;
      }
      if (stopMotionTimer != null) {
        stopMotionTimer.Stop();
        stopMotionTimer.Dispose();
        stopMotionTimer = null;
      }
    }
    #endregion
    /// <summary>
    /// make shot
    /// </summary>
    protected void screenshot(string reason, int i, int filetype, string folder) {
      // Builds "folder\server--char--reason-NNN.ext" with a three-digit index, for example reason
      // "level050" and index 3 give "...--level050-003.jpg".
      string filename = string.Format("{0}\\{1}--{2}--{3}-{4:000}.{5}", folder, serverName, charName, reason, i, (filetype == IDX_FILETYPE_JPEG ? "jpg" : "png"));
      // The method setting selects the capture path; each branch maps the filetype to its own
      // library's image format enum.
      if (pluginSettings.method == METHOD_WIN32) {
        var format = (filetype == IDX_FILETYPE_JPEG ? ImageFormat.Jpeg : ImageFormat.Png);
        ScreenshotWin32.TakeScreenshot(filename, Host.Decal.Hwnd, format);
      }
      else {
        var format = (filetype == IDX_FILETYPE_JPEG ? ImageFileFormat.Jpg : ImageFileFormat.Png);
        ScreenshotDX.TakeScreenshot(filename, Host.Decal, format);
      }
    }
    #region settings
    /// <summary>
    /// Retrieve settings from xml-file
    /// </summary>
    private void loadSettings() {
      // PluginSettings.load receives the error log path too; initSettings then clamps the values
      // and pushes them into the controls.
      pluginSettings = PluginSettings.load(settingsFolder + PluginCore.DIR_SEP + FILENAME_SETTINGS, errorLogFile);
      initSettings();
    }
    /// <summary>
    /// Store settings in an xml-file
    /// </summary>
    private void saveSettings() {
      // Writes the in-memory settings, including changes not yet normalized by initSettings, to
      // screenr.xml in the settings folder.
      pluginSettings.save(settingsFolder + PluginCore.DIR_SEP + FILENAME_SETTINGS, errorLogFile);
    }
    #endregion
  }

}
