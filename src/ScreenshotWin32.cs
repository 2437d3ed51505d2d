namespace Screenr {
  using System;
  using System.Drawing;
  using System.Drawing.Imaging;
  using System.IO;
  using System.Runtime.InteropServices;

  public static class ScreenshotWin32 {
    [StructLayout(LayoutKind.Sequential)]
    private struct RECT {
      public int Left, Top, Right, Bottom;
    }

    [DllImport("user32.dll")]
    private static extern bool GetWindowRect(IntPtr hwnd, out RECT rect);

    /// <summary>
    /// Captures the window as it is on screen
    /// </summary>
    public static void TakeScreenshot(string filename, IntPtr hwnd, ImageFormat format) {
      RECT rect;
      GetWindowRect(hwnd, out rect);
      using (var image = new Bitmap(rect.Right - rect.Left, rect.Bottom - rect.Top)) {
        using (var graphics = Graphics.FromImage(image)) {
          graphics.CopyFromScreen(rect.Left, rect.Top, 0, 0, image.Size);
        }
        Directory.CreateDirectory(Path.GetDirectoryName(filename));
        // Saved through a stream: Image.Save(string) opens the path natively, where MONO_IOMAP does not reach.
        using (var stream = new FileStream(filename, FileMode.Create)) {
          image.Save(stream, format);
        }
      }
    }
  }
}
