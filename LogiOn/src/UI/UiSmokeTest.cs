/*
 * Drives the settings form and tray menu through scripted states with sample data, with no device
 * I/O, and throws InvalidOperationException at the first layout, input or licensing check that
 * fails. RunAsync builds one AdvancedSettingsForm and one TrayMenu and passes these same instances
 * to each Verify helper in turn. Each helper changes shared form or menu state and restores what
 * it changed in finally blocks, so later steps start from a known layout. Input is simulated by
 * invoking protected WinForms methods through reflection or by sending Win32 messages to window
 * handles. PNG screenshots and a control-tree dump are written beside the output path.
 */
using System.Runtime.InteropServices;
using System.Text;
using LogiOn.Core;
using LogiOn.Licensing;

namespace LogiOn.UI;

internal static class UiSmokeTest
{
	/// <summary>
	/// Win32 SendMessage is synchronous: it returns after the target window procedure has handled
	/// the message, so checks placed right after a call already see its effect.
	/// </summary>
	[DllImport("user32.dll", EntryPoint = "SendMessageW")]
	private static extern nint SendMessage(nint window, int message, nint wParam, nint lParam);

	/// <summary>
	/// Screenshots use the output's directory and file name without extension as a prefix. For
	/// example, "out/ui.png" also yields "out/ui-layout.txt" and "out/ui-menu-dark.png". A positive
	/// previewSeconds leaves the UI interactive for up to that many seconds after the checks.
	/// </summary>
	public static async Task RunAsync(string output, int previewSeconds = 0)
	{
		string fullOutput = Path.GetFullPath(output);
		// The null-forgiving uses below assume the full path has a parent directory.
		string? folder = Path.GetDirectoryName(fullOutput);
		string prefix = Path.Combine(folder!, Path.GetFileNameWithoutExtension(fullOutput));
		Directory.CreateDirectory(folder!);
		AppLog log = new(Path.Combine(folder!, "ui-smoke-data"));
		log.Write("UI verification with sample data. No hardware I/O or startup changes.");
		AppSettings settings = new() { Theme = ThemePreference.Light };
		DateTimeOffset now = DateTimeOffset.UtcNow;
		BatteryReading battery = new(85, now, now);
		// Base sample snapshot on HidPing. Later steps derive variants with with-expressions, so
		// this instance stays unchanged for every capture that reuses it.
		KeeperSnapshot snapshot = new(
			TechniqueKind.HidPing, false, false, "Sample device reply", null,
			now, 12, 12, 0, new ProbeResult(true, "Sample reply"), true);
		// Receives each URL the UI asks to open instead of launching a browser.
		// VerifyBrandLinksAsync relies on it still being empty when it starts.
		List<string> openedWebsites = [];

		using AdvancedSettingsForm form = new(settings, log, openedWebsites.Add);
		using TrayMenu menu = new(openedWebsites.Add) { StartupItem = { Enabled = true } };
		form.ContextMenuStrip = menu;
		form.Show();
		form.UpdateStatus(snapshot, battery);
		form.UpdateLicense(new LicenseView(
			IsTrial: true,
			TrialExpired: false,
			IsEntitled: true,
			Busy: false,
			IsOffline: false,
			Message: "Sample: this PC is licensed.",
			OfflineUntilUtc: now.AddDays(30),
			LicenseExpiresUtc: null,
			CanStartTrial: true,
			Available: true,
			HasLicenseKey: false,
			LicensingRequired: false));
		// The awaits yield to the message loop so queued layout and paint work runs before a
		// capture or measurement reads control bounds.
		await Task.Delay(150);
		Capture(form, fullOutput);
		Capture(form, prefix + "-settings-light.png");
		// Inspect writes one line per control, indented two spaces per nesting level, with bounds,
		// preferred size and text.
		StringBuilder layout = new();
		Inspect(form, 0);
		File.WriteAllText(prefix + "-layout.txt", layout.ToString());
		// OfType<ToolStripMenuItem> skips the hosted header and any separators, so only the four
		// action texts are compared, in order.
		if (!menu.Items.OfType<ToolStripMenuItem>().Select(x => x.Text).SequenceEqual(
			["Turn Off", "Advanced Settings", "Load at Startup", "Quit"]))
		{
			throw new InvalidOperationException("The tray actions do not match the required order.");
		}
		// Stands in for the app's power handler: it turns running on only when the technique is
		// Off. This subscription stays for the whole run. The helpers below each click Power an
		// even number of times, so settings is running again when the theme loop starts.
		menu.PowerItem.Click += (_, _) => settings = settings.SetRunning(
			settings.Technique == TechniqueKind.Off);
		// The first click must switch to Off while PreferredTechnique keeps HidPing; the second
		// click must restore HidPing from it.
		menu.PowerItem.PerformClick();
		if (settings.Technique != TechniqueKind.Off ||
			settings.PreferredTechnique != TechniqueKind.HidPing)
		{
			throw new InvalidOperationException("Turn Off lost the selected technique.");
		}
		menu.PowerItem.PerformClick();
		if (settings.Technique != TechniqueKind.HidPing)
		{
			throw new InvalidOperationException("Turn On did not restore HID ping.");
		}
		// All helpers share the same form and menu, and each one restores the sizes, scroll
		// positions and license view it changed.
		await VerifyStartupMenuAsync(menu, form);
		await VerifyBrandLinksAsync(menu, form, openedWebsites);
		await VerifyCompactSettingsAsync(form, prefix, now);
		await VerifyDropdownWheelAsync(form, settings);
		VerifyNeutralTrayIcons();
		// For each theme this captures the normal menu and form, then the tray's searching state,
		// then a pending request in the form.
		foreach (ThemePreference theme in new[] { ThemePreference.Light, ThemePreference.Dark })
		{
			settings = settings with { Theme = theme };
			form.ApplySettings(settings);
			form.UpdateStatus(snapshot, battery);
			await Task.Delay(100);
			menu.ApplyTheme(theme);
			menu.Update(TrayState.From(snapshot), battery, true);
			menu.Show(form, new Point(40, 40));
			await Task.Delay(650);
			Capture(menu, prefix + "-menu-" + theme.ToString().ToLowerInvariant() + ".png");
			menu.Close();
			Capture(form, prefix + "-settings-" + theme.ToString().ToLowerInvariant() + ".png");
			menu.Update(
				new TrayState(ActivityState.Searching, "Use the dial once to wake it so LogiOn can keep it awake."),
				null,
				true);
			menu.Show(form, new Point(40, 40));
			await Task.Delay(60);
			// Single throws unless the menu hosts exactly one TrayHeader.
			Control header = ((ToolStripControlHost)menu.Items.Cast<ToolStripItem>()
				.Single(host => host is ToolStripControlHost controlHost && controlHost.Control is TrayHeader)).Control;
			Label phaseDetail = header.Controls.OfType<Label>().Single();
			// The header must hold exactly one Label showing the full note. Its word-wrapped
			// height must fit the label, and at least 40 px scaled by DPI must remain below it; at
			// 144 DPI that is 60 px. The accessible name must also include the note.
			if (!phaseDetail.Visible || phaseDetail.Text != "Use the dial once to wake it so LogiOn can keep it awake." ||
				!header.ClientRectangle.Contains(phaseDetail.Bounds) ||
				TextRenderer.MeasureText(phaseDetail.Text, phaseDetail.Font,
					new Size(phaseDetail.Width, 0), TextFormatFlags.WordBreak).Height > phaseDetail.Height ||
				header.Height - phaseDetail.Bottom < 40 * header.DeviceDpi / 96f ||
				!header.AccessibleName!.Contains("Use the dial once to wake it so LogiOn can keep it awake."))
			{
				throw new InvalidOperationException("The searching wake-up note is missing or clipped.");
			}
			Palette phasePalette = Palette.For(theme);
			// Skipped under high contrast. Otherwise Searching must not share the error or muted
			// color.
			if (!SystemInformation.HighContrast && (
				phasePalette.StateColor(ActivityState.Searching) == phasePalette.Error ||
				phasePalette.StateColor(ActivityState.Searching) == phasePalette.Muted))
			{
				throw new InvalidOperationException("Searching does not have a distinct warning color.");
			}
			Capture(menu, prefix + "-menu-searching-" + theme.ToString().ToLowerInvariant() + ".png");
			menu.Close();

			// A busy attempt with no result yet, started 10 seconds ago, must show the wake-up
			// hint together with "Waiting for Windows".
			form.UpdateStatus(snapshot with
			{
				LastResult = null,
				Busy = true,
				AttemptStarted = DateTimeOffset.UtcNow.AddSeconds(-10)
			});
			await Task.Delay(60);
			// SingleOrDefault gives null when no label matches but throws if two labels contain
			// the hint.
			Label? pendingDetail = Descendants(form).OfType<Label>().SingleOrDefault(label =>
				label.Text.Contains("Use the dial once to wake it so LogiOn can keep it awake."));
			if (pendingDetail is null || !pendingDetail.Visible ||
				!pendingDetail.Text.Contains("Waiting for Windows") ||
				TextRenderer.MeasureText(pendingDetail.Text, pendingDetail.Font,
					new Size(pendingDetail.Width, 0), TextFormatFlags.WordBreak).Height >
					pendingDetail.Height)
			{
				throw new InvalidOperationException(
					"Advanced Settings lost or clipped the wake-up hint during a pending request.");
			}
			Capture(form, prefix + "-settings-searching-" + theme.ToString().ToLowerInvariant() + ".png");
		}
		menu.ApplyTheme(ThemePreference.Light);
		// Error is shown without a battery reading. The third Update argument is true for Error
		// and false for Off.
		foreach (ActivityState state in new[] { ActivityState.Error, ActivityState.Off })
		{
			menu.Update(new TrayState(state, "UI verification"),
				state == ActivityState.Error ? null : battery,
				state != ActivityState.Off);
			menu.Show(form, new Point(40, 40));
			await Task.Delay(60);
			Capture(menu, prefix + "-menu-" + state.ToString().ToLowerInvariant() + ".png");
			menu.Close();
		}
		form.ApplySettings(settings.SelectTechnique(TechniqueKind.BluetoothBoth));
		await Task.Delay(100);
		Capture(form, prefix + "-settings-bluetooth.png");

		// An expired trial with EntitlementAllowed false on the snapshot produces the paused
		// license screenshot.
		form.UpdateLicense(new LicenseView(
			IsTrial: false,
			TrialExpired: false,
			IsEntitled: false,
			Busy: false,
			IsOffline: false,
			Message: "Sample: your 14-day trial has ended. Activate a license to continue.",
			OfflineUntilUtc: null,
			LicenseExpiresUtc: now,
			CanStartTrial: true,
			Available: true,
			HasLicenseKey: false,
			LicensingRequired: true));
		form.UpdateStatus(snapshot with
		{
			EntitlementAllowed = false,
			EntitlementPauseReason = "Your 14-day trial has ended. Open Advanced Settings to activate."
		}, battery);
		await Task.Delay(100);
		Capture(form, prefix + "-settings-license-paused.png");

		// The view comes from the real build session, so the check adapts to it. The LICENSE
		// heading must be visible exactly when licensing is required. When it isn't required, the
		// title must mention the local test build and the tray must report Active.
		using (LicenseSession buildLicense = LicenseSession.CreateForBuild(false))
		{
			LicenseView view = buildLicense.View;
			KeeperSnapshot buildSnapshot = snapshot with
			{
				EntitlementAllowed = view.IsEntitled,
				EntitlementPauseReason = view.Message
			};
			// Resets to default settings so the build capture doesn't keep the Bluetooth
			// selection.
			form.ApplySettings(new AppSettings { Theme = ThemePreference.Light });
			form.UpdateLicense(view);
			form.UpdateStatus(buildSnapshot, battery);
			await Task.Delay(60);
			if (Descendants(form).OfType<Label>().Single(label => label.Text == "LICENSE").Visible !=
					view.LicensingRequired ||
				!view.LicensingRequired &&
					(!form.Text.Contains("Local test build") ||
					 TrayState.From(buildSnapshot).Activity != ActivityState.Active))
			{
				throw new InvalidOperationException(
					"The local build license view or run access is incorrect.");
			}
			Capture(form, prefix + "-settings-build.png");

			menu.Update(TrayState.From(buildSnapshot), battery);
			menu.Show(form, new Point(40, 40));
			await Task.Delay(60);
			// The tray header only has to show the pause message when the build isn't entitled.
			if (!view.IsEntitled)
			{
				Control reasonHeader = ((ToolStripControlHost)menu.Items.Cast<ToolStripItem>()
					.Single(host => host is ToolStripControlHost controlHost &&
						controlHost.Control is TrayHeader)).Control;
				Label pauseReason = reasonHeader.Controls.OfType<Label>().Single();
				if (!pauseReason.Visible || pauseReason.Text != view.Message ||
					!reasonHeader.ClientRectangle.Contains(pauseReason.Bounds) ||
					TextRenderer.MeasureText(pauseReason.Text, pauseReason.Font,
						new Size(pauseReason.Width, 0), TextFormatFlags.WordBreak).Height >
						pauseReason.Height)
				{
					throw new InvalidOperationException(
						"The licensing pause reason is missing or clipped in the tray panel.");
				}
			}
			Capture(menu, prefix + "-menu-build.png");
			menu.Close();
		}
		// Preview wiring mirrors the app. Note that the Power handler added earlier in RunAsync
		// runs first, because handlers run in subscription order. So settings is already toggled
		// when previewSnapshot is built here.
		if (previewSeconds > 0)
		{
			settings = new AppSettings { Theme = ThemePreference.Light };
			form.Text = "LogiOn · Interface Preview (sample data)";
			form.ApplySettings(settings);
			form.UpdateStatus(snapshot, battery);
			menu.ApplyTheme(settings.Theme);
			menu.Update(TrayState.From(snapshot), battery);
			form.SettingsSelected += selected =>
			{
				settings = selected;
				form.ApplySettings(selected);
				form.UpdateStatus(snapshot with { Technique = selected.Technique }, battery);
				menu.ApplyTheme(selected.Theme);
			};
			menu.PowerItem.Click += (_, _) =>
			{
				KeeperSnapshot previewSnapshot = snapshot with { Technique = settings.Technique };
				menu.Update(TrayState.From(previewSnapshot), battery, settings.Technique != TechniqueKind.Off);
				form.ApplySettings(settings);
				form.UpdateStatus(previewSnapshot, battery);
			};
			menu.AdvancedItem.Click += (_, _) =>
			{
				form.Show();
				form.Activate();
			};
			// Startup is disabled so the preview can't change the startup setting.
			menu.StartupItem.Enabled = false;
			menu.StartupItem.ToolTipText = "Preview does not change startup.";
			TaskCompletionSource done = new();
			menu.QuitItem.Click += (_, _) => done.TrySetResult();
			// WhenAny finishes on Quit or on the timeout; neither path throws.
			await Task.WhenAny(done.Task, Task.Delay(TimeSpan.FromSeconds(previewSeconds)));
		}
		Console.WriteLine($"UI verified at {form.DeviceDpi} DPI. Images: {prefix}-*.png. No hardware operations.");

		// Depth-first walk that appends to the captured layout builder.
		void Inspect(Control control, int depth)
		{
			layout.AppendLine(
				$"{new string(' ', depth * 2)}{control.GetType().Name} {control.Bounds} preferred={control.PreferredSize} text={control.Text}");
			foreach (Control child in control.Controls)
			{
				Inspect(child, depth + 1);
			}
		}
	}

