/*
 * Renders the settings window, tray menu and both information dialogs for each language in
 * L10n.Languages, in light and dark themes, using fixed sample data. It checks for clipped or
 * untranslated text and writes PNG captures into the output directory. For each language and theme
 * it shows the forms and pauses so layout and painting settle. It then checks both the default and
 * the minimum size, exercises the language picker and cycles through several tray states. Finally
 * it draws a composite store image and captures both dialogs. A failed check throws
 * InvalidOperationException and ends the run, while a full pass prints one line per language and
 * writes a verification file last.
 */
using System.Drawing.Imaging;
using System.Windows.Forms;
using LogiOn.Core;
using LogiOn.Licensing;
using LogiOn.Localization;

namespace LogiOn.UI;

internal static class LocalizationSmokeTest
{
    public static async Task RunAsync(string output)
    {
        // A relative output path is resolved against the current directory, and creating a
        // directory that already exists does nothing.
        string target = Path.GetFullPath(output);
        Directory.CreateDirectory(target);
        var now = DateTimeOffset.UtcNow;
        // The log directory sits inside the output folder next to the captures.
        var log = new AppLog(Path.Combine(target, "sample-logs"));
        // The snapshot, license view and battery reading are built once and share one timestamp,
        // so every language and theme renders identical sample values.
        var state = new KeeperSnapshot(TechniqueKind.HidPing, false, false, "Sample", null, now, 12, 12, 0,
            new ProbeResult(true, "Sample", ""), true);
        var license = new LicenseView(true, false, false, false, "7 days left for trial", null, now.AddDays(7), true,
            true, false, true, false);
        var battery = new BatteryReading(85, now, now);
        foreach (string language in L10n.Languages)
        {
            L10n.Configure(language);
            foreach (var theme in new[] { ThemePreference.Light, ThemePreference.Dark })
            {
                var settings = new AppSettings { Language = language, Theme = theme };
                // The callbacks do nothing, and the using declarations dispose both forms at the
                // end of each theme iteration.
                using var advanced = new AdvancedSettingsForm(settings, log, _ => { });
                using var menu = new TrayMenu(_ => { });
                advanced.Show();
                advanced.UpdateLicense(license);
                advanced.UpdateStatus(state, battery, null);
                menu.ApplyTheme(theme);
                menu.Update(TrayState.From(state, null), battery, true);
                // The pause lets the shown form and the updated menu finish layout and painting
                // before anything is measured or captured.
                await Task.Delay(60);
                var originalSize = advanced.Size;
                foreach (var compact in new[] { false, true })
                {
                    // The first pass keeps the form's natural size and the second shrinks it to
                    // its minimum size, and the natural size is restored afterwards.
                    advanced.Size = compact ? advanced.MinimumSize : originalSize;
                    await Task.Delay(40);
                    VerifyControls(advanced, language);
                    Capture(advanced, Path.Combine(target, $"{language}-{theme}-{(compact ? "minimum" : "settings")}.png"));
                }

                advanced.Size = originalSize;
                // The picker is found by its translated accessible name, and Single throws if none
                // or more than one combo box matches.
                var languageBox = Descendants(advanced).OfType<ComboBox>()
                    .Single(x => x.AccessibleName == L10n.T("Language"));
                AppSettings? selected = null;
                Action<AppSettings> recordSelection = value => selected = value;
                advanced.SettingsSelected += recordSelection;
                // Index 1 is used for French and index 4 otherwise, so the chosen item differs
                // from the current language; the selection handler runs synchronously, which means
                // the choice is already recorded when it is checked below.
                languageBox.SelectedIndex = language == "fr" ? 1 : 4;
                // The change must be emitted, must switch the language and must leave the
                // technique, the preferred technique and the interval exactly as they were.
                if (selected is null || selected.Language == language || selected.Technique != settings.Technique ||
                    selected.PreferredTechnique != settings.PreferredTechnique ||
                    selected.IntervalSeconds != settings.IntervalSeconds)
                    throw new InvalidOperationException("Language selection changed device settings or failed to emit the choice.");

                // This undoes the picker change so that the later captures show the original
                // settings.
                advanced.ApplySettings(settings);
                var states = new[]
                {
                    TrayState.From(state, null),
                    new TrayState(ActivityState.Searching, "Use the dial once to wake it so LogiOn can keep it awake."),
                    new TrayState(ActivityState.Paused, "Your trial has ended. Please consider purchasing a license."),
                    new TrayState(ActivityState.Error, "HID++ ping unavailable.")
                };
                foreach (var value in states)
                {
                    menu.Update(value, battery, true);
                    menu.Show(advanced, new Point(20, 20));
                    await Task.Delay(30);
                    // Each menu label must fit within the item width minus a DPI-scaled margin of
                    // 83 px; at 144 DPI that margin is 83 × 144 / 96 = 124.5 px.
                    foreach (var item in menu.Items.OfType<ToolStripMenuItem>())
                        if (TextRenderer.MeasureText(item.Text, item.Font).Width >
                            item.Width - (83 * menu.DeviceDpi / 96F))
                            throw new InvalidOperationException($"Clipped menu label: {language}/{item.Text}");

                    // The menu is expected to hold exactly one hosted panel, and each of its
                    // visible labels must lie fully inside the panel's client area.
                    var panel = menu.Items.OfType<ToolStripControlHost>().Single().Control;
                    foreach (var note in panel.Controls.OfType<Label>().Where(x => x.Visible))
                        if (!panel.ClientRectangle.Contains(note.Bounds))
                            throw new InvalidOperationException($"Clipped status note: {language}");

                    menu.Close();
                }

                menu.Update(TrayState.From(state, null), battery, true);
                menu.Show(advanced, new Point(20, 20));
                await Task.Delay(40);
                CaptureStore(advanced, menu, theme, Path.Combine(target, $"{language}-{theme}-store.png"));
                menu.Close();
                foreach (bool privacy in new[] { false, true })
                {
                    using var dialog = new InformationForm(privacy, theme);
                    dialog.Show(advanced);
                    await Task.Delay(20);
                    Capture(dialog, Path.Combine(target, $"{language}-{theme}-{(privacy ? "privacy" : "help")}.png"));
                    // The English source text is shown as-is, so for any other language a body
                    // that begins with the English opening means the translation lookup returned
                    // the source string.
                    if (language != "en")
                    {
                        var body = dialog.Controls.OfType<TextBox>().Single();
                        if (body.Text.StartsWith(privacy ? "The direct desktop" : "LogiOn 2.0 · pronounced"))
                            throw new InvalidOperationException($"Untranslated information panel: {language}");
                    }
                }
            }

            Console.WriteLine($"PASS {language}: native light/dark settings, minimum size, menu states, picker, help and privacy.");
        }

        // This file is written only when no check threw for any language.
        File.WriteAllText(Path.Combine(target, "verification.txt"),
            "PASS: all six languages at default/minimum size in both themes. Sample data only; no hardware, startup or licensing operations.\n");
    }

