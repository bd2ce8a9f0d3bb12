// The native file panel's answer: while a panel is open, the next input line is the chosen path and an
// empty line cancels.
using SFB;

public static partial class Lines
{
    internal static bool Panel(string line) => StandaloneFileBrowser.Answer(line);
}
