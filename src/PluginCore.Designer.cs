namespace Screenr {
  using VirindiViewService.Controls;

  using Decal.Adapter;
  using Decal.Adapter.Wrappers;

  using VirindiViewService;
  using System.Windows.Forms;
  using System.Drawing.Imaging;
  using Microsoft.DirectX.Direct3D;

  partial class PluginCore
  {
    #region View variables

    private MyClasses.MetaViewWrappers.IView View;
    private MyClasses.MetaViewWrappers.IStaticText choDelayText0;
    private MyClasses.MetaViewWrappers.ICombo choDelay;
    private MyClasses.MetaViewWrappers.IStaticText choDelayText1;
    private MyClasses.MetaViewWrappers.IStaticText choMethodText0;
    private MyClasses.MetaViewWrappers.ICombo choMethod;
    private MyClasses.MetaViewWrappers.IStaticText choMethodText1;
    private MyClasses.MetaViewWrappers.IStaticText choFiletypeText0;
    private MyClasses.MetaViewWrappers.ICombo choFiletype;
    private MyClasses.MetaViewWrappers.IStaticText choFiletypeText1;
    private MyClasses.MetaViewWrappers.IButton btnSaveSettings;
    private MyClasses.MetaViewWrappers.IButton btnTest;
    private MyClasses.MetaViewWrappers.ICheckBox chkExplorationMarkers;
    private MyClasses.MetaViewWrappers.IStaticText txtStopMotionDuration0;
    private MyClasses.MetaViewWrappers.IStaticText txtStopMotionDuration1;
    private MyClasses.MetaViewWrappers.IStaticText txtStopMotionDuration2;
    private MyClasses.MetaViewWrappers.IStaticText edtStopMotionFolderText0;
    private MyClasses.MetaViewWrappers.ITextBox edtStopMotionFolder;
    private MyClasses.MetaViewWrappers.IStaticText choStopMotionDelayText0;
    private MyClasses.MetaViewWrappers.ICombo choStopMotionDelay;
    private MyClasses.MetaViewWrappers.ICheckBox chkStopMotionRun;
    private MyClasses.MetaViewWrappers.IStaticText AboutText1;
    private MyClasses.MetaViewWrappers.IStaticText UseAtOwnRisk;
    private MyClasses.MetaViewWrappers.INotebook nbkMain;

    #endregion
    struct timerState {
      public string reason;
      public string folder;
      public int count;
      public bool deactivated;
    }
    private System.Windows.Forms.Timer autoTimer;
    private timerState autoState;

    private System.Windows.Forms.Timer stopMotionTimer;
    private timerState stopMotionState;
    public PluginSettings pluginSettings;

  }
}
