/*
 * Fills the about window's text from the assembly's informational version attribute, the runtime's
 * CLR version and the process bitness.
 */
using System;
using System.Reflection;
using System.Windows;

namespace ModelViewer
{
    public partial class AboutWindow : Window
    {
        public AboutWindow()
        {
            InitializeComponent();

            var version = (AssemblyInformationalVersionAttribute)typeof(AboutWindow).Assembly.GetCustomAttribute(
                typeof(AssemblyInformationalVersionAttribute))!;
            VersionText.Text = "Version " + version.InformationalVersion;
            // IntPtr.Size is the pointer width in bytes, so 8 bytes shows as "64-bit" and 4 bytes
            // as "32-bit".
            RenderingText.Text = "WPF Viewport3D on .NET 10\n"
                + "CLR " + Environment.Version + " · " + (IntPtr.Size * 8) + "-bit";
        }
    }
}
