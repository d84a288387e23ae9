using System;
using System.Windows.Forms;

namespace HidTester;

static class Program
{
  /// <summary>--demo fills the tabs with made-up input; --report FILE writes the report to FILE shortly after start, then closes.</summary>
  [STAThread]
  static void Main(string[] args)
  {
    Application.EnableVisualStyles();
    Application.SetCompatibleTextRenderingDefault(false);
    // The flags match exactly and case-sensitively, and may appear anywhere in the arguments.
    bool demo = Array.IndexOf(args, "--demo") >= 0;
    int i = Array.IndexOf(args, "--report");
    // The file name is the argument after --report. When --report comes last, report stays null.
    string report = i >= 0 && i + 1 < args.Length ? args[i + 1] : null;
    Application.Run(new MainForm(demo, report));
  }
}
