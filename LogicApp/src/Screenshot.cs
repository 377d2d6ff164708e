/*
 * Captures a region of the desktop as a bitmap, then puts it on the clipboard or saves it as a PNG
 * or JPEG file. Click must run first: it copies screen pixels through GDI into a GDI+ bitmap and a
 * WPF bitmap source, and both save methods throw until it has. The clipboard receives the GDI+
 * bitmap, while Save encodes the WPF copy.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media.Imaging;
using System.IO;

namespace Logic
{
class Screenshot
{
    [DllImport("gdi32.dll")]
    static extern bool BitBlt(IntPtr hdcDest, int xDest, int yDest, int wDest,
       int hDest, IntPtr hdcSource, int xSrc, int ySrc, System.Drawing.CopyPixelOperation rop);
    [DllImport("user32.dll")]
    static extern bool ReleaseDC(IntPtr hWnd, IntPtr hDc);
    [DllImport("gdi32.dll")]
    static extern IntPtr DeleteDC(IntPtr hDc);
    [DllImport("gdi32.dll")]
    static extern IntPtr DeleteObject(IntPtr hDc);
    [DllImport("gdi32.dll")]
    static extern IntPtr CreateCompatibleBitmap(IntPtr hdc, int nWidth, int nHeight);
    [DllImport("gdi32.dll")]
    static extern IntPtr CreateCompatibleDC(IntPtr hdc);
    [DllImport("gdi32.dll")]
    static extern IntPtr SelectObject(IntPtr hdc, IntPtr bmp);
    [DllImport("user32.dll")]
    public static extern IntPtr GetDesktopWindow();
    [DllImport("user32.dll")]
    public static extern IntPtr GetWindowDC(IntPtr ptr);

    Window window;
    BitmapSource bitmapSource;
    Bitmap bitmap;

    public Screenshot(Window windowToCapture)
    {
        window = windowToCapture;
    }

    public void SaveToClipboard()
    {
        if (bitmapSource == null)
            throw new Exception();
        Clipboard.SetDataObject(bitmap);
    }

    public void Save(string fileNameWithExtension)
    {
        if (bitmapSource == null)
            throw new Exception();

        BitmapEncoder encoder;
        // The extension check ignores case, so .PNG works. Any other extension, including .jpeg,
        // throws before the file is touched.
        if (fileNameWithExtension.ToLower().EndsWith(".png"))
            encoder = new PngBitmapEncoder();
        else if (fileNameWithExtension.ToLower().EndsWith(".jpg"))
            encoder = new JpegBitmapEncoder();
        else
            throw new Exception();

        encoder.Frames.Add(BitmapFrame.Create(bitmapSource));
        if(File.Exists(fileNameWithExtension))
            File.Delete(fileNameWithExtension);
        using (Stream fs = File.Create(fileNameWithExtension))
        {
            encoder.Save(fs);
        }
    }

    public void Click(Rect crop)
    {
        // With no crop, the capture uses the window's size and screen position. A crop with zero
        // width or height counts as no crop, so a 0 by 300 rectangle captures the whole window.
        int width = (int)window.Width;
        int height = (int)window.Height;

        if (crop.Width != 0 && crop.Height != 0)
        {
            width = (int)crop.Width;
            height = (int)crop.Height;
        }

        System.Drawing.Size size = new System.Drawing.Size(width, height);
        IntPtr intPtrDesktopWindow = GetDesktopWindow();
        // The copy comes from the desktop's device context, so it holds whatever is on screen in
        // that area, including anything lying over the window.
        IntPtr intPtrDevCont_1 = GetWindowDC(intPtrDesktopWindow);
        IntPtr intPtrDevCont_2 = CreateCompatibleDC(intPtrDevCont_1);
        IntPtr intPtrBmp = CreateCompatibleBitmap(intPtrDevCont_1, size.Width, size.Height);
        IntPtr intPtrOldBmp = SelectObject(intPtrDevCont_2, intPtrBmp);
        //Get a screenshot of the window
        if (crop.Width != 0 && crop.Height != 0)
        {
            // The crop's Left and Top are used directly as desktop pixel offsets, so the crop must
            // already be in screen coordinates.
            BitBlt(intPtrDevCont_2, 0, 0, size.Width, size.Height, intPtrDevCont_1, (int)crop.Left, (int)crop.Top, CopyPixelOperation.SourceCopy);
        }
        else
        {
            BitBlt(intPtrDevCont_2, 0, 0, size.Width, size.Height, intPtrDevCont_1, (int)window.Left, (int)window.Top, CopyPixelOperation.SourceCopy);
        }
        bitmap = System.Drawing.Image.FromHbitmap(intPtrBmp);
        // The memory DC gets its original bitmap back before the captured bitmap is deleted, and
        // then both DCs are freed.
        SelectObject(intPtrDevCont_2, intPtrOldBmp);
        DeleteObject(intPtrBmp);
        DeleteDC(intPtrDevCont_2);
        ReleaseDC(intPtrDesktopWindow, intPtrDevCont_1);
        // A second GDI handle is taken from the GDI+ bitmap only to build the WPF source, and it
        // is deleted as soon as that source exists.
        IntPtr intPtrCopyBmp = bitmap.GetHbitmap();
        bitmapSource = System.Windows.Interop.Imaging.CreateBitmapSourceFromHBitmap(
            intPtrCopyBmp,
            IntPtr.Zero,
            Int32Rect.Empty,
            BitmapSizeOptions.FromEmptyOptions());
        DeleteObject(intPtrCopyBmp);
    }
}
}
