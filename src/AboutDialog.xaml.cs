/*
 * Fills the about window's version label from the entry assembly's version when the dialog is
 * built.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace Koercitimeter {
    /// <summary>
    /// Interaction logic for AboutDialog.xaml
    /// </summary>
    public partial class AboutDialog : Window {
        public AboutDialog() {
            InitializeComponent();

            System.Reflection.Assembly asm = System.Reflection.Assembly.GetEntryAssembly();
            Version ver = asm.GetName().Version;

            // Minor is padded to two digits, so a minor number of 5 shows as 05.
            lblProgramVersion.Content = "v" + ver.Major + "." + ver.Minor.ToString("00");
        }
    }
}
