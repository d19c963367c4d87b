using System;
using System.Drawing;
using System.Windows.Forms;

namespace WelsaTec.Capture
{
    /// <summary>
    /// Edits the settings the main window does not show. SettingsStore.Current changes only on OK,
    /// and the caller saves.
    /// </summary>
    public sealed class OptionsForm : Form
    {
        /// <summary>
        /// These are the stored values, and the index links them to the labels both ways. The
        /// labels at hotkeyLabels must keep this order, with the last entry stored as "Disabled"
        /// under a localized label.
        /// </summary>
        private static readonly string[] Hotkeys = new string[] { "Print Screen", "Alt+Print Screen", "Ctrl+Print Screen", "Shift+Print Screen", "Disabled" };
        /// <summary>
        /// Stored values, in the same order as the audio labels.
        /// </summary>
        private static readonly string[] AudioSources = new string[] { "None", "System", "Microphone" };
        private readonly TableLayoutPanel table = new TableLayoutPanel();
        private readonly NumericUpDown fixedWidth, fixedHeight, jpegQuality, gifSeconds, gifFramesPerSecond, mp4Seconds, mp4FramesPerSecond, scrollFrames;
        private readonly TextBox fileNameTemplate;
        private readonly ComboBox theme, audioSource, regionHotkey, activeWindowHotkey;

        public OptionsForm()
        {
            AppSettings settings = SettingsStore.Current;
            // High contrast forces the dark palette whatever the setting says.
            bool dark = settings.DarkTheme || SystemInformation.HighContrast;
            Text = Localizer.T("options") + " — " + Localizer.T("app");
            AccessibleName = Text;
            AccessibleRole = AccessibleRole.Dialog;
            BackColor = dark ? Color.FromArgb(30, 35, 45) : Color.White;
            ForeColor = dark ? Color.FromArgb(240, 244, 250) : Color.FromArgb(31, 45, 72);
            Font = new Font("Segoe UI", 12);
            // The dialog sizes itself to its rows and scales with the display DPI.
            AutoScaleMode = AutoScaleMode.Dpi;
            AutoSize = true; AutoSizeMode = AutoSizeMode.GrowAndShrink;
            FormBorderStyle = FormBorderStyle.FixedDialog; MinimizeBox = false; MaximizeBox = false; ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            // Every row is placed at table.RowCount, which is then incremented, so rows stack in
            // the order they are added.
            table.ColumnCount = 2; table.AutoSize = true; table.Dock = DockStyle.Fill; table.Padding = new Padding(14, 10, 14, 10);

            // The ranges are the ones SettingsStore.Load clamps to.
            AddHeading("fixed_size");
            fixedWidth = AddNumber("fixed_size", "width", 32, 16384, settings.FixedWidth);
            fixedHeight = AddNumber("fixed_size", "height", 32, 16384, settings.FixedHeight);
            jpegQuality = AddNumber(null, "quality", 1, 100, settings.JpegQuality);
            fileNameTemplate = (TextBox)AddRow(null, "name_template", new TextBox { Text = settings.FileNameTemplate, Width = 320 });
            theme = AddChoice(null, "theme", new string[] { Localizer.T("light"), Localizer.T("dark") }, settings.DarkTheme ? 1 : 0);
            AddHeading("record_gif");
            gifSeconds = AddNumber("record_gif", "duration", 1, 60, settings.GifSeconds);
            gifFramesPerSecond = AddNumber("record_gif", "frame_rate", 2, 12, settings.GifFramesPerSecond);
            AddHeading("record_mp4");
            mp4Seconds = AddNumber("record_mp4", "duration", 1, 1800, settings.Mp4Seconds);
            mp4FramesPerSecond = AddNumber("record_mp4", "frame_rate", 2, 30, settings.Mp4FramesPerSecond);
            // An unknown stored source gives index -1: nothing is selected and Apply keeps the
            // stored value.
            audioSource = AddChoice("record_mp4", "audio_source", new string[] { Localizer.T("audio_none"), Localizer.T("audio_system"), Localizer.T("audio_microphone") }, Array.IndexOf(AudioSources, settings.AudioSource));
            scrollFrames = AddNumber(null, "scroll_frames", 30, 100, settings.MaximumScrollFrames);
            string[] hotkeyLabels = new string[] { Hotkeys[0], Hotkeys[1], Hotkeys[2], Hotkeys[3], Localizer.T("disabled") };
            // A blank hotkey counts as disabled, as in the main window. A value outside the list
            // leaves the choice empty and is kept unless another is chosen.
            regionHotkey = AddChoice(null, "region_hotkey", hotkeyLabels, Array.IndexOf(Hotkeys, string.IsNullOrWhiteSpace(settings.RegionHotkey) ? "Disabled" : settings.RegionHotkey));
            activeWindowHotkey = AddChoice(null, "active_hotkey", hotkeyLabels, Array.IndexOf(Hotkeys, string.IsNullOrWhiteSpace(settings.ActiveWindowHotkey) ? "Disabled" : settings.ActiveWindowHotkey));

            FlowLayoutPanel buttons = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, AutoSize = true, Dock = DockStyle.Fill, Margin = new Padding(0, 12, 0, 0) };
            Button ok = new Button { Text = Localizer.T("ok"), AccessibleName = Localizer.T("ok"), DialogResult = DialogResult.OK, AutoSize = true, MinimumSize = new Size(90, 40) };
            Button cancel = new Button { Text = Localizer.T("cancel"), AccessibleName = Localizer.T("cancel"), DialogResult = DialogResult.Cancel, AutoSize = true, MinimumSize = new Size(90, 40) };
            // Apply runs on Click before the OK result closes the dialog. Cancel never touches the
            // settings.
            ok.Click += new EventHandler(Apply);
            // With right-to-left flow, the first control added sits at the right, so Cancel ends
            // up right of OK.
            buttons.Controls.Add(cancel); buttons.Controls.Add(ok);
            table.Controls.Add(buttons, 0, table.RowCount); table.SetColumnSpan(buttons, 2); table.RowCount++;
            // Enter accepts and Escape cancels.
            AcceptButton = ok; CancelButton = cancel;
            Controls.Add(table);
        }