	/// <summary>
	/// Finds each control once, by exact text or accessible name, so Single throws if a caption
	/// changes or appears twice. It then checks the licensed view, footer and header layout at the
	/// default and minimum sizes, and the deactivation, offline, troubleshooting and trial flows.
	/// The finally block collapses troubleshooting and restores size, license and scroll.
	/// </summary>
	private static async Task VerifyCompactSettingsAsync(
		AdvancedSettingsForm form, string prefix, DateTimeOffset now)
	{
		Panel scroll = Descendants(form).OfType<Panel>().Single(panel => panel.AutoScroll);
		Label status = Descendants(form).OfType<Label>()
			.Single(label => label.Text == "Sample: this PC is licensed.");
		TextBox keyField = Descendants(form).OfType<TextBox>().Single(box => box.AccessibleName == "License key");
		Label keyLabel = Descendants(form).OfType<Label>().Single(label => label.Text == "License key");
		ModernButton activate = Descendants(form).OfType<ModernButton>()
			.Single(button => button.Text == "Activate");
		ModernButton deactivate = Descendants(form).OfType<ModernButton>()
			.Single(button => button.Text == "Deactivate this PC");
		ModernButton trial = Descendants(form).OfType<ModernButton>()
			.Single(button => button.Text == "Start 14-day trial");
		Label troubleshooting = Descendants(form).OfType<Label>()
			.Single(label => label.Text == "TROUBLESHOOTING");
		string[] footerLabels =
			[
				"Buy a License",
				"Privacy",
				"Troubleshooting",
				"About & Help"
			];
		// Order matters: the overlap check compares neighbours in this order, and footer[2] is the
		// Troubleshooting toggle used below.
		LinkLabel[] footer = footerLabels.Select(FooterLink).ToArray();
		Size initialSize = form.Size;
		// With ActiveLicenseKey set, the status must place the key in parentheses after the first
		// word of the message, and key entry must be hidden.
		LicenseView licensed = new(
			IsTrial: true,
			TrialExpired: false,
			IsEntitled: true,
			Busy: false,
			IsOffline: false,
			Message: "License active on this installation.",
			OfflineUntilUtc: now.AddDays(30),
			LicenseExpiresUtc: null,
			CanStartTrial: true,
			Available: true,
			HasLicenseKey: false,
			LicensingRequired: false,
			ActiveLicenseKey: "TEST-LOGION-AAAA-BBBB-CCCC-DDDD");
		int trialStarts = 0;
		void CountTrial() => trialStarts++;
		// CountTrial is a named local function so the same delegate can be removed in finally.
		form.TrialRequested += CountTrial;
		try
		{
			form.UpdateLicense(licensed);
			if (keyField.Visible || keyLabel.Visible || activate.Visible ||
				status.Text != "License (TEST-LOGION-AAAA-BBBB-CCCC-DDDD) active on this installation.")
			{
				throw new InvalidOperationException("A paid license did not replace the key entry with its active-key caption.");
			}
			if (troubleshooting.Visible || trial.Visible)
			{
				throw new InvalidOperationException("Troubleshooting must start collapsed and hide its trial action.");
			}
			// Default height limit is 650 px at 96 DPI plus 1 px tolerance; at 120 DPI that is
			// 813.5 px.
			if (form.ClientSize.Height > 650 * form.DeviceDpi / 96f + 1)
			{
				throw new InvalidOperationException("Advanced Settings did not use the compact default height.");
			}

			foreach (bool minimum in new[] { false, true })
			{
				// The scroll panel is reset to the top each pass so screen positions compare
				// consistently.
				form.Size = minimum ? form.MinimumSize : initialSize;
				scroll.AutoScrollPosition = Point.Empty;
				await Task.Delay(40);
				Rectangle client = form.RectangleToScreen(form.ClientRectangle);
				Rectangle[] links = footer.Select(link =>
					link.RectangleToScreen(link.ClientRectangle)).ToArray();
				// A footer counts as clipped if any link is hidden or smaller than its preferred
				// size, or leaves the client area. It also fails if the links sit on different
				// rows, overlap left to right, or start above the middle of the client area.
				bool clipped = footer.Any(link => !link.Visible ||
					link.Width < link.PreferredSize.Width ||
					link.Height < link.PreferredSize.Height) ||
					links.Any(bounds => !client.Contains(bounds)) ||
					links.Select(bounds => bounds.Top).Distinct().Count() != 1 ||
					links.Zip(links.Skip(1)).Any(pair => pair.First.Right > pair.Second.Left) ||
					links[0].Top < client.Top + form.ClientSize.Height / 2;
				if (clipped)
				{
					throw new InvalidOperationException(
						"The footer links are clipped, wrapped, or not at the bottom " +
						$"(minimum={minimum}, DPI={form.DeviceDpi}).");
				}
				RalraVelLink supportPublisher = Descendants(form).OfType<RalraVelLink>().Single();
				Label productName = Descendants(form).OfType<Label>()
					.Single(label => label.Text == "LogiOn");
				Label sectionName = Descendants(form).OfType<Label>()
					.Single(label => label.Text == "Advanced Settings");
				// The publisher wordmark must share a parent with both header labels. It must sit
				// to the right of the product name, overlap it vertically, and start above the
				// section label's bottom.
				if (supportPublisher.Parent != productName.Parent ||
					supportPublisher.Parent != sectionName.Parent ||
					supportPublisher.Left < productName.Right ||
					supportPublisher.Top >= sectionName.Bottom ||
					supportPublisher.Bottom <= productName.Top ||
					!client.Contains(supportPublisher.RectangleToScreen(supportPublisher.ClientRectangle)))
				{
					throw new InvalidOperationException(
						"The RalraVel wordmark is not visible at the right of the settings header.");
				}
				ModernComboBox[] preferences = new[] { "Technique", "Interval", "Appearance" }
					.Select(name => Descendants(form).OfType<ModernComboBox>()
						.Single(choice => choice.AccessibleName == name)).ToArray();
				// All three choices need the same parent and top and widths within 2 px.
				// Appearance must list exactly Default, Light and Dark, and a "Settings" label
				// must exist.
				if (preferences.Select(choice => choice.Parent).Distinct().Count() != 1 ||
					preferences.Select(choice => choice.Top).Distinct().Count() != 1 ||
					preferences.Max(choice => choice.Width) - preferences.Min(choice => choice.Width) > 2 ||
					!preferences[2].Items.Cast<string>().SequenceEqual(["Default", "Light", "Dark"]) ||
					!Descendants(form).OfType<Label>().Any(label => label.Text == "Settings"))
				{
					throw new InvalidOperationException(
						"Settings do not use three equal-width Technique, Interval and Appearance choices.");
				}
				Capture(form, prefix + (minimum ? "-settings-minimum.png" : "-settings-compact.png"));
			}

			form.Size = initialSize;
			int deactivationRequests = 0;
			void CountDeactivation() => deactivationRequests++;
			form.DeactivationRequested += CountDeactivation;
			try
			{
				// The click must raise DeactivationRequested once but leave key entry hidden until
				// a new license view arrives.
				deactivate.PerformClick();
			}
			finally
			{
				form.DeactivationRequested -= CountDeactivation;
			}
			if (deactivationRequests != 1 || keyField.Visible || activate.Visible)
			{
				throw new InvalidOperationException("Requesting deactivation revealed key entry before confirmation.");
			}
			form.UpdateLicense(licensed with { Busy = true });
			if (keyField.Visible || activate.Visible)
			{
				throw new InvalidOperationException("Pending deactivation revealed key entry.");
			}
			// An unconfirmed deactivation keeps the active-key caption first and appends the
			// failure message after it.
			form.UpdateLicense(licensed with
			{
				Message = "Deactivation was not confirmed. Your local license has been retained."
			});
			if (keyField.Visible || activate.Visible ||
				!status.Text.Contains("Deactivation was not confirmed. Your local license has been retained.") ||
				!status.Text.StartsWith("License (TEST-LOGION-AAAA-BBBB-CCCC-DDDD) active on this installation."))
			{
				throw new InvalidOperationException(
					"Unconfirmed deactivation revealed key entry or hid its failure notice.");
			}
			Capture(form, prefix + "-settings-deactivation-failed.png");
			// Confirmed deactivation means not entitled and no key, which must bring back an
			// enabled key entry.
			form.UpdateLicense(new LicenseView(
				IsTrial: false,
				TrialExpired: false,
				IsEntitled: false,
				Busy: false,
				IsOffline: false,
				Message: "Sample: deactivation confirmed.",
				OfflineUntilUtc: null,
				LicenseExpiresUtc: null,
				CanStartTrial: true,
				Available: true,
				HasLicenseKey: false,
				LicensingRequired: false));
			if (!keyField.Visible || !keyLabel.Visible || !activate.Visible || !activate.Enabled)
			{
				throw new InvalidOperationException("Confirmed deactivation did not restore license key entry.");
			}
			Capture(form, prefix + "-settings-deactivated.png");

			// Offline adds an "Offline access until" line to the status; switching back online
			// must remove it.
			form.UpdateLicense(licensed with { IsOffline = true });
			if (!status.Text.Contains("Offline access until"))
			{
				throw new InvalidOperationException("Offline license access is missing its available-until date.");
			}
			Capture(form, prefix + "-settings-offline.png");
			form.UpdateLicense(licensed);
			if (status.Text.Contains("Offline access until"))
			{
				throw new InvalidOperationException("Online license access is showing an offline-until date.");
			}
			// Each ActivateLink call on Troubleshooting toggles it, so this pair expands and
			// collapses it again.
			ActivateLink(footer[2]);
			if (!troubleshooting.Visible || trial.Visible)
			{
				throw new InvalidOperationException("An active license showed a trial action in troubleshooting.");
			}
			ActivateLink(footer[2]);
			// An inactive license that may start a trial must still leave troubleshooting
			// collapsed until the user opens it.
			form.UpdateLicense(new LicenseView(
				IsTrial: false,
				TrialExpired: true,
				IsEntitled: false,
				Busy: false,
				IsOffline: false,
				Message: "Sample: connect to the internet to start your trial.",
				OfflineUntilUtc: null,
				LicenseExpiresUtc: null,
				CanStartTrial: true,
				Available: true,
				HasLicenseKey: true,
				LicensingRequired: false));
			if (troubleshooting.Visible || trial.Visible)
			{
				throw new InvalidOperationException("An inactive license automatically expanded troubleshooting.");
			}
			ActivateLink(footer[2]);
			await Task.Delay(40);
			// The trial button must sit under the troubleshooting heading's grandparent, so it
			// appears inside that section.
			if (!troubleshooting.Visible || !trial.Visible || !trial.Enabled ||
				!Descendants(troubleshooting.Parent!.Parent!).Contains(trial))
			{
				throw new InvalidOperationException("The available trial action is missing from expanded troubleshooting.");
			}
			// PerformClick must raise TrialRequested exactly once; CountTrial tallies it.
			trial.PerformClick();
			if (trialStarts != 1)
			{
				throw new InvalidOperationException("The troubleshooting trial button did not dispatch one trial request.");
			}
			Capture(form, prefix + "-settings-troubleshooting.png");
			// During an active trial the status shows the message alone, the trial button is gone
			// and key entry stays available.
			form.UpdateLicense(new LicenseView(
				IsTrial: true,
				TrialExpired: false,
				IsEntitled: false,
				Busy: false,
				IsOffline: false,
				Message: "8 days left for trial",
				OfflineUntilUtc: now.AddDays(8),
				LicenseExpiresUtc: now.AddDays(8),
				CanStartTrial: true,
				Available: true,
				HasLicenseKey: false,
				LicensingRequired: false));
			if (status.Text != "8 days left for trial" || trial.Visible ||
				!keyField.Visible || !activate.Visible)
			{
				throw new InvalidOperationException("An active trial has extra expiry details or still offers trial activation.");
			}
			// Expands troubleshooting for the trial screenshot; finally collapses it again because
			// it is still visible.
			ActivateLink(footer[2]);
			scroll.AutoScrollPosition = Point.Empty;
			await Task.Delay(40);
			Capture(form, prefix + "-settings-trial.png");
			if (Descendants(form).OfType<Label>().Any(label =>
				label.Text.Contains("Starting the full trial requires")))
			{
				throw new InvalidOperationException("The removed trial explanation is still in Advanced Settings.");
			}
		}
		finally
		{
			form.TrialRequested -= CountTrial;
			if (troubleshooting.Visible)
			{
				ActivateLink(footer[2]);
			}
			form.Size = initialSize;
			form.UpdateLicense(licensed);
			scroll.AutoScrollPosition = Point.Empty;
		}

		LinkLabel FooterLink(string text) =>
			Descendants(form).OfType<LinkLabel>().Single(link => link.Text == text);
	}

