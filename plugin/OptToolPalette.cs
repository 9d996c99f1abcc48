using System;
using Autodesk.AutoCAD.ApplicationServices;

namespace Autodesk.Civil.Brirono
{
    /// <summary>
    /// The host's tool palettes holding the grading tools (the *Tool classes): shown and hidden with
    /// the host's commands, visible as the host's TPSTATE tells.
    /// </summary>
    public static class OptToolPalette
    {
        private const string TPSTATE = "TPSTATE";

        static OptToolPalette()
        {
            Application.SystemVariableChanged += (sender, e) =>
            {
                if (string.Equals(e.Name, TPSTATE, StringComparison.OrdinalIgnoreCase))
                {
                    VisibilityChanged?.Invoke(null, EventArgs.Empty);
                }
            };
        }

        public static event EventHandler VisibilityChanged;

        public static bool Visible
        {
            get
            {
                return Convert.ToInt32(Application.GetSystemVariable(TPSTATE)) == 1;
            }
        }

        public static void Show()
        {
            Execute("_.TOOLPALETTES ");
        }

        public static void Hide()
        {
            Execute("_.TOOLPALETTESCLOSE ");
        }

        private static void Execute(string command)
        {
            Application.DocumentManager.MdiActiveDocument?.SendStringToExecute(command, true, false, false);
        }
    }
}
