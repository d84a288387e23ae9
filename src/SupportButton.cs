using System;
using System.Drawing;
using System.Windows.Forms;

namespace HidTester;

/// <summary>Small flat heart button at the toolbar's right edge; opens the maker's site.</summary>
public sealed class SupportButton : Button
{
  const string Heart = "\u2665";
  bool _showCaption;

  public SupportButton()
  {
    FlatStyle = FlatStyle.Flat;
    FlatAppearance.BorderSize = 0;
    ForeColor = Look.Alarm;
    Font = new Font("Segoe UI", 9f);
    Cursor = Cursors.Hand;
    TabStop = false;
    AccessibleName = "Support";
    Text = Heart;
  }

  public bool ShowCaption
  {
    get => _showCaption;
    // Text changes with the caption, so PreferredWidth must be read after ShowCaption is set.
    set { _showCaption = value; Text = value ? Heart + " Support" : Heart; }
  }

  /// <summary>Width that fits the heart, and the caption when it shows.</summary>
  public int PreferredWidth => TextRenderer.MeasureText(Text, Font).Width + 12;

  protected override void OnClick(EventArgs e)
  {
    // Base runs first so Click subscribers are notified before the site opens.
    base.OnClick(e);
    MainForm.OpenWebsite();
  }
}