	/// <summary>
	/// Invokes LinkLabel's protected OnLinkClicked with its first link, which raises LinkClicked
	/// the way a user click does without mouse input. If the method isn't found, the null-forgiving
	/// call throws NullReferenceException.
	/// </summary>
	private static void ActivateLink(LinkLabel link)
	{
		typeof(LinkLabel).GetMethod(
			"OnLinkClicked",
			System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!
			.Invoke(link, [new LinkLabelLinkClickedEventArgs(link.Links[0])]);
	}

	/// <summary>
	/// Checks that the wheel over a closed choice scrolls the panel without changing the selection,
	/// focused or not. An open list must keep the wheel to itself, just as a standard ComboBox
	/// does, and arrow keys must still select. The form shrinks to its minimum size so the panel
	/// has something to scroll.
	/// </summary>
	private static async Task VerifyDropdownWheelAsync(
		AdvancedSettingsForm form, AppSettings settings)
	{
		Panel scroll = Descendants(form).OfType<Panel>().Single(panel => panel.AutoScroll);
		// The AutoScrollPosition getter returns negative offsets while the setter takes positive
		// ones, so the value is negated for the restore in finally.
		Point initialScroll = new(-scroll.AutoScrollPosition.X, -scroll.AutoScrollPosition.Y);
		Size initialSize = form.Size;
		int settingsEvents = 0;
		void CountSettings(AppSettings _) => settingsEvents++;
		form.Size = form.MinimumSize;
		form.ApplySettings(settings.SelectTechnique(TechniqueKind.BluetoothBoth));
		await Task.Delay(30);
		// Subscribed only after ApplySettings, so any event that call raises isn't counted.
		form.SettingsSelected += CountSettings;
		try
		{
			if (!scroll.VerticalScroll.Visible)
			{
				throw new InvalidOperationException("Dropdown scrolling verification needs a scrolling preferences panel.");
			}

			foreach (ModernComboBox choice in Descendants(form).OfType<ModernComboBox>())
			{
				int selectionEvents = 0;
				void SelectionChanged(object? sender, EventArgs args) => selectionEvents++;
				choice.SelectedIndexChanged += SelectionChanged;
				try
				{
					foreach (bool focused in new[] { false, true })
					{
						scroll.ScrollControlIntoView(choice);
						if (focused)
						{
							if (!choice.Focus())
							{
								throw new InvalidOperationException($"{choice.AccessibleName} could not receive focus.");
							}
						}
						else
						{
							// Clearing ActiveControl removes focus for the unfocused pass.
							form.ActiveControl = null;
						}
						if (choice.Focused != focused)
						{
							throw new InvalidOperationException("The dropdown focus setup failed.");
						}
						int selected = choice.SelectedIndex;
						int before = -scroll.AutoScrollPosition.Y;
						// Largest reachable scroll position. With Maximum 900 and LargeChange 400
						// it is 501. The wheel goes down (-120) in the upper half and up (+120) in
						// the lower half, so the panel always has room to move.
						int maximumY = scroll.VerticalScroll.Maximum - scroll.VerticalScroll.LargeChange + 1;
						SendWheel(choice, before < maximumY / 2 ? -120 : 120);
						await Task.Delay(20);
						if (choice.SelectedIndex != selected || selectionEvents != 0 || settingsEvents != 0)
						{
							throw new InvalidOperationException(
								$"Scrolling over the closed {choice.AccessibleName} choice changed a preference (focused={focused}).");
						}
						// Scroll position must change; an unchanged position means the choice
						// consumed the wheel.
						if (-scroll.AutoScrollPosition.Y == before)
						{
							throw new InvalidOperationException(
								$"Scrolling over the closed {choice.AccessibleName} choice did not scroll the preferences panel (focused={focused}).");
						}
					}
				}
				finally
				{
					choice.SelectedIndexChanged -= SelectionChanged;
				}
			}

			ModernComboBox technique = Descendants(form).OfType<ModernComboBox>()
				.Single(choice => choice.AccessibleName == "Technique");
			// Starting from index 0 makes the open-list state comparable with the native control,
			// which also starts at 0.
			technique.SelectedIndex = 0;
			scroll.ScrollControlIntoView(technique);
			technique.Focus();
			technique.DroppedDown = true;
			await Task.Delay(30);
			int beforeOpenWheel = -scroll.AutoScrollPosition.Y;
			SendWheel(technique, -120);
			await Task.Delay(30);
			(bool dropped, int selectedIndex, long selection) modernOpenResult = OpenListState(technique);
			if (!technique.DroppedDown || -scroll.AutoScrollPosition.Y != beforeOpenWheel)
			{
				throw new InvalidOperationException(
					"Wheel input on an open dropdown closed the list or scrolled the preferences panel.");
			}

			technique.DroppedDown = false;
			using ComboBox native = new()
			{
				DropDownStyle = technique.DropDownStyle,
				DrawMode = technique.DrawMode,
				ItemHeight = technique.ItemHeight,
				Font = technique.Font,
				FlatStyle = technique.FlatStyle,
				IntegralHeight = technique.IntegralHeight,
				DropDownHeight = technique.DropDownHeight,
				DropDownWidth = technique.DropDownWidth,
				MaxDropDownItems = technique.MaxDropDownItems,
				Size = technique.Size,
				Location = form.PointToClient(technique.PointToScreen(Point.Empty))
			};
			native.Items.AddRange(technique.Items.Cast<object>()
				.Select(item => technique.GetItemText(item)).ToArray());
			native.SelectedIndex = 0;
			form.Controls.Add(native);
			try
			{
				native.BringToFront();
				native.Focus();
				native.DroppedDown = true;
				await Task.Delay(30);
				SendWheel(native, -120);
				await Task.Delay(30);
				(bool dropped, int selectedIndex, long selection) nativeOpenResult = OpenListState(native);
				if (nativeOpenResult != modernOpenResult)
				{
					throw new InvalidOperationException(
						"An open ModernComboBox handles wheel input differently from the standard Windows dropdown.");
				}
			}
			finally
			{
				native.DroppedDown = false;
				// Removed before the using block disposes it, leaving the form's control tree as
				// it was.
				form.Controls.Remove(native);
			}

			// Key code 40 is sent as key down and up. On the closed list it must move the
			// selection from 0 to 1.
			technique.Focus();
			technique.SelectedIndex = 0;
			SendMessage(technique.Handle, 0x100, 40, nint.Zero); // WM_KEYDOWN.
			SendMessage(technique.Handle, 0x101, 40, nint.Zero); // WM_KEYUP.
			if (technique.SelectedIndex != 1)
			{
				throw new InvalidOperationException("Keyboard selection stopped working on a closed dropdown.");
			}
		}
		finally
		{
			form.SettingsSelected -= CountSettings;
			foreach (ModernComboBox choice in Descendants(form).OfType<ModernComboBox>())
			{
				choice.DroppedDown = false;
			}
			// Restores settings, size, focus and the scroll offset saved at the start, even after
			// a failed check.
			form.ApplySettings(settings);
			form.Size = initialSize;
			form.ActiveControl = null;
			scroll.AutoScrollPosition = initialScroll;
		}
	}

	/// <summary>
	/// Sends a mouse-wheel message aimed at the control's centre, in screen coordinates.
	/// </summary>
	private static void SendWheel(Control control, int delta)
	{
		Point screen = control.PointToScreen(new Point(control.Width / 2, control.Height / 2));
		// Packs Y into the high word and X into the low 16 bits. For example X=300, Y=200 gives
		// 13107500. The mask keeps a negative X from spilling into the Y bits.
		int location = (screen.Y << 16) | (screen.X & 0xffff);
		// The wheel delta goes in the high word of wParam; positive scrolls up and -120 is one
		// notch down.
		SendMessage(control.Handle, 0x020a, delta << 16, location);
	}

	private static (bool dropped, int selectedIndex, long selection) OpenListState(
		ComboBox choice) => (
		choice.DroppedDown,
		choice.SelectedIndex,
		SendMessage(choice.Handle, 0x015b, nint.Zero, nint.Zero).ToInt64()); // CB_GETTOPINDEX.

	/// <summary>
	/// Draws the Off and Paused icons at 16, 20, 24 and 32 px. Every pixel with alpha of at least
	/// 32 must be grey, with channel differences of 2 or less. Among nearly opaque pixels there
	/// must be at least one dark pixel (red 40–80) and one light pixel (red 120 or more). Values
	/// from 81 to 119 count as neither.
	/// </summary>
	private static void VerifyNeutralTrayIcons()
	{
		foreach (ActivityState state in new[] { ActivityState.Off, ActivityState.Paused })
		{
			foreach (int size in new[] { 16, 20, 24, 32 })
			{
				using Bitmap bitmap = new(size, size);
				using (Graphics graphics = Graphics.FromImage(bitmap))
				{
					TrayArtwork.DrawState(
						graphics,
						new RectangleF(0, 0, size, size),
						state);
				}
				int dark = 0, light = 0;
				for (int y = 0; y < size; y++)
				{
					for (int x = 0; x < size; x++)
					{
						Color pixel = bitmap.GetPixel(x, y);
						if (pixel.A < 32)
						{
							continue;
						}
						if (Math.Abs(pixel.R - pixel.G) > 2 || Math.Abs(pixel.G - pixel.B) > 2)
						{
							throw new InvalidOperationException($"The {size}px {state} tray icon is not neutral grey/white.");
						}
						if (pixel.A >= 240)
						{
							if (pixel.R is >= 40 and <= 80)
							{
								dark++;
							}
							if (pixel.R >= 120)
							{
								light++;
							}
						}
					}
				}
				if (dark == 0 || light == 0)
				{
					throw new InvalidOperationException($"The {size}px {state} tray icon lost its visible background or power symbol.");
				}
			}
		}
	}

	/// <summary>
	/// Checks both brand links. The settings wordmark must open a site and keep the form open, and
	/// the tray must end with Quit and carry no publisher link. The product link must stay in place
	/// in every state and respond to Down, Enter and Space. Moving away from it must reach Power or
	/// Quit instead.
	/// </summary>
	private static async Task VerifyBrandLinksAsync(
		TrayMenu menu, Form form, List<string> openedWebsites)
	{
		RalraVelLink wordmark = Descendants(form).OfType<RalraVelLink>().Single();
		// Single assumes the menu hosts exactly one control, the header.
		ToolStripControlHost host = menu.Items.OfType<ToolStripControlHost>().Single();
		TrayHeader header = (TrayHeader)host.Control!;
		LogiOnLink productLink = header.BrandLink;
		if (!wordmark.Visible || !form.RectangleToScreen(form.ClientRectangle).Contains(
			wordmark.RectangleToScreen(wordmark.ClientRectangle)))
		{
			throw new InvalidOperationException("The preferences wordmark is not visible in the header.");
		}
		wordmark.PerformClick();
		// Count 1 holds only because nothing opened a site before this helper.
		if (openedWebsites.Count != 1 || openedWebsites[0] != "https://ralravel.example/" ||
			!form.Visible)
		{
			throw new InvalidOperationException(
				"The settings RalraVel wordmark did not open its website while keeping preferences open.");
		}
		if (!ReferenceEquals(menu.Items[^1], menu.QuitItem) ||
			Descendants(header).OfType<RalraVelLink>().Any())
		{
			throw new InvalidOperationException("The tray menu still contains a RalraVel footer.");
		}

		foreach (ActivityState activity in new[]
		{
			ActivityState.Active,
			ActivityState.Searching,
			ActivityState.Error,
			ActivityState.Paused,
			ActivityState.Off
		})
		{
			menu.Update(new TrayState(activity, "Sample status detail"));
			menu.Show(form, new Point(40, 40));
			await Task.Delay(30);
			// Placement limits are scaled from 96 DPI: the link's left edge at 195 px or more and
			// its bottom at 42 px or less.
			if (!productLink.Visible ||
				!header.ClientRectangle.Contains(productLink.Bounds) ||
				productLink.Left < 195 * header.DeviceDpi / 96f ||
				productLink.Bottom > 42 * header.DeviceDpi / 96f)
			{
				throw new InvalidOperationException(
					$"The upper-right LogiOn wordmark is clipped or displaced in {activity} state.");
			}
			menu.Close();
		}

		menu.Show(form, new Point(40, 40));
		// Quit is the last item, so Down from it is expected to land on the product link in the
		// header.
		menu.QuitItem.Select();
		SendMenuKey(menu, Keys.Down);
		if (!productLink.Focused)
		{
			throw new InvalidOperationException(
				$"Keyboard navigation cannot focus the LogiOn store link (host selected={host.Selected}, selectable={host.CanSelect}, link focused={productLink.Focused}, header focused={header.Focused}).");
		}
		SendMenuKey(menu, Keys.Enter);
		if (openedWebsites.Count != 2 || menu.Visible)
		{
			throw new InvalidOperationException(
				"Enter did not activate the LogiOn store link and dismiss the tray menu.");
		}

		menu.Show(form, new Point(40, 40));
		await Task.Delay(30);
		if (!productLink.Focus())
		{
			throw new InvalidOperationException("The reopened LogiOn link could not receive focus.");
		}
		SendMenuKey(menu, Keys.Space);
		if (openedWebsites.Count != 3 || menu.Visible)
		{
			throw new InvalidOperationException(
				"Space did not activate the LogiOn store link and dismiss the tray menu.");
		}

		menu.Show(form, new Point(40, 40));
		productLink.PerformClick();
		// Every URL after the first, the three keyboard and click openings, must be the product
		// site.
		if (openedWebsites.Count != 4 ||
			openedWebsites.Skip(1).Any(url => url != LogiOnLink.WebsiteUrl) ||
			menu.Visible)
		{
			throw new InvalidOperationException(
				"The LogiOn logo did not open its store page and dismiss the tray menu.");
		}
		if (wordmark.AccessibleRole != AccessibleRole.Link ||
			productLink.AccessibleRole != AccessibleRole.Link)
		{
			throw new InvalidOperationException("Brand marks are not exposed as accessible links.");
		}

		int powerClicks = 0;
		int quitClicks = 0;
		void CountPower(object? sender, EventArgs args) => powerClicks++;
		void CountQuit(object? sender, EventArgs args) => quitClicks++;
		menu.PowerItem.Click += CountPower;
		menu.QuitItem.Click += CountQuit;
		try
		{
			menu.Show(form, new Point(40, 40));
			menu.QuitItem.Select();
			// Two Downs from Quit should pass the link and reach Power. Enter then clicks Power,
			// which also runs RunAsync's toggle handler.
			SendMenuKey(menu, Keys.Down);
			SendMenuKey(menu, Keys.Down);
			SendMenuKey(menu, Keys.Enter);
			if (powerClicks != 1 || openedWebsites.Count != 4 || menu.Visible)
			{
				throw new InvalidOperationException(
					"Moving down from the LogiOn link activated the store instead of the power action.");
			}

			// A second Power click undoes that toggle, so settings is running again.
			menu.PowerItem.PerformClick();
			menu.Show(form, new Point(40, 40));
			menu.QuitItem.Select();
			SendMenuKey(menu, Keys.Down);
			SendMenuKey(menu, Keys.Up);
			SendMenuKey(menu, Keys.Enter);
			if (quitClicks != 1 || openedWebsites.Count != 4 || menu.Visible)
			{
				throw new InvalidOperationException(
					"Moving up from the LogiOn link activated the store instead of Quit.");
			}
		}
		finally
		{
			menu.PowerItem.Click -= CountPower;
			menu.QuitItem.Click -= CountQuit;
			menu.Close();
		}
	}

	/// <summary>
	/// ToggleAsync stands in for a slow startup change: it disables the item, waits, flips the
	/// check and completes the task. The menu must stay open throughout, while Escape, app clicks,
	/// focus loss and the other actions must close it. Power is clicked twice overall so RunAsync's
	/// toggle ends where it began.
	/// </summary>
	private static async Task VerifyStartupMenuAsync(TrayMenu menu, Form form)
	{
		TaskCompletionSource completion = new();
		int toggles = 0;
		async void ToggleAsync(object? sender, EventArgs args)
		{
			menu.StartupItem.Enabled = false;
			toggles++;
			await Task.Delay(30);
			menu.StartupItem.Checked = !menu.StartupItem.Checked;
			menu.StartupItem.Enabled = true;
			completion.TrySetResult();
		}
		menu.StartupItem.Click += ToggleAsync;
		try
		{
			menu.Show(form, new Point(40, 40));
			Rectangle bounds = menu.StartupItem.Bounds;
			Point point = new(bounds.Left + 10, bounds.Top + menu.StartupItem.Height / 2);
			// Calls ToolStrip's protected OnMouseDown and OnMouseUp with a point inside the
			// Startup item, so the click goes through the item hit-testing a real mouse uses.
			MouseEventArgs mouseDown = new(MouseButtons.Left, 1, point.X, point.Y, 0);
			foreach (string name in new[] { "OnMouseDown", "OnMouseUp" })
			{
				typeof(ToolStrip).GetMethod(
					name,
					System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!
					.Invoke(menu, [mouseDown]);
			}
			// The handler's synchronous part has already run, so the item is disabled and toggles
			// is 1. The delayed flip hasn't run yet.
			if (!menu.Visible || menu.StartupItem.Enabled || toggles != 1)
			{
				throw new InvalidOperationException(
					"Clicking startup did not keep the menu open while the preference updates.");
			}
			// WaitAsync throws TimeoutException if the handler doesn't finish within 2 seconds.
			await completion.Task.WaitAsync(TimeSpan.FromSeconds(2));
			if (!menu.Visible || !menu.StartupItem.Checked)
			{
				throw new InvalidOperationException(
					"Startup completion closed the menu or failed to update its checkmark.");
			}

			// A fresh source is needed because TrySetResult on the completed one would do nothing.
			completion = new();
			menu.StartupItem.Select();
			SendMenuKey(menu, Keys.Enter);
			if (!menu.Visible || menu.StartupItem.Enabled || toggles != 2)
			{
				throw new InvalidOperationException(
					"Keyboard activation of startup did not keep the menu open.");
			}
			await completion.Task.WaitAsync(TimeSpan.FromSeconds(2));
			if (!menu.Visible || menu.StartupItem.Checked)
			{
				throw new InvalidOperationException("The second startup toggle failed.");
			}

			SendMenuKey(menu, Keys.Escape);
			if (menu.Visible)
			{
				throw new InvalidOperationException("Escape did not dismiss the menu after a startup toggle.");
			}

			foreach (ToolStripDropDownCloseReason reason in new[]
			{
				ToolStripDropDownCloseReason.AppClicked,
				ToolStripDropDownCloseReason.AppFocusChange
			})
			{
				menu.Show(form, new Point(40, 40));
				menu.StartupItem.Select();
				menu.Close(reason);
				if (menu.Visible)
				{
					throw new InvalidOperationException(
						$"{reason} did not dismiss the menu with startup selected.");
				}
			}

			foreach (ToolStripMenuItem action in new[]
			{
				menu.PowerItem,
				menu.AdvancedItem,
				menu.QuitItem
			})
			{
				menu.Show(form, new Point(40, 40));
				action.PerformClick();
				if (menu.Visible)
				{
					throw new InvalidOperationException(action.Text + " did not dismiss the tray menu.");
				}
			}

			// Second Power click of this helper, restoring RunAsync's settings toggle.
			menu.PowerItem.PerformClick();
			if (!menu.AutoClose)
			{
				throw new InvalidOperationException(
					"The tray menu lost its normal automatic dismissal behavior.");
			}
		}
		finally
		{
			menu.StartupItem.Click -= ToggleAsync;
			menu.Close();
		}
	}

	/// <summary>
	/// Invokes the dropdown's protected ProcessDialogKey, the path that handles arrow, Enter, Space
	/// and Escape, without sending real keyboard input.
	/// </summary>
	private static void SendMenuKey(TrayMenu menu, Keys key)
	{
		typeof(ToolStripDropDown).GetMethod(
			"ProcessDialogKey",
			System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!
			.Invoke(menu, [key]);
	}

	/// <summary>
	/// Lazy depth-first preorder walk. Each call re-reads the current control tree, so controls
	/// added or removed later are seen.
	/// </summary>
	private static IEnumerable<Control> Descendants(Control parent)
	{
		return parent.Controls.Cast<Control>()
			.SelectMany(child => new[] { child }.Concat(Descendants(child)));
	}

	/// <summary>
	/// Renders the control at its current size into a bitmap and saves it as PNG, whatever the
	/// path's extension.
	/// </summary>
	private static void Capture(Control control, string path)
	{
		using Bitmap bitmap = new(control.Width, control.Height);
		control.DrawToBitmap(bitmap, new Rectangle(Point.Empty, bitmap.Size));
		bitmap.Save(path, System.Drawing.Imaging.ImageFormat.Png);
	}
}
