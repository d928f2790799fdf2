/*
 * Starts the Windows Forms editor: it makes the invariant culture the default thread culture,
 * enables visual styles and runs FontMappingTool until that form closes.
 */
using System;
using System.Globalization;
using System.Windows.Forms;

namespace FontMappingEditor
{
    internal static class Program
    {
        /// <summary>
        ///  Main Entry Point
        /// </summary>
        [STAThread]
        private static void Main()
        {
            CultureInfo.DefaultThreadCurrentCulture = CultureInfo.InvariantCulture;
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(defaultValue: false);
            Application.Run(new FontMappingTool());
        }
    }
}
