using System;
using System.Windows;

namespace SchoolBellSystem
{
    public static class ScreenFitHelper
    {
        /// <summary>
        /// Ensures a child dialog window fits entirely within the monitor's usable work area
        /// (taskbar excluded), caps its maximum size, and clamps its position and size
        /// inside the work area once it has loaded.
        /// </summary>
        public static void FitDialogToScreen(Window win, double idealWidth, double idealHeight)
        {
            if (win == null) return;

            // Screen work area excludes taskbar and screen edges
            var workArea = SystemParameters.WorkArea;

            // Safety margins for high DPI / window borders
            double maxW = Math.Max(320, workArea.Width - 16);
            // The 320 and 260 floors apply even when the work area is smaller than that.
            double maxH = Math.Max(260, workArea.Height - 16);

            // Set initial size and max bounds
            win.Width = Math.Min(idealWidth, maxW);
            // Example: a 1366×728 work area with an ideal size of 900×800 gives 900×712.
            win.Height = Math.Min(idealHeight, maxH);
            // The minimum never exceeds the starting size, because it is capped by both the ideal
            // size and the same cap used for Width and Height.
            win.MinWidth = Math.Min(Math.Min(420, idealWidth), maxW);
            win.MinHeight = Math.Min(Math.Min(300, idealHeight), maxH);

            win.MaxWidth = workArea.Width;
            win.MaxHeight = workArea.Height;
            win.ResizeMode = ResizeMode.CanResize;

            // Register dynamic clamp loader validator
            win.Loaded += (s, e) =>
            {
                // Runs after load, once WPF has placed the window, so the check sees real
                // coordinates.
                ClampWindowInsideWorkArea(win);
            };
        }

        /// <summary>
        /// Guarantees the window's boundaries strictly fit inside the monitor's usable work area.
        /// </summary>
        public static void ClampWindowInsideWorkArea(Window win)
        {
            // Maximized windows are left to the system.
            if (win == null || win.WindowState == WindowState.Maximized) return;

            try
            {
                var workArea = SystemParameters.WorkArea;

                // Cap size if taller or wider than screen
                if (win.Width > workArea.Width) win.Width = Math.Max(320, workArea.Width - 12);
                if (win.Height > workArea.Height) win.Height = Math.Max(260, workArea.Height - 12);

                // Shift left coordinate bounds
                if (win.Left < workArea.Left) win.Left = workArea.Left + 4;
                if (win.Top < workArea.Top) win.Top = workArea.Top + 4;

                // Size is capped before these shifts, so they use the final size. Math.Max keeps
                // the left edge on screen when both edges cannot fit. Example: right edge 1366,
                // width 900, Left 600 gives Left 462.
                if (win.Left + win.Width > workArea.Right) win.Left = Math.Max(workArea.Left, workArea.Right - win.Width - 4);
                if (win.Top + win.Height > workArea.Bottom) win.Top = Math.Max(workArea.Top, workArea.Bottom - win.Height - 4);
            }
            catch { }
        }
    }
}
