// Stand-in for Managed DirectX (Microsoft.DirectX.Direct3D): no renderer, the device's back buffer is the
// client window's current picture, and SurfaceLoader.Save writes it as a real PNG or JPEG.
namespace Microsoft.DirectX.Direct3D {
  using System;
  using System.Drawing;
  using System.Drawing.Imaging;
  using System.IO;
  using System.Windows.Forms;

  public enum ImageFileFormat { Jpg = 1, Png = 3 }
  public enum BackBufferType { Mono }

  public class Device {
    private Control window;
    internal Device(Control window) { this.window = window; }
    public Surface GetBackBuffer(int swapChain, int backBuffer, BackBufferType type) {
      var picture = new Bitmap(window.ClientSize.Width, window.ClientSize.Height);
      window.DrawToBitmap(picture, new Rectangle(Point.Empty, picture.Size));
      return new Surface(picture);
    }
  }

  public class Surface : IDisposable {
    internal Surface(Bitmap picture) { Picture = picture; }
    internal Bitmap Picture { get; private set; }
    public void Dispose() { Picture.Dispose(); }
  }

  public static class SurfaceLoader {
    public static void Save(string file, ImageFileFormat format, Surface surface) {
      using (var stream = new FileStream(file, FileMode.Create)) {
        surface.Picture.Save(stream, format == ImageFileFormat.Jpg ? ImageFormat.Jpeg : ImageFormat.Png);
      }
    }
  }
}
