using System;
using System.IO;
using Forms = System.Windows.Forms;
using Lyra.Core;

namespace Lyra.Desktop;

/// <summary>The companion's start: its settings, Lyra's home as the person chose it, then the main window.</summary>
public static class Program {
  /// <summary>This user's settings folder, outside Lyra's home: the settings file and the stored bridge credential.</summary>
  public static string SettingsDir { get; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Lyra", "Desktop");

  [STAThread]
  public static void Main() {
    Forms.Application.EnableVisualStyles();
    var file = Path.Combine(SettingsDir, "settings.json");
    var firstStart = !File.Exists(file);
    var settings = Settings.Load(file);
    if (!settings.Sanctuary.EndsWith("/")) settings.Sanctuary += "/";
    WebMessageGate.Sanctuary = settings.Sanctuary;
    if (!SettleHome(settings, firstStart)) return;
    Forms.Application.Run(new MainForm(settings));
  }

  /// <summary>Keeps a remembered home that is ready; else asks until the person picks one (folders created only on a yes)
  /// or gives up (false).</summary>
  private static bool SettleHome(Settings settings, bool firstStart) {
    var fs = new DataHome.RealFs();
    var check = DataHome.Check(settings.DataHome, fs);
    if (!firstStart && check.Status == HomeStatus.Ready) return true;
    var note = firstStart ? "Choose Lyra's home: the folder that holds her " + string.Join(", ", DataHome.Folders) + "." : check.Message;
    var path = settings.DataHome;
    while (true) {
      path = AskHome(path, note);
      if (path is null) return false;
      check = DataHome.Check(path, fs);
      if (check.Status == HomeStatus.NeedsCreateConfirmation &&
          Forms.MessageBox.Show(check.Message + "\n\nCreate them in " + check.Path + "?", "Lyra · home", Forms.MessageBoxButtons.YesNo) == Forms.DialogResult.Yes) {
        DataHome.CreateMissing(check, fs);
        check = DataHome.Check(check.Path, fs);
      }
      if (check.Status == HomeStatus.Ready) break;
      if (check.Status != HomeStatus.NeedsCreateConfirmation) Forms.MessageBox.Show(check.Message, "Lyra · home");
      note = check.Message;
    }
    settings.DataHome = check.Path;
    settings.Save();
    return true;
  }

  private static string? AskHome(string path, string note) {
    using var dlg = new Forms.Form { Text = "Lyra · home folder", Width = 560, Height = 200, StartPosition = Forms.FormStartPosition.CenterScreen, FormBorderStyle = Forms.FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false };
    var lbl = new Forms.Label { Dock = Forms.DockStyle.Top, Height = 64, Padding = new Forms.Padding(10, 8, 10, 0), Text = note };
    var box = new Forms.TextBox { Dock = Forms.DockStyle.Top, Text = path };
    var row = new Forms.FlowLayoutPanel { Dock = Forms.DockStyle.Bottom, Height = 40, FlowDirection = Forms.FlowDirection.RightToLeft };
    var ok = new Forms.Button { Text = "OK", DialogResult = Forms.DialogResult.OK, AutoSize = true };
    var cancel = new Forms.Button { Text = "Cancel", DialogResult = Forms.DialogResult.Cancel, AutoSize = true };
    var browse = new Forms.Button { Text = "Browse…", AutoSize = true };
    browse.Click += (_, _) => { using var f = new Forms.FolderBrowserDialog { SelectedPath = box.Text }; if (f.ShowDialog(dlg) == Forms.DialogResult.OK) box.Text = f.SelectedPath; };
    row.Controls.Add(cancel); row.Controls.Add(ok); row.Controls.Add(browse);
    dlg.Controls.Add(box); dlg.Controls.Add(lbl); dlg.Controls.Add(row);
    dlg.AcceptButton = ok; dlg.CancelButton = cancel;
    return dlg.ShowDialog() == Forms.DialogResult.OK ? box.Text.Trim() : null;
  }
}
