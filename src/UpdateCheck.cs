using System;
using System.Configuration;
using System.Net;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace HidTester;

/// <summary>When the window shows, asks the maker's site for the newest version and names it in the footer.</summary>
static class UpdateCheck
{
  /// <summary>One line of plain text, e.g. 1.2.0: the setting UpdateUrl in HidTester.exe.config.</summary>
  internal static string Url = ConfigurationManager.AppSettings["UpdateUrl"];

  public static void Attach(Form form, Label label)
  {
    // The download runs on the thread pool so the window stays responsive while it waits.
    form.Shown += (_, _) => Task.Run(() =>
    {
      // offline, an error or garbage: the label stays as it is
      try
      {
        // Url is null when the setting is missing, and then no request is made.
        if (string.IsNullOrEmpty(Url)) return;
        using var web = new WebClient();
        // Only a strictly newer version than this assembly's changes the label.
        if (!Version.TryParse(web.DownloadString(Url).Trim(), out var newest) || newest <= typeof(MainForm).Assembly.GetName().Version) return;
        // The label is changed only on its own UI thread. If that fails, for example because the
        // window has closed, the catch below swallows it.
        label.BeginInvoke(new Action(() =>
        {
          label.Text = MainForm.VersionText + "  -  v." + newest + " available";
          label.AutoSize = true;
          label.Cursor = Cursors.Hand;
          label.Click += (_, _) => MainForm.OpenWebsite();
        }));
      }
      catch (Exception) { }
    });
  }
}
