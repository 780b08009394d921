/*
 * Backs the About window: it exposes the application version and a font chosen by platform, and
 * opens links by starting an external process suited to the operating system. On Linux the launch
 * goes through a helper that ignores a missing launcher program.
 */
using Avalonia.Media;
using System.Runtime.InteropServices;

namespace ZalbeVik.ViewModels
{
    public class AboutWindowViewModel : Reactive.ViewModel
    {
        #region Methods

        /// <summary>
        /// Windows hands the URL to the shell, macOS runs open with the URL as argument, and any
        /// other non-Linux system runs open with no argument.
        /// </summary>
        public void OpenBrowser(string url)
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                // Does not wait for the launcher to exit; a null url becomes an empty argument.
                ShellExec("xdg-open", url ?? string.Empty, false);
            }
            else
            {
                var psi = new System.Diagnostics.ProcessStartInfo
                {
                    FileName = RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? url : "open",
                    Arguments = RuntimeInformation.IsOSPlatform(OSPlatform.OSX) ? $"{url}" : "",
                    CreateNoWindow = true,
                    UseShellExecute = RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
                };
                // Disposing the Process object here only releases the handle; the started program
                // keeps running.
                using var _ = System.Diagnostics.Process.Start(psi);
            }
        }

        private void ShellExec(string fileName, string argument, bool waitForExit = true)
        {
            var psi = new System.Diagnostics.ProcessStartInfo()
            {
                FileName = fileName,
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden
            };
            // ArgumentList passes the URL as one argument, with no quoting or shell parsing.
            psi.ArgumentList.Add(argument);

            try
            {
                using var p = System.Diagnostics.Process.Start(psi);

                if (waitForExit)
                    p.WaitForExit();
            }
            catch (System.ComponentModel.Win32Exception)
            {
                // No xdg-open on this machine: the link does nothing rather than end the program.
            }
        }

        #endregion Methods

        #region Properties

        /// <summary>
        /// Версия приложения
        /// </summary>
        public string? ApplicationVersion { get; set; }

        /// <summary>
        /// Фонт для вывода сведений
        /// </summary>
        public FontFamily PresentationFont { get { return presentationFont; } }

        #endregion Properties 

        #region Constructor

        public AboutWindowViewModel()
        {
            // Chosen once per instance: Arial on Windows, Liberation Sans on every other system.
            string fontName = RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? "Arial" : "Liberation Sans";
            presentationFont = new FontFamily(fontName);
        }

        #endregion Constructor

        #region Private 

        private readonly FontFamily presentationFont;

        #endregion Private 
    }
}
