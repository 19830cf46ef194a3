// Placeholder so the tree compiles while issue 3 is written; deleted when the real types land.
using System; using System.Drawing; using System.Windows.Forms;
internal static class GameDisplay { public static bool IsScript(GameInfo g) { throw new NotImplementedException(); } public static string MatchName(string s) { throw new NotImplementedException(); } public static string Title(GameInfo g) { throw new NotImplementedException(); } public static string LaunchLabel(GameInfo g, bool ce) { throw new NotImplementedException(); } }
internal sealed class GameCard : Panel { public GameCard(GameInfo game, FontCollection fonts, Image image, bool ceReady, EventHandler launch, EventHandler details) { } }
internal sealed class LibraryBanner : Panel { }
internal sealed class BrandMark : Control { }
internal static class CeEnvironment { public static bool IsProgram(string p) { throw new NotImplementedException(); } public static string FindInstalled(string p) { throw new NotImplementedException(); } }
