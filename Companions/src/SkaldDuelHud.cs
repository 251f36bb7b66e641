/*
 * Draws up to three overlays with Unity's immediate-mode GUI: a large banner, a centred status
 * strip and a card on the right, all read from static values on SkaldDuel. Ensure creates one
 * persistent hidden GameObject that carries the component. OnGUI then draws whatever is due each
 * GUI pass. Nothing is drawn without a local player, or when none of the three is active. The text
 * styles are built lazily inside OnGUI because GUI.skin can only be read there.
 */
using UnityEngine;

namespace Companions {
/// <summary>A big banner line and a right-hand duel card, on top of the default HUD.</summary>
internal sealed class SkaldDuelHud : MonoBehaviour {
  /// <summary>
  /// The single instance; Unity's bool test on it is also false once the object has been destroyed,
  /// so Ensure builds a new one.
  /// </summary>
  private static SkaldDuelHud _i;
  private GUIStyle _big;
  private GUIStyle _line;
  private GUIStyle _title;
  private GUIStyle _body;

  internal static void Ensure() {
    if (_i) return;
    GameObject go = new GameObject("Skald_DuelHud");
    // Keeps the HUD object across scene loads, so Ensure normally creates it only once.
    DontDestroyOnLoad(go);
    _i = go.AddComponent<SkaldDuelHud>();
  }

  private void OnGUI() {
    if (!Player.m_localPlayer) return;
    // The banner shows only while it has text and the current time is still before BigUntil.
    bool banner = SkaldDuel.Big.Length > 0 && Time.time < SkaldDuel.BigUntil;
    // A null line means no status strip this pass.
    string line = SkaldDuel.HudLine();
    bool card = Time.time < SkaldDuel.CardUntil;
    // Returns before the styles are created or the depth is changed.
    if (!banner && line == null && !card) return;

    if (_big == null) {
      _big = new GUIStyle(GUI.skin.label) { fontSize = 64, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
      _big.normal.textColor = new Color(1f, 0.85f, 0.4f);
      _line = new GUIStyle(GUI.skin.label) { fontSize = 18, alignment = TextAnchor.MiddleCenter };
      _line.normal.textColor = Color.white;
      _title = new GUIStyle(GUI.skin.label) { fontSize = 19, fontStyle = FontStyle.Bold, wordWrap = true };
      _title.normal.textColor = new Color(1f, 0.85f, 0.4f);
      _body = new GUIStyle(GUI.skin.label) { fontSize = 14, wordWrap = true };
      _body.normal.textColor = Color.white;
    }
    // A lower depth draws this GUI above OnGUI output that has a higher depth.
    GUI.depth = -800;
    // The original tint is kept so labels are drawn untinted after the coloured fills.
    Color c0 = GUI.color;

    // Big banner, upper third of the screen.
    if (banner)
      GUI.Label(new Rect(0, Screen.height * 0.28f, Screen.width, 90f), SkaldDuel.Big, _big);

    // Status line in the upper middle.
    if (line != null) {
      // Centred and 560 px wide; on a 1920 px screen x is 680.
      Rect r = new Rect((Screen.width - 560f) / 2f, 70f, 560f, 34f);
      GUI.color = new Color(0.06f, 0.07f, 0.09f, 0.85f);
      GUI.DrawTexture(r, Texture2D.whiteTexture);
      GUI.color = c0;
      GUI.Label(r, line, _line);
    }

    // Card on the right.
    if (card) {
      // Width is capped at 440 px but keeps 20 px margins on narrow screens; a 400 px screen gives
      // 360.
      float w = Mathf.Min(440f, Screen.width - 40f);
      // Title area 60 + wrapped body height at the inner width + 30 for the footer; a 100 px body
      // gives 190.
      float h = 60f + _body.CalcHeight(new GUIContent(SkaldDuel.CardBody), w - 28f) + 30f;
      Rect r = new Rect(Screen.width - w - 20f, Screen.height * 0.22f, w, h);
      GUI.color = new Color(0.85f, 0.65f, 0.25f, 1f);
      // A gold rectangle 2 px larger on each side is drawn first, and the dark panel over it
      // leaves a border.
      GUI.DrawTexture(new Rect(r.x - 2, r.y - 2, r.width + 4, r.height + 4), Texture2D.whiteTexture);
      GUI.color = new Color(0.06f, 0.07f, 0.09f, 0.94f);
      GUI.DrawTexture(r, Texture2D.whiteTexture);
      GUI.color = c0;
      GUI.Label(new Rect(r.x + 14f, r.y + 10f, w - 28f, 44f), SkaldDuel.CardTitle, _title);
      GUI.Label(new Rect(r.x + 14f, r.y + 54f, w - 28f, h - 80f), SkaldDuel.CardBody, _body);
      // Rounded up, so 2.3 s left reads "3 s".
      GUI.Label(new Rect(r.x + 14f, r.yMax - 26f, w - 28f, 22f),
        "Shown " + Mathf.CeilToInt(SkaldDuel.CardUntil - Time.time) + " s more - Train -> Duel Stats shows it again", _body);
    }
  }
}
}
