// Stand-in for Decal.Adapter and Decal.Adapter.Wrappers, the plug-in host's API: only what PluginCore
// calls, plus what stubs/Host.cs needs to drive it. The game itself is not rebuilt.
namespace Decal.Adapter {
  using System;
  using Decal.Adapter.Wrappers;

  [AttributeUsage(AttributeTargets.Class)]
  public class FriendlyNameAttribute : Attribute {
    public FriendlyNameAttribute(string name) { Name = name; }
    public string Name { get; private set; }
  }

  public abstract class PluginBase {
    protected PluginHost Host { get; private set; }
    protected CoreManager Core { get; private set; }
    protected string Path { get; private set; }
    protected abstract void Startup();
    protected abstract void Shutdown();

    internal void Start(PluginHost host, CoreManager core, string path) {
      Host = host;
      Core = core;
      Path = path;
      Startup();
    }
    internal void Stop() { Shutdown(); }
  }

  public class CoreManager {
    public CharacterFilter CharacterFilter { get; } = new CharacterFilter();
    public WorldFilter WorldFilter { get; } = new WorldFilter();
    public event EventHandler<ChatTextInterceptEventArgs> ChatBoxMessage;
    internal void RaiseChat(string text, int color) { ChatBoxMessage?.Invoke(this, new ChatTextInterceptEventArgs(text, color)); }
  }

  public class ChatTextInterceptEventArgs : EventArgs {
    public ChatTextInterceptEventArgs(string text, int color) { Text = text; Color = color; }
    public string Text { get; private set; }
    public int Color { get; private set; }
  }
  public class ChatParserInterceptEventArgs : EventArgs { }
}

namespace Decal.Adapter.Wrappers {
  using System;
  using System.Collections.Generic;
  using System.Globalization;

  public class PluginHost {
    internal PluginHost(DecalWrapper decal) { Decal = decal; }
    public ActionsWrapper Actions { get; } = new ActionsWrapper();
    public DecalWrapper Decal { get; private set; }
    internal List<MyClasses.MetaViewWrappers.IView> Views { get; } = new List<MyClasses.MetaViewWrappers.IView>();
  }

  public class ActionsWrapper {
    /// <summary>
    /// Real Decal puts the line into the game's chat window; this stub prints chat[color]: text to
    /// the console instead, which is where the tests read the plug-in's messages.
    /// </summary>
    public void AddChatText(string text, int color) { Console.WriteLine("chat[{0}]: {1}", color, text); }
  }

  public class DecalWrapper {
    internal DecalWrapper(System.Windows.Forms.Control window) {
      Hwnd = window.Handle;
      Direct3DDevice = new Microsoft.DirectX.Direct3D.Device(window);
    }
    public IntPtr Hwnd { get; private set; }
    public Microsoft.DirectX.Direct3D.Device Direct3DDevice { get; private set; }
  }

  public class CharacterFilter {
    public string AccountName { get; internal set; } = "";
    public string Name { get; internal set; } = "";
    public string Server { get; internal set; } = "";
    public int Id { get; internal set; }
    public event EventHandler LoginComplete;
    public event EventHandler<LogoffEventArgs> Logoff;
    internal void RaiseLoginComplete() { LoginComplete?.Invoke(this, EventArgs.Empty); }
    internal void RaiseLogoff() { Logoff?.Invoke(this, new LogoffEventArgs()); }
  }

  public class WorldFilter {
    private Dictionary<int, WorldObject> objects = new Dictionary<int, WorldObject>();
    public WorldObject this[int id] { get { return objects[id]; } }
    internal void Add(WorldObject obj) { objects[obj.Id] = obj; }
  }

  public class WorldObject {
    internal WorldObject(int id) { Id = id; }
    public int Id { get; private set; }
    internal CoordsObject Position { get; set; } = new CoordsObject(0, 0);
    public CoordsObject Coordinates() { return Position; }
  }

  public class CoordsObject {
    public CoordsObject(double northSouth, double eastWest) { NorthSouth = northSouth; EastWest = eastWest; }
    public double NorthSouth { get; private set; }
    public double EastWest { get; private set; }
    public override string ToString() {
      return string.Format(CultureInfo.InvariantCulture, "{0:0.0}{1}, {2:0.0}{3}",
        Math.Abs(NorthSouth), NorthSouth < 0 ? "S" : "N", Math.Abs(EastWest), EastWest < 0 ? "W" : "E");
    }
  }

  // Event arguments of the events that PluginCore has handlers for but does not hook up.
  public class LogoffEventArgs : EventArgs { }
  public class SpellCastEventArgs : EventArgs { }
  public class ChangeEnchantmentsEventArgs : EventArgs { }
  public class ChangeFellowshipEventArgs : EventArgs { }
  public class ChangePlayerEventArgs : EventArgs { }
  public class ChangePortalModeEventArgs : EventArgs { }
  public class SettingsEventArgs : EventArgs { }
  public class ChangeShortcutEventArgs : EventArgs { }
  public class ChangeSpellbarEventArgs : EventArgs { }
  public class ChangeVitalEventArgs : EventArgs { }
  public class ChangeExperienceEventArgs : EventArgs { }
  public class DeathEventArgs : EventArgs { }
  public class LoginEventArgs : EventArgs { }
  public class SpellbookEventArgs : EventArgs { }
  public class StatusMessageEventArgs : EventArgs { }
  public class AcceptTradeEventArgs : EventArgs { }
  public class AddTradeItemEventArgs : EventArgs { }
  public class ApproachVendorEventArgs : EventArgs { }
  public class ChangeObjectEventArgs : EventArgs { }
  public class CreateObjectEventArgs : EventArgs { }
  public class DeclineTradeEventArgs : EventArgs { }
  public class EndTradeEventArgs : EventArgs { }
  public class EnterTradeEventArgs : EventArgs { }
  public class FailToAddTradeItemEventArgs : EventArgs { }
  public class MoveObjectEventArgs : EventArgs { }
  public class ReleaseObjectEventArgs : EventArgs { }
  public class ResetTradeEventArgs : EventArgs { }
}
