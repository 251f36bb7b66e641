// Stand-in for whether more of Valheim's windows are open (trader, intro, build menu) and the pause:
// none of these windows is open until something opens it.
using UnityEngine;

public partial class StoreGui { internal static bool s_visible; public static bool IsVisible() { return s_visible; } }
public partial class TextViewer { internal static bool s_intro; public static bool IsShowingIntro() { return s_intro; } }
public partial class Hud { internal static bool s_pieceSelection; public static bool IsPieceSelectionVisible() { return s_pieceSelection; } }
public partial class Game { public static bool IsPaused() { return Time.timeScale == 0f; } }