        /// <summary>
        /// Writes straight into the shared settings object. A choice with no selection leaves its
        /// setting unchanged.
        /// </summary>
        private void Apply(object sender, EventArgs e)
        {
            AppSettings settings = SettingsStore.Current;
            settings.FixedWidth = (int)fixedWidth.Value; settings.FixedHeight = (int)fixedHeight.Value;
            settings.JpegQuality = (int)jpegQuality.Value; settings.FileNameTemplate = fileNameTemplate.Text;
            // Index 1 is the dark entry.
            settings.DarkTheme = theme.SelectedIndex == 1;
            settings.GifSeconds = (int)gifSeconds.Value; settings.GifFramesPerSecond = (int)gifFramesPerSecond.Value;
            settings.Mp4Seconds = (int)mp4Seconds.Value; settings.Mp4FramesPerSecond = (int)mp4FramesPerSecond.Value;
            if (audioSource.SelectedIndex >= 0) settings.AudioSource = AudioSources[audioSource.SelectedIndex];
            settings.MaximumScrollFrames = (int)scrollFrames.Value;
            if (regionHotkey.SelectedIndex >= 0) settings.RegionHotkey = Hotkeys[regionHotkey.SelectedIndex];
            if (activeWindowHotkey.SelectedIndex >= 0) settings.ActiveWindowHotkey = Hotkeys[activeWindowHotkey.SelectedIndex];
        }

        private void AddHeading(string key)
        {
            Label heading = new Label { Text = Localizer.T(key), AutoSize = true, Font = new Font("Segoe UI", 12, FontStyle.Bold), Margin = new Padding(0, 10, 0, 4) };
            table.Controls.Add(heading, 0, table.RowCount); table.SetColumnSpan(heading, 2); table.RowCount++;
        }

        /// <summary>
        /// Rows under a heading carry it in their AccessibleName, so the two durations and frame
        /// rates stay distinct for screen readers.
        /// </summary>
        private Control AddRow(string section, string key, Control control)
        {
            Label label = new Label { Text = Localizer.T(key), AutoSize = true, Anchor = AnchorStyles.Left, Margin = new Padding(0, 6, 12, 6) };
            control.AccessibleName = section == null ? Localizer.T(key) : Localizer.T(section) + " — " + Localizer.T(key);
            control.Anchor = AnchorStyles.Left; control.Margin = new Padding(0, 4, 0, 4);
            table.Controls.Add(label, 0, table.RowCount); table.Controls.Add(control, 1, table.RowCount); table.RowCount++;
            return control;
        }

        private NumericUpDown AddNumber(string section, string key, int minimum, int maximum, int value)
        {
            // The bounds are set before Value, which is checked against them. A value outside them
            // throws ArgumentOutOfRangeException.
            return (NumericUpDown)AddRow(section, key, new NumericUpDown { Minimum = minimum, Maximum = maximum, Value = value, Width = 120 });
        }

        private ComboBox AddChoice(string section, string key, string[] items, int selected)
        {
            ComboBox box = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 240 };
            // An index of -1 leaves the box empty.
            box.Items.AddRange(items); box.SelectedIndex = selected;
            return (ComboBox)AddRow(section, key, box);
        }
    }
}
