/*
 * Loads the stored settings, applies their language, then runs a WPF application whose main window
 * is a new CaptureWindow.
 */
using System;

namespace WelsaTec.Capture
{
    public static class Program
    {
        [STAThread]
        public static void Main()
        {
            SettingsStore.Load();
            Localizer.SetLanguage(SettingsStore.Current.Language);
            new System.Windows.Application().Run(new CaptureWindow());
        }
    }
}
