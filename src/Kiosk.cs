/*
 * Minimizes the main form on Windows CE. The form first gets a dialog border with control,
 * minimize and maximize boxes, and is then minimized through the native ShowWindow call in
 * coredll.
 */
using System;
using System.Windows.Forms;
using System.Runtime.InteropServices;

namespace mtelnet
{
    public static class Kiosk
    {
        const int SW_HIDE = 0;
        const int SW_SHOWNORMAL = 1;
        const int SW_SHOWMINIMIZED = 2;
        const int SW_SHOWMAXIMIZED = 3;
        const int SW_SHOWNOACTIVATE = 4;
        const int SW_SHOW = 5;
        const int SW_MINIMIZE = 6;
        const int SW_SHOWMINNOACTIVATE = 7;
        const int SW_SHOWNA = 8;
        const int SW_RESTORE = 9;


        const int GW_HWNDNEXT = 2;
        const int GW_HWNDPREV = 3;

        [DllImport("coredll.dll", CharSet = CharSet.Auto)]
        static extern bool ShowWindow(IntPtr hwnd, int nCmdShow);

        public static void Minimize(Form1 form)
        {
            form.FormBorderStyle = FormBorderStyle.FixedDialog;
            form.WindowState = FormWindowState.Normal;
            form.ControlBox = true;
            form.MinimizeBox = true;
            form.MaximizeBox = true;
            // ShowWindow is called with SW_MINIMIZE (6) on the form's native handle, only after
            // the border and box settings above are applied.
            ShowWindow(form.Handle, SW_MINIMIZE);
        }
    }
}
