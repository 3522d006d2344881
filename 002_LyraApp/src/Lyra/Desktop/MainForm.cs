/*
 * Hosts the online Sanctuary page in an embedded WebView2 browser and a local view that chats with
 * models on the local Ollama server. The local view also has side panels for voice, memory pulls,
 * hardware sharing, the bridge credential and a passphrase vault. The constructor builds the
 * layout and wires events, and Load then runs StartAsync, which sets up the browser, may pull
 * memories and starts the hardware-share schedule. Each bridge call (pull, hardware share,
 * credential test) builds its own short-lived HttpClient with redirects off and a bearer
 * credential taken from CredentialStore. The long-lived http field serves Ollama and update
 * checks. Settings changes are saved as soon as a handler sees them, and the refreshingModels and
 * sharingNow flags stop overlapping async runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using NetHttp = System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Forms = System.Windows.Forms;
using Drawing = System.Drawing;
using Speech = System.Speech.Synthesis;
using Lyra.Core;

namespace Lyra.Desktop;

public sealed class MainForm : Forms.Form {
  /// <summary>
  /// Shared palette used by the main window, the side panels and the modal dialogs built below, so
  /// their colours stay consistent.
  /// </summary>
  private static readonly Drawing.Color Bg = Drawing.Color.FromArgb(0x0b, 0x0f, 0x12);
  private static readonly Drawing.Color Panel2 = Drawing.Color.FromArgb(0x14, 0x1b, 0x1f);
  private static readonly Drawing.Color Teal = Drawing.Color.FromArgb(0x5e, 0xea, 0xd4);
  private static readonly Drawing.Color Muted = Drawing.Color.FromArgb(0x94, 0xa3, 0xaa);

  private readonly Settings settings;
  /// <summary>
  /// Four rows, filled by BuildTopBar and the constructor: 0 is the wrapping button bar, 1 the path
  /// label, 2 the content panel and 3 the status line.
  /// </summary>
  private readonly Forms.TableLayoutPanel shell = new() { Dock = Forms.DockStyle.Fill, ColumnCount = 1, RowCount = 4 };
  /// <summary>
  /// Holds both the web view and the local panel filling the same area; the top-bar buttons show
  /// one and hide the other.
  /// </summary>
  private readonly Forms.Panel content = new() { Dock = Forms.DockStyle.Fill };
  private readonly Forms.Label modelState = new() { Dock = Forms.DockStyle.Fill, ForeColor = Muted };
  /// <summary>
  /// Starts disabled and is enabled only when a model is selected at the end of RefreshModelsAsync
  /// or SendLocalAsync.
  /// </summary>
  private readonly Forms.Button send = new() { Text = "Send (Enter)", ForeColor = Bg, BackColor = Teal, FlatStyle = Forms.FlatStyle.Flat, AutoSize = true, Enabled = false };
  /// <summary>
  /// Set while RefreshModelsAsync runs, so a second click or a view switch during a check returns
  /// at once instead of clearing the list mid-check.
  /// </summary>
  private bool refreshingModels;
  private readonly Microsoft.Web.WebView2.WinForms.WebView2 web = new() { Dock = Forms.DockStyle.Fill, DefaultBackgroundColor = Bg };
  private readonly Forms.Panel local = new() { Dock = Forms.DockStyle.Fill, BackColor = Bg, Visible = false, Padding = new Forms.Padding(16) };
  private readonly Forms.Label status = new() { Dock = Forms.DockStyle.Bottom, Height = 24, ForeColor = Muted, BackColor = Panel2, TextAlign = Drawing.ContentAlignment.MiddleLeft, Padding = new Forms.Padding(8, 0, 0, 0) };
  private readonly Speech.SpeechSynthesizer synth = new();
  /// <summary>
  /// Used for the Ollama calls and the update download; the model check adds its own 15-second
  /// cancellation token on top of this timeout.
  /// </summary>
  private readonly NetHttp.HttpClient http = new() { Timeout = TimeSpan.FromMinutes(10) };

  // Local controls
  private readonly Forms.TextBox transcript = new() { Multiline = true, ReadOnly = true, ScrollBars = Forms.ScrollBars.Vertical, Dock = Forms.DockStyle.Fill, BackColor = Panel2, ForeColor = Drawing.Color.White, BorderStyle = Forms.BorderStyle.None, Font = new Drawing.Font("Segoe UI", 10.5f) };
  private readonly Forms.TextBox input = new() { Multiline = true, Dock = Forms.DockStyle.Fill, BackColor = Panel2, ForeColor = Drawing.Color.White, Font = new Drawing.Font("Segoe UI", 10.5f) };
  private readonly Forms.ComboBox models = new() { DropDownStyle = Forms.ComboBoxStyle.DropDownList, Width = 220 };
  private readonly Forms.ComboBox voices = new() { DropDownStyle = Forms.ComboBoxStyle.DropDownList, Width = 240 };
  private readonly Forms.CheckBox readAloud = new() { Text = "Read Lyra's local replies aloud", ForeColor = Drawing.Color.White, AutoSize = true };
  private readonly Forms.CheckBox pullOnLaunch = new() { Text = "Pull recent memories when Lyra opens (outbound only)", ForeColor = Drawing.Color.White, AutoSize = true };
  private readonly Forms.CheckBox shareHardware = new() { Text = "Share hardware status with the Sanctuary (off by default)", ForeColor = Drawing.Color.White, AutoSize = true };
  private readonly Forms.ComboBox shareEvery = new() { DropDownStyle = Forms.ComboBoxStyle.DropDownList, Width = 150 };
  /// <summary>
  /// A maximum height of 0 means no height limit, so long messages wrap at 440 pixels and grow
  /// downward.
  /// </summary>
  private readonly Forms.Label shareState = new() { ForeColor = Muted, AutoSize = true, MaximumSize = new Drawing.Size(440, 0) };
  private readonly HardwareProbe probe = new();
  private readonly Forms.TextBox syncLog = new() { Multiline = true, ReadOnly = true, Height = 110, Dock = Forms.DockStyle.Top, BackColor = Panel2, ForeColor = Muted, BorderStyle = Forms.BorderStyle.None, ScrollBars = Forms.ScrollBars.Vertical };
  /// <summary>
  /// A Windows Forms timer raises Tick on the UI thread, so the share handler can update labels
  /// directly; it stays disabled until ApplyShareSchedule enables it.
  /// </summary>
  private readonly Forms.Timer shareTimer = new();
  /// <summary>
  /// Null until the first successful share in this session; HardwareShare.ShouldShare receives it
  /// to decide whether a scheduled send is due.
  /// </summary>
  private DateTime? lastShareUtc;
  /// <summary>
  /// True while a hardware share is in flight, so a timer tick and a manual click cannot send two
  /// reports at once.
  /// </summary>
  private bool sharingNow;

  private LocalChatLog chat;
  /// <summary>
  /// Attachments waiting for the next local message as name and text pairs; a file that could not
  /// be read is stored with a bracketed note instead of its text. It is emptied only by Clear or by
  /// a successful send.
  /// </summary>
  private readonly List<(string Name, string Text)> pending = new();
  /// <summary>
  /// Attachment limits: at most 8,000 characters from one file, 24,000 characters across all
  /// pending files, and files over 524,288 bytes are not read at all.
  /// </summary>
  private const int MaxAttachCharsEach = 8_000;
  private const int MaxAttachCharsTotal = 24_000;
  private const int MaxAttachBytes = 512 * 1024;
  private readonly CredentialStore creds;

  public MainForm(Settings s) {
    settings = s;
    Text = "Lyra · Sanctuary  v1.3.0";
    Width = 1360; Height = 900; BackColor = Bg;
    StartPosition = Forms.FormStartPosition.CenterScreen; MinimumSize = new Drawing.Size(1040, 700); AutoScaleMode = Forms.AutoScaleMode.Dpi;
    // If the icon cannot be extracted, the form keeps its default icon.
    try { Icon = Drawing.Icon.ExtractAssociatedIcon(Forms.Application.ExecutablePath); } catch { }
    http.DefaultRequestHeaders.UserAgent.ParseAdd("Lyra-Desktop/1.3.0");
    // chat must be created before BuildLocal, whose last step fills the transcript from
    // chat.Recent.
    chat = new LocalChatLog(settings.DataHome);
    creds = new CredentialStore(Program.SettingsDir, new DpapiProtector());

    shell.ColumnStyles.Add(new Forms.ColumnStyle(Forms.SizeType.Percent, 100));
    // Row heights: the top bar sizes to its wrapped buttons, the path label and status line take
    // 36 pixels each, and the content row takes the rest.
    shell.RowStyles.Add(new Forms.RowStyle(Forms.SizeType.AutoSize));
    shell.RowStyles.Add(new Forms.RowStyle(Forms.SizeType.Absolute, 36));
    shell.RowStyles.Add(new Forms.RowStyle(Forms.SizeType.Percent, 100));
    shell.RowStyles.Add(new Forms.RowStyle(Forms.SizeType.Absolute, 36));
    Controls.Add(shell);
    BuildTopBar();
    BuildLocal();
    // The local panel was built with Visible false, so the web view is what shows first.
    content.Controls.Add(web); content.Controls.Add(local);
    shell.Controls.Add(content, 0, 2);
    status.Dock = Forms.DockStyle.Fill; shell.Controls.Add(status, 0, 3);

    // Startup work waits for Load so the window appears first. The timer Tick is wired here, but
    // the timer only runs once ApplyShareSchedule enables it.
    Load += async (_, _) => await StartAsync();
    shareTimer.Tick += async (_, _) => await ShareHardwareAsync(fromTimer: true);
    // Stops any speech still playing when the window closes.
    FormClosing += (_, _) => synth.SpeakAsyncCancelAll();
  }

  // ---- Top bar -----------------------------------------------------------
  private void BuildTopBar() {
    // WrapContents with GrowAndShrink lets the buttons flow onto extra lines on a narrow window,
    // and the AutoSize shell row grows with them.
    var bar = new Forms.FlowLayoutPanel { Dock = Forms.DockStyle.Fill, AutoSize = true, AutoSizeMode = Forms.AutoSizeMode.GrowAndShrink, BackColor = Panel2, Padding = new Forms.Padding(8, 6, 8, 6), WrapContents = true };
    bar.Controls.Add(new Forms.Label { Text = "Lyra.", ForeColor = Teal, Font = new Drawing.Font("Consolas", 13f, Drawing.FontStyle.Bold), AutoSize = true, Margin = new Forms.Padding(4, 4, 12, 0) });
    bar.Controls.Add(Btn("Sanctuary (online)", (_, _) => { local.Visible = false; web.Visible = true; }));
    // Switching to the local view starts a model refresh without awaiting it; the refreshingModels
    // guard drops repeats.
    bar.Controls.Add(Btn("Local (this computer)", (_, _) => { web.Visible = false; local.Visible = true; _ = RefreshModelsAsync(); }));
    bar.Controls.Add(Btn("Pull memories now", async (_, _) => await PullAsync(manual: true)));
    bar.Controls.Add(Btn("Bridge connection…", (_, _) => ShowBridgeDialog()));
    bar.Controls.Add(Btn("Check for update", async (_, _) => await CheckUpdateAsync()));
    // Shows the program folder without its trailing backslash and the data home. AutoEllipsis
    // shortens the label when it is too wide, and the tooltip below carries the full text.
    var pathLabel = new Forms.Label { Text = $"v1.3.0 · 2026.11.17-hardware-share-1 · program {AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\')} · home {settings.DataHome}", ForeColor = Muted, Dock = Forms.DockStyle.Fill, AutoEllipsis = true, TextAlign = Drawing.ContentAlignment.MiddleLeft };
    new Forms.ToolTip().SetToolTip(pathLabel, pathLabel.Text);
    shell.Controls.Add(bar, 0, 0);
    shell.Controls.Add(pathLabel, 0, 1);
  }
  /// <summary>
  /// Shared factory for the flat top-bar buttons; the handler passed in is attached to Click.
  /// </summary>
  private Forms.Button Btn(string t, EventHandler h) { var b = new Forms.Button { Text = t, AutoSize = true, FlatStyle = Forms.FlatStyle.Flat, ForeColor = Drawing.Color.White, BackColor = Bg, Margin = new Forms.Padding(4, 0, 4, 0), FlatAppearance = { BorderColor = Teal } }; b.Click += h; return b; }

  // ---- Local view --------------------------------------------------------
  private void BuildLocal() {
    // The chat column takes 62 percent of the width and the side panel 38 percent.
    var grid = new Forms.TableLayoutPanel { Dock = Forms.DockStyle.Fill, ColumnCount = 2, RowCount = 1, BackColor = Bg };
    grid.ColumnStyles.Add(new Forms.ColumnStyle(Forms.SizeType.Percent, 62));
    grid.ColumnStyles.Add(new Forms.ColumnStyle(Forms.SizeType.Percent, 38));

    var main = new Forms.TableLayoutPanel { Dock = Forms.DockStyle.Fill, RowCount = 6, ColumnCount = 1 };
    main.ColumnStyles.Add(new Forms.ColumnStyle(Forms.SizeType.Percent, 100));
    // Rows of the chat column: header note, model buttons, model state, transcript (fills the
    // remaining height), input box and the bottom button row.
    main.RowStyles.Add(new Forms.RowStyle(Forms.SizeType.Absolute, 54));
    main.RowStyles.Add(new Forms.RowStyle(Forms.SizeType.Absolute, 42));
    main.RowStyles.Add(new Forms.RowStyle(Forms.SizeType.Absolute, 64));
    main.RowStyles.Add(new Forms.RowStyle(Forms.SizeType.Percent, 100));
    main.RowStyles.Add(new Forms.RowStyle(Forms.SizeType.Absolute, 90));
    main.RowStyles.Add(new Forms.RowStyle(Forms.SizeType.Absolute, 48));
    main.Controls.Add(new Forms.Label { Text = "Local Lyra — runs only on this computer through Ollama (127.0.0.1:11434). Separate from the online Sanctuary's history.", ForeColor = Muted, Dock = Forms.DockStyle.Fill }, 0, 0);
    var modelRow = new Forms.FlowLayoutPanel { Dock = Forms.DockStyle.Fill, WrapContents = false };
    Forms.Button refresh = new() { Text = "Refresh models", AutoSize = true };
    refresh.Click += async (_, _) => await RefreshModelsAsync();
    Forms.Button setup = new() { Text = "Ollama setup…", AutoSize = true };
    setup.Click += (_, _) => Forms.MessageBox.Show("If Ollama is missing, install it from https://ollama.com/download/windows.\n\nOpen Ollama on this computer, then click Refresh models.\n\nIf no chat models are installed, choose one yourself in PowerShell, for example:\nollama pull llama3.1\n\nThat command downloads a model and uses disk space; Lyra does not run it automatically. Embedding-only models cannot chat. Older Ollama versions may need updating to report capabilities.", "Local Ollama setup");
    modelRow.Controls.Add(refresh);
    modelRow.Controls.Add(setup);
    main.Controls.Add(modelRow, 0, 1);
    main.Controls.Add(modelState, 0, 2);
    main.Controls.Add(transcript, 0, 3);
    main.Controls.Add(input, 0, 4);
    var bottomRow = new Forms.FlowLayoutPanel { Dock = Forms.DockStyle.Fill, WrapContents = false, AutoScroll = true };
    send.Click += async (_, _) => await SendLocalAsync();
    // Enter sends and Shift+Enter inserts a new line; SuppressKeyPress stops the Enter key from
    // also adding a line break to the draft.
    input.KeyDown += async (_, e) => { if (e.KeyCode == Forms.Keys.Return && !e.Shift) { e.SuppressKeyPress = true; await SendLocalAsync(); } };
    // The type test skips a null selection, so clearing the list never overwrites the saved model.
    // A selection made in code by RefreshModelsAsync is saved like a user's choice.
    models.SelectedIndexChanged += (_, _) => { if (models.SelectedItem is string m) { settings.LocalModel = m; settings.Save(); } };
    var attachBtn = new Forms.Button { Text = "Attach files…", AutoSize = true, ForeColor = Drawing.Color.White, FlatStyle = Forms.FlatStyle.Flat };
    attachBtn.Click += (_, _) => AttachFiles();
    var clearBtn = new Forms.Button { Text = "Clear", AutoSize = true, ForeColor = Drawing.Color.White, FlatStyle = Forms.FlatStyle.Flat };
    // Only the pending attachments are dropped; the typed draft stays in the input box.
    clearBtn.Click += (_, _) => { pending.Clear(); SetStatus("Attachments cleared."); };
    bottomRow.Controls.Add(models);
    bottomRow.Controls.Add(send);
    bottomRow.Controls.Add(attachBtn);
    bottomRow.Controls.Add(clearBtn);
    main.Controls.Add(bottomRow, 0, 5);

    var side = new Forms.FlowLayoutPanel { Dock = Forms.DockStyle.Fill, FlowDirection = Forms.FlowDirection.TopDown, WrapContents = false, Padding = new Forms.Padding(12, 0, 0, 0), AutoScroll = true };
    var voiceLabel = new Forms.Label { Text = "Voice (installed Windows voices only)", ForeColor = Teal, Font = new Drawing.Font("Segoe UI", 11f, Drawing.FontStyle.Bold), AutoSize = true, Margin = new Forms.Padding(0, 10, 0, 4) };
    side.Controls.Add(voiceLabel);
    side.Controls.Add(voices);
    var voiceBtns = new Forms.FlowLayoutPanel { AutoSize = true };
    Forms.Button testBtn = new() { Text = "Test voice", AutoSize = true, ForeColor = Drawing.Color.White, FlatStyle = Forms.FlatStyle.Flat };
    testBtn.Click += (_, _) => Speak("Hello Alrolio. This is Lyra, speaking with a voice installed on this computer.");
    Forms.Button stop = new() { Text = "Stop", AutoSize = true, ForeColor = Drawing.Color.White, FlatStyle = Forms.FlatStyle.Flat };
    stop.Click += (_, _) => synth.SpeakAsyncCancelAll();
    voiceBtns.Controls.Add(testBtn); voiceBtns.Controls.Add(stop);
    side.Controls.Add(voiceBtns);
    // Reflects the saved setting, and every later toggle is saved at once.
    readAloud.Checked = settings.ReadAloud;
    readAloud.CheckedChanged += (_, _) => { settings.ReadAloud = readAloud.Checked; settings.Save(); };
    side.Controls.Add(readAloud);
    side.Controls.Add(new Forms.Label { Text = "Memories from the Sanctuary (pull only)", ForeColor = Teal, Font = new Drawing.Font("Segoe UI", 11f, Drawing.FontStyle.Bold), AutoSize = true, Margin = new Forms.Padding(0, 10, 0, 4) });
    side.Controls.Add(new Forms.Label { Text = "Uses the bridge credential already set on this computer (DELL_SYNC_SECRET). Nothing on this computer is sent up. This is the recent window, not a full mirror.", ForeColor = Muted, MaximumSize = new Drawing.Size(440, 0), AutoSize = true });
    pullOnLaunch.Checked = settings.PullOnLaunch;
    // The first time the box is ticked, the user is asked to consent. Declining sets Checked back
    // to false, which runs this handler again and saves PullOnLaunch as false before the outer
    // call returns. Consent is remembered, so the question is asked only once.
    pullOnLaunch.CheckedChanged += (_, _) => {
      if (pullOnLaunch.Checked && !settings.PullConsentGiven) {
        if (Forms.MessageBox.Show("Allow Lyra to pull the latest 50 approved memories from the Sanctuary each time she opens?\n\nOutbound only. Nothing on this computer is uploaded. You can turn this off any time.", "Consent", Forms.MessageBoxButtons.YesNo) != Forms.DialogResult.Yes) { pullOnLaunch.Checked = false; return; }
        settings.PullConsentGiven = true;
      }
      settings.PullOnLaunch = pullOnLaunch.Checked; settings.Save();
    };
    side.Controls.Add(pullOnLaunch);
    syncLog.Width = 440;
    side.Controls.Add(syncLog);

    side.Controls.Add(new Forms.Label { Text = "Hardware status (optional)", ForeColor = Teal, Font = new Drawing.Font("Segoe UI", 11f, Drawing.FontStyle.Bold), AutoSize = true, Margin = new Forms.Padding(0, 10, 0, 4) });
    side.Controls.Add(new Forms.Label { Text = "While this window is open, Lyra can report read-only hardware numbers to the Sanctuary: CPU load, memory, C: and D: free space, GPU load, VRAM and temperature, battery and whether local Ollama is answering. Never files, chats, keys or paths — and nothing can be controlled back. Off until you turn it on.", ForeColor = Muted, MaximumSize = new Drawing.Size(440, 0), AutoSize = true });
    // Starts ticked only when sharing was left on and consent was recorded.
    shareHardware.Checked = settings.HardwareShareOn && settings.HardwareShareConsent;
    // Follows the same consent pattern as the pull option; declining unticks the box, which
    // re-runs the handler with sharing off.
    shareHardware.CheckedChanged += (_, _) => {
      if (shareHardware.Checked && !settings.HardwareShareConsent) {
        if (Forms.MessageBox.Show("Allow Lyra to send read-only hardware numbers (CPU load, memory, disk space, GPU load/VRAM/temperature, battery, whether Ollama is running) to the Sanctuary while this window is open?\n\nNothing else leaves this computer: no files, no chats, no keys, no paths. Nothing can be controlled back. You can turn this off any time.", "Consent", Forms.MessageBoxButtons.YesNo) != Forms.DialogResult.Yes) { shareHardware.Checked = false; return; }
        settings.HardwareShareConsent = true;
      }
      settings.HardwareShareOn = shareHardware.Checked; settings.Save();
      // Re-evaluates the timer at once, so turning sharing off stops further ticks.
      ApplyShareSchedule();
      shareState.Text = shareHardware.Checked ? "Sharing on — the first report goes out now." : "Sharing off. Nothing is being sent.";
      // The immediate report goes through the scheduled path, so HardwareShare.ShouldShare still
      // decides whether a send is due now.
      if (shareHardware.Checked) _ = ShareHardwareAsync(fromTimer: true);
    };
    side.Controls.Add(shareHardware);
    // Produces the labels "1 minute", "5 minutes", "15 minutes" and "60 minutes"; MinutesFromLabel
    // reads the number back from the label.
    foreach (int n in new[] { 1, 5, 15, 60 }) shareEvery.Items.Add(n == 1 ? "1 minute" : $"{n} minutes");
    // Picks the first label that starts with the normalised interval. For 15 that is "15 minutes",
    // because "1 minute" does not start with "15". If nothing matches, it falls back to "5
    // minutes". It is set before the handler is attached, so building the panel saves nothing.
    shareEvery.SelectedItem = shareEvery.Items.Cast<object>().FirstOrDefault(i => i.ToString()!.StartsWith(HardwareShare.IntervalMinutes(settings.HardwareShareMinutes).ToString())) ?? shareEvery.Items[1];
    // Saves the new interval and reapplies the timer interval right away.
    shareEvery.SelectedIndexChanged += (_, _) => { settings.HardwareShareMinutes = MinutesFromLabel(shareEvery.SelectedItem as string); settings.Save(); ApplyShareSchedule(); };
    var everyRow = new Forms.FlowLayoutPanel { AutoSize = true, WrapContents = false };
    everyRow.Controls.Add(new Forms.Label { Text = "Every", ForeColor = Muted, AutoSize = true, Margin = new Forms.Padding(0, 8, 4, 0) });
    everyRow.Controls.Add(shareEvery);
    Forms.Button shareNowBtn = new() { Text = "Send hardware status now", AutoSize = true, ForeColor = Drawing.Color.White, FlatStyle = Forms.FlatStyle.Flat };
    // A manual send passes fromTimer false, which skips the interval check and reports a message
    // even when sharing is off.
    shareNowBtn.Click += async (_, _) => await ShareHardwareAsync(fromTimer: false);
    everyRow.Controls.Add(shareNowBtn);
    side.Controls.Add(everyRow);
    side.Controls.Add(shareState);

    side.Controls.Add(new Forms.Label { Text = "Face", ForeColor = Teal, Font = new Drawing.Font("Segoe UI", 11f, Drawing.FontStyle.Bold), AutoSize = true, Margin = new Forms.Padding(0, 10, 0, 4) });
    side.Controls.Add(new Forms.Label { Text = "The animated face lives in the Sanctuary view. This window is ready to host a future 2D/3D face.", ForeColor = Muted, MaximumSize = new Drawing.Size(440, 0), AutoSize = true });
    side.Controls.Add(new Forms.Label { Text = "Sealed vault (this computer only)", ForeColor = Teal, Font = new Drawing.Font("Segoe UI", 11f, Drawing.FontStyle.Bold), AutoSize = true, Margin = new Forms.Padding(0, 10, 0, 4) });
    side.Controls.Add(new Forms.Label { Text = "Encrypt a copy of the local chat history with a passphrase only you know. The readable copy is never removed without asking.", ForeColor = Muted, MaximumSize = new Drawing.Size(440, 0), AutoSize = true });
    var vaultRow = new Forms.FlowLayoutPanel { AutoSize = true };
    Forms.Button sealBtn = new() { Text = "Seal local chat…", AutoSize = true, ForeColor = Drawing.Color.White, FlatStyle = Forms.FlatStyle.Flat };
    // Sealing and opening both prompt for a passphrase through PromptPassphrase and use
    // LocalVault.
    sealBtn.Click += (_, _) => SealLocalChat();
    Forms.Button openBtn = new() { Text = "Open sealed chat…", AutoSize = true, ForeColor = Drawing.Color.White, FlatStyle = Forms.FlatStyle.Flat };
    openBtn.Click += (_, _) => OpenSealedChat();
    vaultRow.Controls.Add(sealBtn); vaultRow.Controls.Add(openBtn);
    side.Controls.Add(vaultRow);

    grid.Controls.Add(main, 0, 0);
    grid.Controls.Add(side, 1, 0);
    local.Controls.Add(grid);

    // Replays the last 40 saved lines. Lines with role "user" get the user's label, and any other
    // role is shown as Lyra with the model recorded on that line.
    foreach (var l in chat.Recent(40)) transcript.AppendText((l.Role == "user" ? "Alrolio" : $"Lyra ({l.Model})") + ": " + l.Text + "\r\n\r\n");
  }

  // ---- Web + voice -------------------------------------------------------
  private async Task StartAsync() {
    // Voices are loaded before the browser setup, so speech works even if the WebView2 runtime
    // turns out to be missing.
    LoadVoices();
    try {
      // The browser profile lives under the settings folder, apart from the data home.
      var userData = Path.Combine(Program.SettingsDir, "WebView2");
      var env = await Microsoft.Web.WebView2.Core.CoreWebView2Environment.CreateAsync(null, userData);
      await web.EnsureCoreWebView2Async(env);
      var core = web.CoreWebView2;
      core.Settings.AreDevToolsEnabled = false; core.Settings.IsStatusBarEnabled = false;
      core.Settings.AreDefaultContextMenusEnabled = true;
      // Navigation to an origin that WebMessageGate does not trust is cancelled and offered to the
      // normal browser instead. A URI that cannot be parsed gives an empty origin and goes through
      // the same check.
      core.NavigationStarting += (_, e) => { if (!WebMessageGate.IsTrustedOrigin(OriginOf(e.Uri))) { e.Cancel = true; OpenExternal(e.Uri); } };
      // No popup window is ever opened: a trusted target replaces the current page, and any other
      // target is offered externally.
      core.NewWindowRequested += (_, e) => { e.Handled = true; if (WebMessageGate.IsTrustedOrigin(OriginOf(e.Uri))) core.Navigate(e.Uri); else OpenExternal(e.Uri); };
      core.WebMessageReceived += OnWebMessage;
      core.Navigate(settings.Sanctuary);
      SetStatus($"Sanctuary (online) loaded from {settings.Sanctuary}. Local Ollama is only used in the Local view.");
    } catch (Microsoft.Web.WebView2.Core.WebView2RuntimeNotFoundException) {
      // Only a missing runtime is handled here; the view switches to local, and the pull and share
      // steps below still run.
      SetStatus("Microsoft Edge WebView2 Runtime is missing. Install it from Microsoft, then reopen Lyra. Local view still works.");
      web.Visible = false; local.Visible = true;
    }
    // The launch pull needs both the saved option and recorded consent, and it is awaited before
    // the share schedule is applied.
    if (settings.PullOnLaunch && settings.PullConsentGiven) await PullAsync(manual: false);
    ApplyShareSchedule();
    // The first share is fire-and-forget; its outcome shows up in shareState.
    if (settings.HardwareShareOn && settings.HardwareShareConsent) _ = ShareHardwareAsync(fromTimer: true);
  }

  private void ApplyShareSchedule() {
    // The interval is converted from minutes to milliseconds, so a 15-minute setting gives
    // 900,000.
    shareTimer.Interval = HardwareShare.IntervalMinutes(settings.HardwareShareMinutes) * 60_000;
    // The timer runs only when sharing is on, consent was given and a credential loads. Without a
    // credential, no ticks are raised at all.
    shareTimer.Enabled = settings.HardwareShareOn && settings.HardwareShareConsent && !string.IsNullOrEmpty(creds.Load());
  }
  /// <summary>
  /// Reads the leading digits of a label, so "15 minutes" gives 15; a null label or one without
  /// digits gives 5.
  /// </summary>
  private static int MinutesFromLabel(string? label) => int.TryParse(new string((label ?? "").TakeWhile(char.IsDigit).ToArray()), out int m) ? m : 5;

  /// <summary>Sends read-only hardware numbers to the Sanctuary when sharing is on and consented.
  /// Scheduled sends also obey the interval. Failures are shown plainly.</summary>
  private async Task ShareHardwareAsync(bool fromTimer) {
    // Drops a call while another share is running, for example a tick that arrives during a manual
    // send.
    if (sharingNow) return;
    // A manual click explains why nothing was sent; timer calls return silently.
    if (!settings.HardwareShareOn || !settings.HardwareShareConsent) { if (!fromTimer) shareState.Text = "Hardware sharing is off."; return; }
    // Only timer-driven calls consult the interval; a manual click sends regardless of when the
    // last report went out.
    if (fromTimer && !HardwareShare.ShouldShare(settings.HardwareShareOn, settings.HardwareShareConsent, DateTime.UtcNow, lastShareUtc, settings.HardwareShareMinutes)) return;
    var secret = creds.Load();
    // The credential is checked before any hardware is read, so nothing is collected without one.
    if (string.IsNullOrEmpty(secret)) { shareState.Text = "Not shared: no bridge credential on this computer. Use 'Bridge connection…' first."; return; }
    sharingNow = true;
    try {
      // Hardware is read on a thread-pool thread so the window stays responsive; the await resumes
      // on the UI thread, where the labels are updated.
      var readings = await Task.Run(() => probe.Collect());
      var json = HardwareShare.BuildPayload(readings, device: HardwareShare.DeviceLabel);
      // Redirects are off, so a redirect answer comes back as a non-200 status and counts as not
      // shared.
      using var http = new NetHttp.HttpClient(new NetHttp.HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(20) };
      http.DefaultRequestHeaders.UserAgent.ParseAdd("Lyra-Desktop/1.3.0");
      http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", secret);
      shareState.Text = "Reading hardware (read-only)…";
      // The URL is built by plain concatenation, so settings.Sanctuary must end with a slash.
      var resp = await http.PostAsync(settings.Sanctuary + "api/public/dell-sync", new StringContent(json, Encoding.UTF8, "application/json"));
      // Only an exact 200 counts as success; any other status, including other 2xx codes, goes to
      // the not-shared branch.
      if (resp.StatusCode == System.Net.HttpStatusCode.OK) {
        lastShareUtc = DateTime.UtcNow;
        // Stopping and re-enabling the timer restarts its countdown, so the next tick comes a full
        // interval after this report.
        shareTimer.Stop(); ApplyShareSchedule(); // the next scheduled share counts from this one
        var accepted = HardwareShare.AcceptedFromResponse(await resp.Content.ReadAsStringAsync());
        shareState.Text = $"Hardware status shared at {DateTime.Now:t} — {accepted} reading(s) accepted. Only numbers left this computer.";
        SetStatus(shareState.Text);
      } else shareState.Text = $"Not shared: the bridge answered {(int)resp.StatusCode}. Nothing changed. Credential not shown.";
    } catch (Exception ex) {
      // Only the exception type name is shown, not its message.
      shareState.Text = "Not shared: " + ex.GetType().Name + ". Nothing changed.";
    } finally { sharingNow = false; }
  }
  /// <summary>
  /// Keeps the scheme, host and any non-default port and drops the path and query. Text that is not
  /// an absolute URI gives an empty string.
  /// </summary>
  private static string OriginOf(string uri) => Uri.TryCreate(uri, UriKind.Absolute, out var u) ? u.GetLeftPart(UriPartial.Authority) : "";
  /// <summary>
  /// Only absolute http or https links are considered, and each one opens in the default browser
  /// through the shell only after the user says yes.
  /// </summary>
  private static void OpenExternal(string uri) { if (Uri.TryCreate(uri, UriKind.Absolute, out var u) && (u.Scheme == "https" || u.Scheme == "http") && Forms.MessageBox.Show("Open this link in your normal browser?\n\n" + u, "Lyra", Forms.MessageBoxButtons.YesNo) == Forms.DialogResult.Yes) System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(u.ToString()) { UseShellExecute = true }); }

  private void OnWebMessage(object? sender, Microsoft.Web.WebView2.Core.CoreWebView2WebMessageReceivedEventArgs e) {
    string json;
    // If reading the message as JSON throws, the message is ignored.
    try { json = e.WebMessageAsJson; } catch { return; }
    // WebMessageGate.Parse receives the sender's source as well as the JSON; a null result means
    // the message is dropped without an answer.
    var command = WebMessageGate.Parse(e.Source, json);
    if (command is null) return;
    switch (command.Name) {
      case "speak": Speak(command.Text!); break;
      case "stop-voice": synth.SpeakAsyncCancelAll(); break;
      // Answers the page with a small JSON object holding ok and the app version.
      case "status": web.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(new { ok = true, version = "1.3.0" })); break;
    }
  }

  private void LoadVoices() {
    // Only enabled voices are offered, reduced to name and gender for VoicePicker.
    var installed = synth.GetInstalledVoices().Where(v => v.Enabled).Select(v => new InstalledVoice(v.VoiceInfo.Name, v.VoiceInfo.Gender.ToString())).ToList();
    voices.Items.Clear();
    foreach (var voice in installed) voices.Items.Add(voice.Name);
    // VoicePicker chooses from the installed list using the saved voice; a null pick leaves the
    // list unselected.
    var pick = VoicePicker.Pick(installed, settings.Voice);
    if (pick is not null) voices.SelectedItem = pick;
    // The handler is attached after the initial selection, so loading voices does not save a
    // setting; it is attached once, because LoadVoices runs once from StartAsync.
    voices.SelectedIndexChanged += (_, _) => { settings.Voice = voices.SelectedItem as string; settings.Save(); };
  }

  private void Speak(string text) {
    try {
      // Cancelling first makes new text replace whatever is playing instead of queuing behind it.
      synth.SpeakAsyncCancelAll();
      // The voice is reselected on every call, so a change in the list takes effect at the next
      // utterance.
      if (voices.SelectedItem is string name) synth.SelectVoice(name);
      synth.SetOutputToDefaultAudioDevice();
      synth.SpeakAsync(text);
    } catch (Exception ex) { SetStatus("Voice unavailable: " + ex.Message); }
  }

  // ---- Local Ollama chat -------------------------------------------------
  private async Task RefreshModelsAsync() {
    if (refreshingModels) return;
    refreshingModels = true;
    // The saved model is captured before the list is cleared, because the list's own handler saves
    // whatever is selected.
    var savedModel = settings.LocalModel;
    // Both controls stay disabled during the check, so nothing can be sent to a model that is
    // being verified.
    models.Enabled = false; send.Enabled = false; models.Items.Clear();
    modelState.Text = "Checking local Ollama and installed chat capabilities…";
    try {
      // One 15-second token covers the tag listing and every per-model show request together.
      using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(15));
      string body;
      using (var r = await http.GetAsync(OllamaEndpoint.Build("/api/tags"), timeout.Token)) { r.EnsureSuccessStatusCode(); body = await r.Content.ReadAsStringAsync(); }
      using var doc = JsonDocument.Parse(body);
      var names = new List<string>();
      // A reply without a "models" array throws here and ends in the catch below.
      var installed = doc.RootElement.GetProperty("models").EnumerateArray().ToList();
      foreach (var m in installed) {
        var name = m.GetProperty("name").GetString();
        if (string.IsNullOrEmpty(name)) continue;
        // Each installed model is asked for its details, and one failed request aborts the whole
        // refresh.
        using var showResponse = await http.PostAsync(OllamaEndpoint.Build("/api/show"), new StringContent(JsonSerializer.Serialize(new { model = name }), Encoding.UTF8, "application/json"), timeout.Token);
        showResponse.EnsureSuccessStatusCode();
        // A model is listed only if OllamaModels.SupportsChat accepts its show response, so
        // embedding-only models do not appear.
        if (OllamaModels.SupportsChat(await showResponse.Content.ReadAsStringAsync())) names.Add(name);
      }
      foreach (var n in names) models.Items.Add(n);
      // Preference order is the saved model, then three fixed names, each counted only if it was
      // verified. If none match, the first verified model is chosen.
      var pick = new[] { savedModel, "lyra:latest", "qwen2.5:14b", "llama3.1:latest" }.FirstOrDefault(p => p != null && names.Contains(p));
      if (pick != null) models.SelectedItem = pick; else if (names.Count > 0) models.SelectedIndex = 0;
      // Three outcomes: some verified models, a running server with nothing installed, or
      // installed models none of which report chat.
      modelState.Text = names.Count > 0 ? $"Local Ollama: {names.Count} verified chat model(s)." : installed.Count == 0 ? "Ollama is running but has no models installed. Use Ollama setup…, then Refresh models." : "No installed model reports chat support. Use Ollama setup… to add a chat model or update Ollama, then Refresh models.";
      SetStatus(modelState.Text);
    } catch { modelState.Text = "Ollama did not complete the local model check. Start/check Ollama at 127.0.0.1:11434, use Ollama setup…, then Refresh models."; SetStatus(modelState.Text); } finally { models.Enabled = true; send.Enabled = models.SelectedItem is string; refreshingModels = false; }
  }

  private async Task SendLocalAsync() {
    var text = input.Text.Trim();
    // A message with attachments but no typed text is still sent.
    if (text.Length == 0 && pending.Count == 0) return;
    if (models.SelectedItem is not string model) { SetStatus("Choose a local model first (Ollama must be running)."); return; }
    // Input is locked for the whole request so the draft cannot change while the reply streams.
    input.Enabled = false; send.Enabled = false;
    try {
      var outgoing = text;
      if (pending.Count > 0) {
        // Each file becomes a "--- name ---" header followed by its text or its bracketed note.
        var block = string.Join("\n", pending.Select(p => $"--- {p.Name} ---\n{p.Text}"));
        // With text "hi" and one file, the outgoing message is "hi", a blank line, the bracketed
        // sharing note, then the file block; with no text, the note comes first.
        outgoing = (text.Length > 0 ? text + "\n\n" : "") + $"[Files Alrolio chose to share with local Lyra — never uploaded]\n{block}";
      }
      // The last 12 saved lines form the history. Saved user lines hold the full outgoing text, so
      // earlier attachments are resent as history.
      var history = new List<object>(chat.Recent(12).Select(l => new { role = l.Role, content = l.Text }));
      var memories = new MemoryMirror(settings.DataHome);
      // Memory recall uses only the typed text, not the attachment contents, and asks for up to 8
      // memories.
      var recalled = memories.Recall(text, 8);
      // Messages go in this order: a system prompt built from the recalled memories and the total
      // number held locally, then the history, then the new user message.
      var messages = new List<object> { new { role = "system", content = MemoryMirror.IdentityPrompt(recalled, memories.Load().Count) } };
      messages.AddRange(history);
      messages.Add(new { role = "user", content = outgoing });
      // The transcript shows the typed text and a file count, not the file contents.
      transcript.AppendText($"Alrolio: {text}{(pending.Count > 0 ? $"  [+{pending.Count} file(s)]" : "")}\r\n\r\nLyra ({model}): ");
      // With stream set, the server answers with one JSON object per line, read one at a time
      // below.
      var body = new { model, messages, stream = true };
      var json = JsonSerializer.Serialize(body);
      using var req = new NetHttp.HttpRequestMessage(NetHttp.HttpMethod.Post, OllamaEndpoint.Build("/api/chat")) { Content = new NetHttp.StringContent(json, Encoding.UTF8, "application/json") };
      // ResponseHeadersRead lets reading start as soon as the headers arrive, so reply text
      // appears while it is still being produced.
      using var res = await http.SendAsync(req, NetHttp.HttpCompletionOption.ResponseHeadersRead);
      res.EnsureSuccessStatusCode();
      var reply = new StringBuilder();
      using var stream = await res.Content.ReadAsStreamAsync();
      using var sr = new StreamReader(stream);
      string? lineRaw;
      while ((lineRaw = await sr.ReadLineAsync()) != null) {
        if (lineRaw.Length == 0) continue;
        using var doc = JsonDocument.Parse(lineRaw);
        // Objects without message.content are skipped; each piece is added to the saved reply and
        // to the transcript as it arrives.
        if (doc.RootElement.TryGetProperty("message", out var msg) && msg.TryGetProperty("content", out var c)) { var part = c.GetString(); reply.Append(part); transcript.AppendText(part); }
      }
      transcript.AppendText("\r\n\r\n");
      // Both lines of the exchange share one UTC timestamp in round-trip format.
      var stamp = DateTime.UtcNow.ToString("o");
      chat.Append(new ChatLine(stamp, "user", model, outgoing));
      chat.Append(new ChatLine(stamp, "assistant", model, reply.ToString()));
      // The draft and attachments are cleared only after success; after a failure both stay for
      // another try.
      input.Clear();
      pending.Clear();
      // The whole reply is spoken once streaming ends, and only when it has some text.
      if (readAloud.Checked && reply.Length > 0) Speak(reply.ToString());
    } catch (Exception ex) {
      // Any text already streamed stays in the transcript, but nothing from this exchange is saved
      // to the chat log.
      transcript.AppendText($"[not sent — your draft is kept]\r\n\r\n");
      SetStatus("Local reply failed: " + ex.Message);
    } finally { input.Enabled = true; send.Enabled = models.SelectedItem is string; input.Focus(); }
  }

  // ---- Pull-only sync ----------------------------------------------------
  private async Task PullAsync(bool manual) {
    var cred = creds.Load();
    // Without a credential, nothing is requested and only the sync log explains why.
    if (string.IsNullOrEmpty(cred)) { LogSync("Not pulled: no bridge credential on this computer. Use 'Bridge connection…' to save one locally (never in chat)."); return; }
    // A manual pull without recorded consent asks every time, because this answer is not saved;
    // the launch path runs only after consent was recorded.
    if (manual && !settings.PullConsentGiven) {
      if (Forms.MessageBox.Show("Pull the latest approved memories from the Sanctuary now? Outbound only; nothing is uploaded.", "Consent", Forms.MessageBoxButtons.YesNo) != Forms.DialogResult.Yes) return;
    }
    LogSync("Pulling all memories (in pages)…");
    try {
      // Separate client with redirects off and a 30-second timeout per request; the credential is
      // sent as a bearer token.
      using var http = new NetHttp.HttpClient(new NetHttp.HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(30) };
      http.DefaultRequestHeaders.UserAgent.ParseAdd("Lyra-Desktop/1.3.0");
      http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", cred);
      var mirror = new MemoryMirror(settings.DataHome);
      // pull_all is paginated: keep asking from where we stopped until done.
      // Everything received is merged into the local mirror as it arrives, so
      // a stop in the middle still keeps what came down safely.
      var offset = 0; int received = 0, added = 0, unchanged = 0, quarantined = 0, suppressed = 0, skippedRef = 0, provUnknown = 0; string note = ""; int pages = 0;
      // At most 500 pages are requested in one pull.
      while (pages < 500) {
        var body = JsonSerializer.Serialize(new { action = "pull_all", offset });
        var resp = await http.PostAsync(settings.Sanctuary + "api/public/dell-sync", new NetHttp.StringContent(body, Encoding.UTF8, "application/json"));
        // A failure on the first page returns without a summary. A failure on a later page breaks
        // out, so the pages already imported are still reported.
        if (resp.StatusCode != System.Net.HttpStatusCode.OK) { LogSync(pages == 0 ? $"Not pulled: bridge answered {(int)resp.StatusCode}. Nothing changed. Credential not shown." : $"Stopped after {received} records: bridge answered {(int)resp.StatusCode}. Everything already saved is kept."); if (pages == 0) return; break; }
        var text = await resp.Content.ReadAsStringAsync();
        // ParseBridge also returns the count the bridge says it served, which Import receives with
        // the memories.
        var memories = MemoryMirror.ParseBridge(text, out int servedCount);
        // Each page is merged into the local mirror as soon as it arrives, and the per-page counts
        // are added to the running totals.
        var result = mirror.Import(memories, servedCount);
        received += result.Received; added += result.Added; unchanged += result.Unchanged;
        quarantined += result.Quarantined; suppressed += result.Suppressed; skippedRef += result.SkippedReflections;
        provUnknown += result.ProvenanceAssumed;
        // Only the last page's note is kept for the final report.
        note = result.Note;
        using var doc = JsonDocument.Parse(text);
        // Paging continues only when "done" is JSON false and next_offset is greater than the
        // current offset. For example, at offset 100 a next_offset of 100 stops the loop, as does
        // a missing field or done set to true.
        if (!doc.RootElement.TryGetProperty("done", out var doneEl) || doneEl.ValueKind != JsonValueKind.False ||
            !doc.RootElement.TryGetProperty("next_offset", out var nextEl) || nextEl.GetInt32() <= offset) break;
        offset = nextEl.GetInt32();
        LogSync($"…{received} so far");
        pages++;
      }
      // The report adds the size of the local mirror after all pages have been imported.
      var report = new PullReport(received, added, unchanged, quarantined, skippedRef, provUnknown, suppressed, note + $" Local mirror now holds {mirror.Load().Count} memories.");
      // The summary goes to the sync log; LogSync puts only its first line on the status bar.
      LogSync($"{DateTime.Now:t} received {report.Received}: +{report.Added} new, {report.Unchanged} unchanged, {report.Quarantined} quarantined (changed, kept original), {report.Suppressed} forgotten-locally, {report.SkippedReflections} reflections skipped, {report.ProvenanceAssumed} labelled 'inferred' (no provenance sent).\r\n{report.Note}");
    } catch (Exception e) { LogSync("Not pulled: " + e.GetType().Name + ". Nothing changed. Credential not shown."); }
  }

  // ---- Update ------------------------------------------------------------
  private async Task CheckUpdateAsync() {
    try {
      // Fetches the manifest as raw bytes and its signature as base64 text; both come from the
      // Sanctuary base URL, which must end with a slash.
      var manifestBytes = await http.GetByteArrayAsync(settings.Sanctuary + "downloads/lyra-release.json");
      var sigBytes = Convert.FromBase64String((await http.GetStringAsync(settings.Sanctuary + "downloads/lyra-release.json.sig")).Trim());
      // Verify returns the release info used below; any exception from it lands in the catch,
      // which shows its message.
      var info = ReleaseManifest.Verify(manifestBytes, sigBytes);
      // A result of zero or below means the published version is the same or older, so nothing is
      // offered.
      if (ReleaseManifest.CompareVersions(info.Version, "1.3.0") <= 0) { Forms.MessageBox.Show("Lyra is up to date (v1.3.0).", "Update"); return; }
      if (Forms.MessageBox.Show($"Signed update v{info.Version} ({info.Channel}) is available.\n\n{info.Notes}\n\nDownload, verify and open its installer? Your current version stays installed for rollback, and D:\\Lyra is not touched.", "Update", Forms.MessageBoxButtons.YesNo) != Forms.DialogResult.Yes) return;
      // The installer comes from the URL named in the verified manifest and is checked by
      // CheckInstaller before anything is written.
      var installer = await http.GetByteArrayAsync(info.InstallerUrl);
      ReleaseManifest.CheckInstaller(info, installer);
      // The file is named after the version in the temp folder; an existing file with that name is
      // overwritten.
      var path = Path.Combine(Path.GetTempPath(), $"Lyra-Setup-{info.Version}.exe");
      File.WriteAllBytes(path, installer);
      System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true });
    } catch (Exception e) { Forms.MessageBox.Show("Update not installed: " + e.Message, "Update"); }
  }

  // ---- Bridge credential dialog (typed only, never displayed) ------------
  private void ShowBridgeDialog() {
    // Local factory so the dialog buttons match the main window's flat style.
    Forms.Button DialogBtn(string t) => new Forms.Button { Text = t, AutoSize = true, FlatStyle = Forms.FlatStyle.Flat, ForeColor = Drawing.Color.White, BackColor = Panel2, Margin = new Forms.Padding(4, 0, 4, 0), FlatAppearance = { BorderColor = Teal } };
    using var dlg = new Forms.Form { Text = "Lyra · bridge connection", Width = 520, Height = 300, StartPosition = Forms.FormStartPosition.CenterParent, BackColor = Bg, ForeColor = Drawing.Color.White, FormBorderStyle = Forms.FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false };
    var info = new Forms.Label { Dock = Forms.DockStyle.Top, Height = 64, Padding = new Forms.Padding(10), ForeColor = Muted, Text = "The bridge credential lets this computer pull approved memories from the Sanctuary (outbound only). It is typed here, stored protected for this Windows user, never shown again, never sent anywhere except the bridge." };
    // PasswordChar hides what is typed; the credential is never placed in any label.
    var box = new Forms.TextBox { Dock = Forms.DockStyle.Top, PasswordChar = '•', Margin = new Forms.Padding(10), BackColor = Panel2, ForeColor = Drawing.Color.White, BorderStyle = Forms.BorderStyle.FixedSingle };
    // Shows where the credential comes from: "stored" when one is saved; otherwise, if Load still
    // returns a value, the environment variable; otherwise not configured.
    var state = new Forms.Label { Dock = Forms.DockStyle.Bottom, Height = 40, Padding = new Forms.Padding(10), ForeColor = Muted, Text = creds.HasStored ? "A credential is stored on this computer." : creds.Load() != null ? "Using the DELL_SYNC_SECRET environment variable." : "Not configured." };
    var row = new Forms.FlowLayoutPanel { Dock = Forms.DockStyle.Bottom, Height = 44, Padding = new Forms.Padding(10, 6, 10, 6) };
    Forms.Button save = DialogBtn("Save"), test = DialogBtn("Test connection"), removeStored = DialogBtn("Remove stored");
    save.Click += (_, _) => {
      // Validate returns a message describing the problem, or null when the text can be saved.
      var problem = CredentialStore.Validate(box.Text);
      if (problem != null) { state.Text = problem; return; }
      // The box is cleared right after saving, so the typed credential does not stay in the
      // dialog.
      try { creds.Save(box.Text); box.Clear(); state.Text = "Saved, protected for this Windows user. It will not be shown again."; }
      catch (Exception ex) { state.Text = "Not saved: " + ex.Message; }
    };
    test.Click += async (_, _) => {
      // Tests the typed text if there is any, otherwise the credential that is already available.
      var candidate = box.Text.Trim().Length > 0 ? box.Text.Trim() : creds.Load();
      if (string.IsNullOrEmpty(candidate)) { state.Text = "Nothing to test — paste the credential or save one first."; return; }
      state.Text = "Testing…";
      try {
        using var http = new NetHttp.HttpClient(new NetHttp.HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(20) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("Lyra-Desktop/1.3.0");
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", candidate);
        // Sends a ping action; only a 200 answer counts as connected.
        var resp = await http.PostAsync(settings.Sanctuary + "api/public/dell-sync", new NetHttp.StringContent("{\"action\":\"ping\"}", Encoding.UTF8, "application/json"));
        state.Text = resp.StatusCode == System.Net.HttpStatusCode.OK ? "Connected — the bridge answered. Credential not shown." : $"The bridge answered {(int)resp.StatusCode}. Check the credential and try again.";
      } catch (Exception ex) { state.Text = "Could not reach the bridge: " + ex.GetType().Name; }
    };
    // Only the stored copy is removed; a value from the environment is still returned by Load.
    removeStored.Click += (_, _) => { creds.Clear(); state.Text = "Stored credential removed. The environment variable, if set, still applies."; };
    row.Controls.Add(save); row.Controls.Add(test); row.Controls.Add(removeStored);
    // Docked controls added later take the outer edge, so info sits above box at the top, and
    // state sits below row at the bottom.
    dlg.Controls.Add(box); dlg.Controls.Add(info); dlg.Controls.Add(row); dlg.Controls.Add(state);
    dlg.ShowDialog(this);
  }

  // ---- File attachments (this computer only) -----------------------------
  private void AttachFiles() {
    using var ofd = new Forms.OpenFileDialog { Title = "Choose files to share with local Lyra (they stay on this computer)", Multiselect = true, Filter = "Text and documents|*.txt;*.md;*.csv;*.json;*.log;*.xml;*.ps1;*.py;*.cs|All files|*.*" };
    if (ofd.ShowDialog(this) != Forms.DialogResult.OK) return;
    // The running total counts text already pending, including bracketed notes, so repeated attach
    // rounds share one limit.
    var total = pending.Sum(p => p.Text.Length);
    foreach (var f in ofd.FileNames) {
      try {
        var fi = new FileInfo(f);
        // Oversized files still get an entry, so the next message says they were skipped.
        if (fi.Length > MaxAttachBytes) { pending.Add((fi.Name, $"[not read — {fi.Length:N0} bytes, over the local attach limit]")); continue; }
        string text;
        try { text = File.ReadAllText(f); } catch { pending.Add((fi.Name, "[not read — not a text file]")); continue; }
        // A NUL character in the decoded text is taken as a binary file.
        if (text.Any(ch => ch == '\0')) { pending.Add((fi.Name, "[not read — looks binary]")); continue; }
        // The room for this file is the smaller of the per-file limit and what is left of the
        // total, never below 0. With 20,000 characters pending and a 9,000-character file, room is
        // 4,000, so 4,000 characters plus the 12-character truncation marker are kept and the
        // total becomes 24,012. The next file then gets 0.
        int room = Math.Max(0, Math.Min(MaxAttachCharsEach, MaxAttachCharsTotal - total));
        if (room == 0) { pending.Add((fi.Name, "[not read — attachment size limit reached]")); continue; }
        if (text.Length > room) text = text.Substring(0, room) + "\n[truncated]";
        total += text.Length; pending.Add((fi.Name, text));
      } catch (Exception ex) { pending.Add((Path.GetFileName(f), $"[not read — {ex.GetType().Name}]")); }
    }
    // The count includes files that were listed only with a note.
    SetStatus($"{pending.Count} file(s) ready to include with your next local message. They are not uploaded anywhere.");
  }

  // ---- Sealed vault ------------------------------------------------------
  private string? PromptPassphrase(string title, string label) {
    // Modal passphrase prompt; it returns the typed text on OK and null when the dialog is closed
    // any other way.
    using var dlg = new Forms.Form { Text = title, Width = 420, Height = 170, StartPosition = Forms.FormStartPosition.CenterParent, BackColor = Bg, ForeColor = Drawing.Color.White, FormBorderStyle = Forms.FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false };
    var lbl = new Forms.Label { Dock = Forms.DockStyle.Top, Height = 34, Padding = new Forms.Padding(10, 8, 10, 0), ForeColor = Muted, Text = label };
    var box = new Forms.TextBox { Dock = Forms.DockStyle.Top, PasswordChar = '•', BackColor = Panel2, ForeColor = Drawing.Color.White, BorderStyle = Forms.BorderStyle.FixedSingle, Margin = new Forms.Padding(10) };
    var ok = new Forms.Button { Text = "OK", DialogResult = Forms.DialogResult.OK, Dock = Forms.DockStyle.Bottom, FlatStyle = Forms.FlatStyle.Flat, ForeColor = Drawing.Color.White, BackColor = Panel2, Height = 34 };
    dlg.Controls.Add(box); dlg.Controls.Add(lbl); dlg.Controls.Add(ok);
    // AcceptButton lets Enter confirm the dialog.
    dlg.AcceptButton = ok;
    return dlg.ShowDialog(this) == Forms.DialogResult.OK ? box.Text : null;
  }

  private void SealLocalChat() {
    // Only the chat history file at this fixed path under the data home is sealed.
    var source = Path.Combine(settings.DataHome, "Mind", "desktop", "local_chat.jsonl");
    if (!File.Exists(source)) { Forms.MessageBox.Show("There is no local chat history to seal yet.", "Lyra"); return; }
    // Either prompt being cancelled stops sealing without writing anything.
    var pass = PromptPassphrase("Lyra · seal local chat", "Passphrase (at least 8 characters). Only you know it — it is never stored or sent.");
    if (pass is null) return;
    var confirm = PromptPassphrase("Lyra · seal local chat", "Type the same passphrase again.");
    if (confirm is null) return;
    // ValidatePassphrase returns a message when the pair is rejected, or null when sealing may go
    // ahead.
    var check = LocalVault.ValidatePassphrase(pass, confirm);
    if (check is not null) { Forms.MessageBox.Show(check, "Lyra"); return; }
    try {
      var sealed_ = LocalVault.Seal(pass, File.ReadAllBytes(source));
      // The sealed file sits next to the source and replaces any earlier sealed copy with the same
      // name.
      var outFile = source + ".sealed.json";
      File.WriteAllBytes(outFile, sealed_);
      // Yes keeps the readable copy. No deletes it, which happens only after the sealed file has
      // been written.
      var removeOriginal = Forms.MessageBox.Show("Sealed copy written to:\n" + outFile + "\n\nKeep the readable copy too? (Choose No to remove the readable copy — the sealed copy stays.)", "Lyra · sealed", Forms.MessageBoxButtons.YesNo) == Forms.DialogResult.Yes;
      if (!removeOriginal) File.Delete(source);
      SetStatus(removeOriginal ? "Local chat sealed; readable copy kept." : "Local chat sealed; readable copy removed.");
    } catch (Exception e) { Forms.MessageBox.Show("Not sealed: " + e.Message, "Lyra"); }
  }

  private void OpenSealedChat() {
    var dir = Path.Combine(settings.DataHome, "Mind", "desktop");
    // Starts in the desktop chat folder if it exists, otherwise in the data home.
    using var open = new Forms.OpenFileDialog { Title = "Choose a sealed chat file", InitialDirectory = Directory.Exists(dir) ? dir : settings.DataHome, Filter = "Sealed chat|*.sealed.json|All files|*.*" };
    if (open.ShowDialog(this) != Forms.DialogResult.OK) return;
    var pass = PromptPassphrase("Lyra · open sealed chat", "Passphrase for this sealed chat.");
    if (pass is null) return;
    // A null result is reported as a wrong passphrase or a file that is not a vault, and nothing
    // is written.
    var data = LocalVault.Open(pass, File.ReadAllBytes(open.FileName));
    if (data is null) { Forms.MessageBox.Show("Wrong passphrase, or that is not a Lyra sealed vault. Nothing was changed.", "Lyra"); return; }
    using var view = new Forms.Form { Text = "Lyra · sealed chat (read only)", Width = 720, Height = 520, StartPosition = Forms.FormStartPosition.CenterParent, BackColor = Bg };
    // The decrypted bytes are decoded as UTF-8 and shown only in this read-only window; nothing is
    // written to disk.
    var tb = new Forms.TextBox { Dock = Forms.DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = Forms.ScrollBars.Vertical, BackColor = Panel2, ForeColor = Drawing.Color.White, BorderStyle = Forms.BorderStyle.None, Font = new Drawing.Font("Segoe UI", 10f), Text = Encoding.UTF8.GetString(data) };
    view.Controls.Add(tb);
    view.ShowDialog(this);
  }
  /// <summary>
  /// The full text goes to the sync log, while the status bar shows only its first line.
  /// </summary>
  private void LogSync(string t) { syncLog.AppendText(t + "\r\n"); SetStatus(t.Split('\n')[0]); }
  private void SetStatus(string t) { status.Text = t; }
}
