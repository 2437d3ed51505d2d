// Stand-in for MyClasses.MetaViewWrappers, the view wrapper: it builds one control per named control of a
// view XML resource in Decal's format. Values set from code raise no event; stubs/Host.cs raises them.
namespace MyClasses.MetaViewWrappers {
  using System;
  using System.Collections.Generic;
  using System.Reflection;
  using System.Runtime.CompilerServices;
  using System.Xml;
  using Decal.Adapter.Wrappers;

  public interface IControl { string Name { get; } }
  public interface IStaticText : IControl { string Text { get; set; } }
  public interface INotebook : IControl { }
  public interface IButton : IControl { event EventHandler Hit; }
  public interface ITextBox : IControl { string Text { get; set; } event EventHandler End; }
  public interface ICheckBox : IControl { bool Checked { get; set; } event EventHandler Change; }
  public interface ICombo : IControl { int Selected { get; set; } event EventHandler Change; }

  public interface IView : IDisposable {
    IControl this[string name] { get; }
    bool Visible { get; set; }
  }

  public static class ViewSystemSelector {
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static IView CreateViewResource(PluginHost host, string resource) {
      var xml = new XmlDocument();
      using (var stream = Assembly.GetCallingAssembly().GetManifestResourceStream(resource)) { xml.Load(stream); }
      var view = new View(host, xml.DocumentElement);
      host.Views.Add(view);
      return view;
    }
  }

  public class View : IView {
    private PluginHost host;
    internal View(PluginHost host, XmlElement root) {
      this.host = host;
      Title = root.GetAttribute("title");
      foreach (XmlElement node in root.SelectNodes("//control[@name]")) {
        var control = (ViewControl)Activator.CreateInstance(Type.GetType(GetType().Namespace + "." + node.GetAttribute("progid").Replace("DecalControls.", "")));
        control.Load(node);
        Controls.Add(control.Name, control);
      }
    }
    public string Title { get; private set; }
    public bool Visible { get; set; } = true;
    public Dictionary<string, ViewControl> Controls { get; } = new Dictionary<string, ViewControl>();
    public IControl this[string name] {
      get {
        ViewControl control;
        if (!Controls.TryGetValue(name, out control)) { throw new KeyNotFoundException("no control " + name); }
        return control;
      }
    }
    public void Dispose() { host.Views.Remove(this); }
  }

  public abstract class ViewControl : IControl {
    protected EventHandler handlers;
    public string Name { get; private set; }
    public string Text { get; set; }
    public virtual string Value { get { return Text; } }
    internal virtual void Load(XmlElement node) {
      Name = node.GetAttribute("name");
      Text = node.GetAttribute("text");
    }
    /// <summary>The player's action on the control.</summary>
    public void Raise() { handlers?.Invoke(this, EventArgs.Empty); }
  }

  public class StaticText : ViewControl, IStaticText { }
  public class Notebook : ViewControl, INotebook { }

  public class PushButton : ViewControl, IButton {
    public event EventHandler Hit { add { handlers += value; } remove { handlers -= value; } }
  }

  public class Edit : ViewControl, ITextBox {
    public event EventHandler End { add { handlers += value; } remove { handlers -= value; } }
  }

  public class Checkbox : ViewControl, ICheckBox {
    public bool Checked { get; set; }
    public override string Value { get { return Checked ? "true" : "false"; } }
    public event EventHandler Change { add { handlers += value; } remove { handlers -= value; } }
    internal override void Load(XmlElement node) {
      base.Load(node);
      Checked = node.GetAttribute("checked") == "true";
    }
  }

  public class Choice : ViewControl, ICombo {
    public List<string> Options { get; } = new List<string>();
    public int Selected { get; set; } = -1;
    public override string Value { get { return Selected >= 0 && Selected < Options.Count ? Selected + " " + Options[Selected] : Selected.ToString(); } }
    public event EventHandler Change { add { handlers += value; } remove { handlers -= value; } }
    internal override void Load(XmlElement node) {
      base.Load(node);
      foreach (XmlElement option in node.SelectNodes("option")) { Options.Add(option.GetAttribute("text")); }
    }
  }
}
