namespace Screenr {
  using System.IO;
  using Decal.Adapter.Wrappers;
  using Microsoft.DirectX.Direct3D;

  public static class ScreenshotDX {
    /// <summary>
    /// Saves the back buffer of the client's Direct3D device
    /// </summary>
    public static void TakeScreenshot(string filename, DecalWrapper decal, ImageFileFormat format) {
      Directory.CreateDirectory(Path.GetDirectoryName(filename));
      using (Surface backBuffer = decal.Direct3DDevice.GetBackBuffer(0, 0, BackBufferType.Mono)) {
        SurfaceLoader.Save(filename, format, backBuffer);
      }
    }
  }
}
