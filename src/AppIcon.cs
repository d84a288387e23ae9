using System;
using System.Drawing;
using System.Windows.Forms;

namespace HidTester
{
    /// <summary>
    /// Application icon, read from the embedded resource <c>HidTester.app.ico</c>.
    /// Null when the resource is missing or cannot be read.
    /// </summary>
    internal static class AppIcon
    {
        private static readonly Lazy<Icon> Loaded = new Lazy<Icon>(() =>
        {
            try
            {
                using (var s = typeof(AppIcon).Assembly.GetManifestResourceStream("HidTester.app.ico"))
                    return s == null ? null : new Icon(s);
            }
            catch
            {
                return null;
            }
        });

        public static Icon Value => Loaded.Value;

        public static void Apply(Form form)
        {
            if (Value != null)
                form.Icon = Value;
        }
    }
}
