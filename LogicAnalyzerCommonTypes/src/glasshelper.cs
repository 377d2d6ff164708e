/*
 * Makes a WPF window's whole client area show the desktop glass frame through the Desktop Window
 * Manager in dwmapi.dll, and undoes it later. EnableGlass stores the window's background brush and
 * composition background color in static fields, makes both transparent and extends the frame;
 * DisableGlass writes the stored values back and shrinks the frame to zero. Both first check
 * GlassAvailible and need a window that already has a handle.
 */
using System;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Runtime.InteropServices;

namespace Logic
{
    public class GlassHelper
    {
        /// <summary>
        /// Matches the native margin layout the DWM call expects; the constructor truncates each
        /// Thickness side toward zero, so 1.7 becomes 1 and -1 stays -1.
        /// </summary>
        private struct MARGINS
        {
            public int Left;
            public int Right;
            public int Top;
            public int Bottom;

            public MARGINS(Thickness t)
            {
                Left = (int)t.Left;
                Right = (int)t.Right;
                Top = (int)t.Top;
                Bottom = (int)t.Bottom;
            }
        }

        /// <summary>
        /// These hold one saved state for all windows, so DisableGlass restores whatever the most
        /// recent EnableGlass call stored.
        /// </summary>
        private static Brush windowBackground;
        private static Color windowColor;

        /// <summary>
        /// With PreserveSig false, a failing HRESULT is thrown as an exception instead of being
        /// returned.
        /// </summary>
        [DllImport("dwmapi.dll", PreserveSig = false)]
        private static extern void DwmExtendFrameIntoClientArea(IntPtr hwnd, ref MARGINS margins);

        [DllImport("dwmapi.dll", PreserveSig = false)]
        private static extern bool DwmIsCompositionEnabled();

        /// <summary>
        /// Checks if glass is availible on this operating system.
        /// </summary>
        /// <returns>true if composition is enabled.</returns>
        public static bool GlassAvailible()
        {
            // check os version.
            if (Environment.OSVersion.Version.Major < 6)
                return false;

            // check composition is enabled.
            if (!DwmIsCompositionEnabled())
                return false;

            return true;
        }

        public static void EnableGlass(Window window)
        {
            // check availible.
            if (!GlassAvailible())
                throw new Exception();

            // get hwnd.
            var hwnd = new WindowInteropHelper(window).Handle;
            if (hwnd == IntPtr.Zero)
                throw new InvalidOperationException("The Window must be shown before extending glass.");

            // set window properties.
            windowBackground = window.Background;
            windowColor = HwndSource.FromHwnd(hwnd).CompositionTarget.BackgroundColor;
            window.Background = Brushes.Transparent;
            // Both the WPF background and the composition background must be transparent, or they
            // are painted over the glass.
            HwndSource.FromHwnd(hwnd).CompositionTarget.BackgroundColor = Colors.Transparent;

            // glass frame.
            MARGINS margins = new MARGINS(new Thickness(-1));
            // Negative margins extend the frame over the entire client area.
            DwmExtendFrameIntoClientArea(hwnd, ref margins);
        }

        public static void DisableGlass(Window window)
        {
            // check availible.
            if (!GlassAvailible())
                throw new Exception();

            // get hwnd.
            var hwnd = new WindowInteropHelper(window).Handle;
            if (hwnd == IntPtr.Zero)
                throw new Exception();

            // restore window properties.
            window.Background = windowBackground;
            HwndSource.FromHwnd(hwnd).CompositionTarget.BackgroundColor = windowColor;

            // unglass frame.
            MARGINS margins = new MARGINS(new Thickness(0));
            // Zero margins leave only the normal non-client frame.
            DwmExtendFrameIntoClientArea(hwnd, ref margins);
        }
    }
}