    private static void VerifyControls(Form form, string language)
    {
        var bounds = form.RectangleToScreen(form.ClientRectangle);
        // Footer links are those whose parent is docked at the bottom; each must be at least its
        // preferred size and lie inside the form's client area, compared in screen coordinates.
        if (Descendants(form).OfType<LinkLabel>()
            .Where(x => x.Visible && x.Parent is { Dock: DockStyle.Bottom }).ToArray()
            .Any(link => link.Width < link.PreferredSize.Width || link.Height < link.PreferredSize.Height ||
                         !bounds.Contains(link.RectangleToScreen(link.ClientRectangle))))
            throw new InvalidOperationException("Clipped footer: " + language);

        foreach (var button in Descendants(form).OfType<ModernButton>().Where(x => x.Visible))
            if (TextRenderer.MeasureText(button.Text, button.Font).Width > button.Width - 12)
                throw new InvalidOperationException("Clipped button: " + language + "/" + button.Text);
        // The combo box allowance is 22 px scaled by DPI, for example 33 px at 144 DPI, to leave
        // room for the drop-down arrow area.
        foreach (var combo in Descendants(form).OfType<ComboBox>().Where(x => x.Visible))
            if (TextRenderer.MeasureText(combo.Text, combo.Font).Width > combo.Width - 22 * form.DeviceDpi / 96F)
                throw new InvalidOperationException("Clipped choice: " + language + "/" + combo.Text);
        foreach (var label in Descendants(form).OfType<Label>().Where(x => x.Visible && x.Text.Length > 0))
        {
            // Each label is measured wrapped to its own width, and NoPrefix counts an ampersand as
            // literal text; a result more than 2 px taller than the label counts as clipped.
            int height = TextRenderer.MeasureText(label.Text, label.Font, new Size(label.Width, 0),
                TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix).Height;
            if (height > label.Height + 2)
                throw new InvalidOperationException($"Clipped label: {language}/{label.Text} ({height}>{label.Height})");
        }
    }

    /// <summary>
    /// This walks depth-first, listing each child immediately before its own descendants.
    /// </summary>
    private static IEnumerable<Control> Descendants(Control control) =>
        control.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(Descendants(x)));

    private static void Capture(Control control, string path)
    {
        // The control is drawn at its current size, so the capture reflects whatever size was last
        // set.
        using var image = new Bitmap(control.Width, control.Height);
        control.DrawToBitmap(image, new Rectangle(Point.Empty, image.Size));
        image.Save(path, ImageFormat.Png);
    }

    private static void CaptureStore(Form form, TrayMenu menu, ThemePreference theme, string path)
    {
        // The canvas is 2560 × 1440, with the menu drawn at (200, 340) and the settings form at
        // (1150, 130).
        using var image = new Bitmap(2560, 1440, PixelFormat.Format24bppRgb);
        using var graphics = Graphics.FromImage(image);
        var tokens = Palette.For(theme);
        graphics.Clear(tokens.Background);
        using var title = Design.Font(34, FontStyle.Bold);
        using var caption = Design.Font(18);
        TextRenderer.DrawText(graphics, "LogiOn", title, new Point(200, 125), tokens.Text);
        TextRenderer.DrawText(graphics, L10n.T("Interface preview · sample data"), caption, new Point(200, 220), tokens.Muted);
        using var menuImage = new Bitmap(menu.Width, menu.Height);
        menu.DrawToBitmap(menuImage, new Rectangle(Point.Empty, menuImage.Size));
        graphics.DrawImageUnscaled(menuImage, 200, 340);
        using var utility = new Bitmap(form.Width, form.Height);
        form.DrawToBitmap(utility, new Rectangle(Point.Empty, utility.Size));
        // The limits keep the form on the canvas: 1150 + 1350 = 2500 of 2560 px wide and 130 +
        // 1180 = 1310 of 1440 px high.
        if (form.Width > 1350 || form.Height > 1180)
            throw new InvalidOperationException("Store capture cannot fit this display scaling.");
        graphics.DrawImageUnscaled(utility, 1150, 130);
        image.Save(path, ImageFormat.Png);
    }
}
