using System;
using System.Windows.Forms;

namespace YL2200ConfiguratorV11
{
    internal static class Program
    {
        [STAThread]
        private static void Main()
        {
            Application.EnableVisualStyles();
            Application.Run(new HtmlStyleChipSelectForm());
        }
    }
}
