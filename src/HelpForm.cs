using System.Drawing;
using System.Windows.Forms;

namespace HidTester;

/// <summary>What the program does, opened with F1.</summary>
public sealed class HelpForm : Form
{
  /// <summary>
  /// The numbers here must match the code, such as the 30 ms of KeyboardState.ChatterMs. Line
  /// breaks are \r\n because a multiline TextBox shows only CRLF as a new line.
  /// </summary>
  const string Help =
    "HidTester tests keyboards, mice and game controllers. What it records stays until you press Reset.\r\n\r\n" +
    "KEYBOARD\r\n" +
    "A 105-key European layout with a media row. A key turns green once it has worked, blue while it is held " +
    "and red when it chattered. Keys the drawing has no place for (F13-F24, vendor keys, HID controls such as " +
    "Brightness +) are listed under \"Other keys\". The tiles count the keys tested, name the last one and show " +
    "how many are held now and the most held at once.\r\n\r\n" +
    "\"Capture all keys\" (Keyboard tab only): keys go only to the test, so Win, Alt+Tab and the volume keys do " +
    "nothing else. Untick it or switch tab to type normally. Fn is handled inside the keyboard and never reaches " +
    "Windows. Ctrl+Alt+Del and Win+L belong to Windows and cannot be seen or captured.\r\n\r\n" +
    "CHATTER\r\n" +
    "A key or mouse button that registers a second press within 30 ms of being released. That is switch bounce: " +
    "the switch is worn or dirty and types or clicks twice.\r\n\r\n" +
    "MOUSE\r\n" +
    "Five buttons, wheel up and down, tilt left and right, the shortest gap from release to press of each button, " +
    "and the peak report rate: how many movement reports reach the computer per second, measured over 100 ms. " +
    "Move the mouse fast to see its real rate. The mouse is recorded only while this window is in front.\r\n\r\n" +
    "GAME CONTROLLERS\r\n" +
    "Xbox and compatible pads are read through XInput: raw values without Windows calibration, the battery, and " +
    "rumble. Every other controller is read through WinMM, the Windows game controller driver, with the calibration " +
    "of Game Controllers (joy.cpl) applied; it reads at most 6 axes and 32 buttons. A controller shows up within " +
    "two seconds of being plugged in. The dashed rings are Microsoft's recommended dead zones. Rotate a stick along " +
    "its edge: once most directions are traced, the circularity error tells how far the trace lies from a perfect " +
    "circle on average (0 % is perfect). Reset measurement clears the selected controller.\r\n\r\n" +
    "RESET AND REPORT\r\n" +
    "Reset clears every test result. Save report writes the results and the event log as one HTML file.\r\n\r\n" +
    "COMMAND LINE\r\n" +
    "--demo  fills the tabs with made-up key, mouse and controller input.\r\n" +
    "--report FILE  writes the report to FILE 1.5 s after the window shows, then closes.";

  public HelpForm()
  {
    Text = "HidTester help";
    AppIcon.Apply(this);
    Font = new Font("Segoe UI", 9f);
    Size = new Size(640, 600);
    StartPosition = FormStartPosition.CenterParent;
    // Behaves like a dialog: no minimize, no maximize, no taskbar button.
    MinimizeBox = MaximizeBox = ShowInTaskbar = false;

    var text = new TextBox
    {
      Text = Help, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill,
      BorderStyle = BorderStyle.None, BackColor = Color.White, TabStop = false
    };
    // DialogResult closes the form when it is shown modally.
    var close = new Button { Text = "Close", DialogResult = DialogResult.Cancel, Dock = DockStyle.Bottom, Height = 30 };
    // Order matters: the last control added is docked first, so the button takes the bottom and
    // the text box fills what remains.
    Controls.Add(text);
    Controls.Add(close);
    // Enter and Esc both close.
    AcceptButton = CancelButton = close;
  }
}
