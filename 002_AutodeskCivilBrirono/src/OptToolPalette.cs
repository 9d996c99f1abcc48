using System;

namespace Autodesk.Civil.Brirono
{
    /// <summary>
    /// The host's tool palette holding the grading tools (the *Tool classes).
    /// </summary>
    public static class OptToolPalette
    {
        private static bool visible = false;

        public static event EventHandler VisibilityChanged;

        public static bool Visible
        {
            get
            {
                return visible;
            }
            private set
            {
                if (visible != value)
                {
                    visible = value;
                    VisibilityChanged?.Invoke(null, EventArgs.Empty);
                }
            }
        }

        public static void Show()
        {
            Visible = true;
        }

        public static void Hide()
        {
            Visible = false;
        }
    }
}
