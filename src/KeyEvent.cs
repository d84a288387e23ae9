namespace HidTester;

/// <summary>One key going down or up, as the hook or the window saw it; Ms is on MainForm's clock.</summary>
sealed class KeyEvent(int vk, int scan, bool extended, bool up, bool injected, double ms)
{
    public readonly int Vk = vk;
    /// <summary>
    /// The code without any E0 prefix; Extended says whether it had one.
    /// </summary>
    public readonly int Scan = scan;
    public readonly bool Extended = extended;
    public readonly bool Up = up;
    public readonly bool Injected = injected;   // sent by software, not by the keyboard
    public readonly double Ms = ms;
}
