// Stand-in for the Decal host inside the game client: it opens a client window, loads the plug-in marked
// [FriendlyName] from the given assembly and starts it, then takes typed commands for what the game and
// the player do (see README.md). Tests load the plug-in through the same class.
namespace Decal.Adapter {
  using System;
  using System.Collections.Concurrent;
  using System.Drawing;
  using System.Globalization;
  using System.Linq;
  using System.Reflection;
  using System.Threading;
  using System.Windows.Forms;
  using Decal.Adapter.Wrappers;
  using MyClasses.MetaViewWrappers;

  public class DecalHost {
    private const int CharacterId = 0x50000001;
    private CoreManager core = new CoreManager();
    private WorldObject character = new WorldObject(CharacterId);
    private PluginHost host;
    private string shown;

    public DecalHost(string assemblyFile) {
      Window = new Form { Text = "client", FormBorderStyle = FormBorderStyle.None, ClientSize = new Size(480, 320), StartPosition = FormStartPosition.Manual, Location = Point.Empty, BackColor = Color.FromArgb(20, 40, 90) };
      Window.Paint += (sender, e) => Draw(e.Graphics);
      Window.Show();
      core.WorldFilter.Add(character);
      host = new PluginHost(new DecalWrapper(Window));
      var type = Assembly.LoadFrom(assemblyFile).GetTypes().First(t => t.IsDefined(typeof(FriendlyNameAttribute), false));
      FriendlyName = type.GetCustomAttribute<FriendlyNameAttribute>().Name;
      Plugin = (PluginBase)Activator.CreateInstance(type);
      Plugin.Start(host, core, System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(assemblyFile)));
      Wait(100);
    }

    public Form Window { get; private set; }
    public string FriendlyName { get; private set; }
    public PluginBase Plugin { get; private set; }
    public MyClasses.MetaViewWrappers.View View { get { return (MyClasses.MetaViewWrappers.View)host.Views.FirstOrDefault(); } }

    private string Status {
      get {
        var who = core.CharacterFilter;
        var view = View != null && View.Visible ? "\n" + View.Title + " view open" : "";
        return string.Format("{0} on {1}\n{2}\n{3:HH:mm:ss.f}{4}", who.Name, who.Server, character.Position, DateTime.Now, view);
      }
    }

    private void Draw(Graphics graphics) {
      shown = Status;
      using (var font = new Font(FontFamily.GenericSansSerif, 16)) { graphics.DrawString(shown, font, Brushes.White, 10, 10); }
      if (View != null && View.Visible) {
        graphics.FillRectangle(Brushes.LightGray, 300, 10, 170, 300);
        graphics.DrawString(View.Title, Window.Font, Brushes.Black, 305, 15);
      }
    }

    public void Login(string account, string name, string server) {
      core.CharacterFilter.AccountName = account;
      core.CharacterFilter.Name = name;
      core.CharacterFilter.Server = server;
      core.CharacterFilter.Id = CharacterId;
      core.CharacterFilter.RaiseLoginComplete();
    }

    public void Move(double northSouth, double eastWest) { character.Position = new CoordsObject(northSouth, eastWest); }
    public void Chat(string text, int color) {
      Wait(0); // the client shows where the character is before the line arrives
      core.RaiseChat(text, color);
    }
    public void Logoff() { core.CharacterFilter.RaiseLogoff(); }
    public void Click(string control) { ((PushButton)View[control]).Raise(); }

    public void Select(string control, int index) {
      var choice = (Choice)View[control];
      choice.Selected = index;
      choice.Raise();
    }

    public void Check(string control, bool value) {
      var checkbox = (Checkbox)View[control];
      checkbox.Checked = value;
      checkbox.Raise();
    }

    public void Type(string control, string text) {
      var edit = (Edit)View[control];
      edit.Text = text;
      edit.Raise();
    }

    /// <summary>Lets the time pass on the window's thread, so the plug-in's timers tick.</summary>
    public void Wait(int milliseconds) {
      var end = DateTime.Now.AddMilliseconds(milliseconds);
      do {
        if (Status != shown) { Window.Invalidate(); }
        Application.DoEvents();
        Thread.Sleep(5);
      } while (DateTime.Now < end);
    }

    public void Quit() {
      Plugin.Stop();
      Window.Dispose();
    }

    private void Do(string line) {
      var words = line.Trim().Split(new[] { ' ' }, 3);
      var rest = words.Length > 2 ? words[2] : "";
      switch (words[0]) {
        case "login": Login(words[1], rest.Split(' ')[0], rest.Split(' ')[1]); break;
        case "move": Move(double.Parse(words[1], CultureInfo.InvariantCulture), double.Parse(rest, CultureInfo.InvariantCulture)); break;
        case "chat": Chat(rest, int.Parse(words[1])); break;
        case "click": Click(words[1]); break;
        case "select": Select(words[1], int.Parse(rest)); break;
        case "check": Check(words[1], bool.Parse(rest)); break;
        case "type": Type(words[1], rest); break;
        case "wait": Wait(int.Parse(words[1])); break;
        case "logoff": Logoff(); break;
        case "show":
          Console.WriteLine("view {0} visible: {1}", View.Title, View.Visible ? "true" : "false");
          foreach (var control in View.Controls.Values) { Console.WriteLine("{0}: {1}", control.Name, control.Value); }
          break;
        case "": break;
        default: throw new ArgumentException("unknown command " + words[0]);
      }
    }

    [STAThread]
    public static int Main(string[] args) {
      var decal = new DecalHost(args[0]);
      Console.WriteLine("loaded " + decal.FriendlyName);
      var lines = new BlockingCollection<string>();
      new Thread(() => {
        string read;
        while ((read = Console.ReadLine()) != null) { lines.Add(read); }
        lines.CompleteAdding();
      }) { IsBackground = true }.Start();
      string line;
      while (!lines.IsCompleted) {
        if (!lines.TryTake(out line)) { decal.Wait(10); }
        else if (line.Trim() == "quit") { break; }
        else {
          try { decal.Do(line); }
          catch (Exception ex) { Console.WriteLine("error: " + ex.Message); }
        }
      }
      decal.Quit();
      return 0;
    }
  }
}
