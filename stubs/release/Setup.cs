// Stand-in installer for the release feed stand-in (stubs/release/release.py): it installs nothing and only shows
// that Lyra.Desktop started it after checking it against the signed manifest.
using System.IO;
using System.Windows.Forms;

static class Setup
{
    static void Main()
    {
        var name = Path.GetFileName(typeof(Setup).Assembly.Location);
        MessageBox.Show(name + " started (stand-in installer: nothing is installed).", "Lyra Setup");
    }
}
