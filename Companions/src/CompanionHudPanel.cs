/*
 * Draws a stack of companion status cards just under the small minimap, one card per shown
 * companion, with its name, health and stamina bars, active food icons, a rested marker and
 * status-effect icons. EnsureInstance creates a persistent host, and its Update runs every frame.
 * Update builds the panel under the minimap's parent once that exists and rebuilds it if the panel
 * is destroyed. It then picks the companions to show, sets visibility, handles the F7 drag mode,
 * grows the row list and refreshes each row, and finally resizes and restacks the panel. Gradient
 * and slider sprites are cached statically and shared by all rows. The dragged offset is stored in
 * PlayerPrefs and applied again on every build.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace Companions
{
    /// <summary>
    /// Companion mini status panel placed just below the minimap panel.
    /// Not Valheim's status-effect HUD — has stacked HP / Stamina / Status Effect lines.
    /// Stamina is custom: the game has no stamina concept for these companions.
    /// Parented to Minimap.m_smallRoot's parent and hidden whenever the minimap is hidden.
    /// </summary>
    public class CompanionHudPanel : MonoBehaviour
    {
        /// <summary>Layout metrics for the companion cards.</summary>
        const float IconSz = 20f;
        const float IconGap = 3f;
        const float WidthExtra = 0f;
        /// <summary>
        /// One card's height; its contents run from y = -4 (the icon row) down to y = -59 (the
        /// bottom of the stamina bar), leaving 2 units below.
        /// </summary>
        const float RowHeight = 61f;
        const float RowGap = 3f;    // space between companion rows

        const float PadH = 6f;
        const float PadTop = 4f;
        const float PadBot = 2f;     // small bottom margin on the card

        /// <summary>
        /// Both bars use this height and sit flush one under the other, because MakeBar returns
        /// topY minus BarH as the next top.
        /// </summary>
        const float BarH = 16f;
        const float BarGap = 3f;
        const float NameFontSz = 10f;
        const float NameH = 12f;
        const float NameIconGap = 2f;
        const float BarTextSz = 8f;
        const float RestedSz = 20f;

        /// <summary>Per-companion row: name + HP bar + Stamina bar. Built once, lazily.</summary>
        class CompanionRow
        {
            /// <summary>
            /// Anchored to the panel's top-left; UpdatePanelSize sets its vertical position each
            /// frame, so the constructor leaves it at the origin.
            /// </summary>
            internal RectTransform RowRoot;
            TextMeshProUGUI _nameText;
            Image _hpFill;
            Image _staFill;
            TextMeshProUGUI _hpText;
            TextMeshProUGUI _staText;
            // Rested icon + SE icons + food icons
            Image _restedIcon;
            Image[] _seIconSlots;   // 5 status-effect icon slots, max 5 shown at once
            Image[] _foodIconSlots; // 5 food slots, one per slot whose meal is active

            /// <summary>
            /// Builds every child object once. Icons start hidden, and the bars show placeholder
            /// text until the first Refresh call.
            /// </summary>
            internal CompanionRow(RectTransform parent, int index, TMP_FontAsset font, float cardWidth)
            {
                var go = new GameObject($"CompanionRow_{index}", typeof(RectTransform));
                go.transform.SetParent(parent, false);
                RowRoot = go.GetComponent<RectTransform>();
                RowRoot.anchorMin = new Vector2(0f, 1f);
                RowRoot.anchorMax = new Vector2(0f, 1f);
                RowRoot.pivot = new Vector2(0f, 1f);
                RowRoot.sizeDelta = new Vector2(cardWidth, RowHeight);

                // May be null if the texture fails to load, in which case MakeBar falls back to a
                // plain dark background.
                var slider = GetSliderSprite();

                // The gradient sprites are static, so the first row creates them and every later
                // row, including rows on a rebuilt panel, reuses them.
                if (_gradHp == null)
                    _gradHp = MakeGradientSprite(HpTop, HpBottom);
                if (_gradSta == null)
                    _gradSta = MakeGradientSprite(StaTop, StaBottom);

                // Icons: food along the top strip at TopY, resting marker top-right,
                // SE icons to its left — all clear of the bar stack
                float TopY = -PadTop;

                // Food icons — 5 slots, one per food slot; visible only while that meal is active.
                _foodIconSlots = new Image[5];
                // Food slots run left to right from the card's left padding: x = 6, 29, 52, 75, 98
                // for slots 0 to 4 (6 + i * 23).
                for (int i = 0; i < 5; i++)
                {
                    var fgo = new GameObject($"FoodIcon_{i}", typeof(RectTransform));
                    fgo.transform.SetParent(RowRoot, false);
                    var fimg = fgo.AddComponent<Image>();
                    fimg.color = Color.white;
                    fimg.raycastTarget = false;
                    var frt = fgo.GetComponent<RectTransform>();
                    frt.anchorMin = new Vector2(0f, 1f);
                    frt.anchorMax = new Vector2(0f, 1f);
                    frt.pivot = new Vector2(0f, 1f);
                    frt.sizeDelta = new Vector2(IconSz, IconSz);
                    frt.anchoredPosition = new Vector2(PadH + i * (IconSz + IconGap), TopY);
                    fgo.SetActive(false);
                    _foodIconSlots[i] = fimg;
                }

                // Resting marker — top-RIGHT corner
                var restedGo = new GameObject("RestedIcon", typeof(RectTransform));
                restedGo.transform.SetParent(RowRoot, false);
                _restedIcon = restedGo.AddComponent<Image>();
                _restedIcon.color = new Color(0.4f, 1f, 0.4f);
                _restedIcon.raycastTarget = false;
                var restedRT = restedGo.GetComponent<RectTransform>();
                restedRT.anchorMin = new Vector2(1f, 1f);
                restedRT.anchorMax = new Vector2(1f, 1f);
                restedRT.pivot = new Vector2(1f, 1f);
                restedRT.sizeDelta = new Vector2(RestedSz, RestedSz);
                // Anchored top-right, so -PadH places its right edge 6 units in from the card's
                // right edge.
                restedRT.anchoredPosition = new Vector2(-PadH, TopY);
                restedGo.SetActive(false);

                // SE icon slots — 5 slots, right-to-left before the rested marker
                _seIconSlots = new Image[5];
                // 6 + 20 + 3 = 29, so status slot 0 ends 29 units from the right edge, and each
                // later slot moves 23 units further left (-29, -52, -75, ...).
                float seRightEdge = PadH + RestedSz + IconGap;
                for (int i = 0; i < 5; i++)
                {
                    var seGo = new GameObject($"SeIcon_{i}", typeof(RectTransform));
                    seGo.transform.SetParent(RowRoot, false);
                    var img = seGo.AddComponent<Image>();
                    img.color = Color.white;
                    img.raycastTarget = false;
                    var seRT = seGo.GetComponent<RectTransform>();
                    seRT.anchorMin = new Vector2(1f, 1f);
                    seRT.anchorMax = new Vector2(1f, 1f);
                    seRT.pivot = new Vector2(1f, 1f);
                    seRT.sizeDelta = new Vector2(IconSz, IconSz);
                    seRT.anchoredPosition = new Vector2(-(seRightEdge + i * (IconSz + IconGap)), TopY);
                    seGo.SetActive(false);
                    _seIconSlots[i] = img;
                }

                // Name text — spans the card width on the icon row
                _nameText = MakeText(RowRoot, "Name", "Companion", font, NameFontSz,
                    ColName, TextAlignmentOptions.Center);
                // Anchors stretch horizontally, so a negative width of -12 makes the text the card
                // width minus padding on both sides, centred on the same top row as the icons.
                var nameRT = _nameText.GetComponent<RectTransform>();
                nameRT.anchorMin = new Vector2(0f, 1f);
                nameRT.anchorMax = new Vector2(1f, 1f);
                nameRT.pivot = new Vector2(0.5f, 1f);
                nameRT.sizeDelta = new Vector2(-(PadH * 2f), IconSz);
                nameRT.anchoredPosition = new Vector2(0f, TopY);

                // Bar stack starts below the icon row + icon height + gap
                float barY = TopY - IconSz - IconGap;

                // barY here is -4 - 20 - 3 = -27, so the health bar spans -27 to -43 and the
                // stamina bar -43 to -59.
                var hp = MakeBar(RowRoot, "HP", "Health", _gradHp, font, slider, barY);
                _hpFill = hp.Fill;
                _hpText = hp.Label;
                barY = hp.NextY;
                var sta = MakeBar(RowRoot, "STA", "Stamina", _gradSta, font, slider, barY);
                _staFill = sta.Fill;
                _staText = sta.Label;
                barY = sta.NextY;
            }

            /// <summary>
            /// Creates one bar as a background, with a horizontally filled gradient image and a
            /// centred label as its children. Returns the fill and label for Refresh to update,
            /// plus the y where the next bar should start.
            /// </summary>
            static (Image Fill, TextMeshProUGUI Label, float NextY) MakeBar(RectTransform parent,
                string goName, string statLabel, Sprite gradientSprite, TMP_FontAsset font,
                Sprite sliderSprite, float topY)
            {
                var goBg = new GameObject(goName + "Bg", typeof(RectTransform));
                goBg.transform.SetParent(parent, false);
                var bgImg = goBg.AddComponent<Image>();
                // With the sliced slider sprite the background is tinted brown; without it a
                // translucent dark grey is used.
                if (sliderSprite != null)
                {
                    bgImg.sprite = sliderSprite;
                    bgImg.type = Image.Type.Sliced;
                    bgImg.color = new Color(0.16f, 0.10f, 0.05f, 0.95f);
                }
                else
                {
                    bgImg.color = new Color(0.08f, 0.08f, 0.08f, 0.75f);
                }
                bgImg.raycastTarget = false;
                var bgRT = goBg.GetComponent<RectTransform>();
                bgRT.anchorMin = new Vector2(0f, 1f);
                bgRT.anchorMax = new Vector2(1f, 1f);
                bgRT.pivot = new Vector2(0f, 1f);
                // The background stretches across the full row width, with a height of BarH and
                // its top edge at topY.
                bgRT.sizeDelta = new Vector2(0f, BarH);
                bgRT.anchoredPosition = new Vector2(0f, topY);

                var goFill = new GameObject(goName + "Fill", typeof(RectTransform));
                goFill.transform.SetParent(goBg.transform, false);
                var fillImg = goFill.AddComponent<Image>();
                fillImg.sprite = gradientSprite;
                fillImg.type = Image.Type.Filled;
                fillImg.fillMethod = Image.FillMethod.Horizontal;
                fillImg.fillOrigin = (int)Image.OriginHorizontal.Left;
                fillImg.fillAmount = 1f;
                fillImg.color = Color.white;
                fillImg.raycastTarget = false;
                var fillRT = goFill.GetComponent<RectTransform>();
                fillRT.anchorMin = new Vector2(0f, 0f);
                fillRT.anchorMax = new Vector2(1f, 1f);
                // Insets the fill 2 units on each side and 1 unit top and bottom, so the
                // background shows as a frame.
                fillRT.offsetMin = new Vector2(2f, 1f);
                fillRT.offsetMax = new Vector2(-2f, -1f);

                var goLabel = new GameObject(goName + "Text", typeof(RectTransform));
                goLabel.transform.SetParent(goBg.transform, false);
                var lbl = goLabel.AddComponent<TextMeshProUGUI>();
                if (font != null) lbl.font = font;
                // Placeholder text only; Refresh overwrites it with live values.
                lbl.text = statLabel + "  0 / 0";
                lbl.fontSize = BarTextSz;
                lbl.color = ColBarTxt;
                lbl.outlineWidth = 0.25f;
                lbl.outlineColor = new Color32(0, 0, 0, 255);
                lbl.alignment = TextAlignmentOptions.Center;
                lbl.raycastTarget = false;
                lbl.overflowMode = TextOverflowModes.Truncate;
                var lblRT = goLabel.GetComponent<RectTransform>();
                lblRT.anchorMin = new Vector2(0f, 0f);
                lblRT.anchorMax = new Vector2(1f, 1f);
                lblRT.offsetMin = Vector2.zero;
                lblRT.offsetMax = Vector2.zero;

                // The label is the TextMeshProUGUI created above, not one made by MakeText.
                return (fillImg, lbl, topY - BarH);
            }

            /// <summary>
            /// Creates a TextMeshPro label under parent. When font is null, the component keeps its
            /// own default font and no outline is set.
            /// </summary>
            static TextMeshProUGUI MakeText(Transform parent, string goName, string text,
                TMP_FontAsset font, float size, Color color,
                TextAlignmentOptions align)
            {
                var go = new GameObject(goName, typeof(RectTransform));
                go.transform.SetParent(parent, false);
                var t = go.AddComponent<TextMeshProUGUI>();
                if (font != null)
                {
                    t.font = font;
                    // Outline width and colour act on the font material, so a material is assigned
                    // first and the outline is applied only when one exists.
                    if (t.fontSharedMaterial == null && font.material != null)
                        t.fontSharedMaterial = font.material;
                    // Dark outline keeps the white fill readable over the bright bars
                    if (t.fontSharedMaterial != null)
                    {
                        t.outlineWidth = 0.20f;
                        t.outlineColor = new Color32(0, 0, 0, 200);
                    }
                }
                t.text = text;
                t.fontSize = size;
                t.color = color;
                t.alignment = align;
                t.raycastTarget = false;
                t.overflowMode = TextOverflowModes.Overflow;
                return t;
            }

            /// <summary>
            /// Copies one companion's live state into this row and runs every frame for each
            /// visible row. Each component lookup may return null, and each section then falls back
            /// to empty or zero values instead of throwing.
            /// </summary>
            internal void Refresh(CompanionSetup comp)
            {
                var ch = comp.GetComponent<Character>();
                var staMgr = comp.GetComponent<CompanionStamina>();
                var restedBuff = comp.GetComponent<CompanionRestedBuff>();
                var hum = comp.GetComponent<Humanoid>();
                var food = comp.GetComponent<CompanionFood>();

                // A missing Character or an empty name shows the label "Companion".
                if (_nameText != null)
                    _nameText.text = ch != null && !string.IsNullOrEmpty(ch.m_name) ? ch.m_name : "Companion";

                // HP bar
                float hp = ch != null ? ch.GetHealth() : 0f;
                float maxHp = ch != null ? ch.GetMaxHealth() : 1f;
                // Without a Character, hp is 0 and max is 1, giving an empty bar reading "Health
                // 0 / 1". With hp 45 and max 60, fill is 0.75 and the text is "Health  45 / 60". A
                // max of 0 gives fill 0 and avoids dividing by zero.
                if (_hpFill != null)
                    _hpFill.fillAmount = maxHp > 0f ? Mathf.Clamp01(hp / maxHp) : 0f;
                if (_hpText != null)
                    _hpText.text = $"Health  {hp:F0} / {maxHp:F0}";

                // Stamina bar — reads CompanionStamina.Stamina + MaxStamina
                float sta = staMgr != null ? staMgr.Stamina : 0f;
                // The same rules as health, using the companion's own stamina component instead of
                // a game stat.
                float maxSta = staMgr != null ? staMgr.MaxStamina : 1f;
                if (_staFill != null)
                    _staFill.fillAmount = maxSta > 0f ? Mathf.Clamp01(sta / maxSta) : 0f;
                if (_staText != null)
                    _staText.text = $"Stamina  {sta:F0} / {maxSta:F0}";

                // Food icons — one slot each, from the actual per-slot food system; the
                // icon appears while that slot's meal is still active.
                if (_foodIconSlots != null)
                {
                    // Counts filled icon slots. Active meals are packed left so there are no gaps:
                    // if only food slots 0 and 3 are active, they appear in icon slots 0 and 1.
                    int foodShown = 0;
                    if (food != null)
                    {
                        int slotCount = CompanionFood.MaxFoodSlots;
                        for (int fi = 0; fi < slotCount; fi++)
                        {
                            if (foodShown >= _foodIconSlots.Length) break;
                            var fd = food.GetFood(fi);
                            // Inactive slots and meals whose prefab or icon cannot be found are
                            // skipped without using an icon slot.
                            if (!fd.IsActive) continue;
                            // Icon from the slot's meal prefab
                            Sprite icon = null;
                            if (!string.IsNullOrEmpty(fd.ItemPrefabName))
                            {
                                var prefab = ObjectDB.instance?.GetItemPrefab(fd.ItemPrefabName);
                                icon = prefab?.GetComponent<ItemDrop>()?.m_itemData?.GetIcon();
                            }
                            if (icon == null) continue;
                            _foodIconSlots[foodShown].sprite = icon;
                            _foodIconSlots[foodShown].gameObject.SetActive(true);
                            foodShown++;
                        }
                    }
                    // Hide any unused slots
                    for (int fi = foodShown; fi < _foodIconSlots.Length; fi++)
                        _foodIconSlots[fi].gameObject.SetActive(false);
                }

                // Rested icon
                if (_restedIcon != null)
                {
                    // A missing buff component counts as not rested.
                    bool rested = restedBuff != null && restedBuff.IsRested;
                    _restedIcon.gameObject.SetActive(rested);
                    if (rested)
                    {
                        var sprite = restedBuff.DisplaySE?.m_icon;
                        _restedIcon.sprite = sprite;
                        // With no icon from the buff's status effect, the sprite is cleared and
                        // the green tint is kept, so a plain green square marks the rested state.
                        _restedIcon.color = sprite != null ? Color.white : new Color(0.4f, 1f, 0.4f);
                    }
                }

                // SE icons — up to 5 SEs with icons (encumbered skipped), right-to-left
                if (_seIconSlots == null) return;
                // Any null in the chain from Humanoid to its status list leaves shown at 0, so
                // every status slot is hidden.
                var sem = hum?.GetSEMan();
                var statusEffects = sem?.GetStatusEffects();
                int shown = 0;
                if (statusEffects != null)
                {
                    for (int i = 0; i < statusEffects.Count; i++)
                    {
                        if (shown >= _seIconSlots.Length) break;
                        var se = statusEffects[i];
                        if (se == null || se.m_icon == null) continue;
                        // Encumbered is left out even when it has an icon. Only effects with icons
                        // count toward the five slots, filled from the rightmost slot leftward.
                        if (se.NameHash() == SEMan.s_statusEffectEncumbered) continue;
                        _seIconSlots[shown].sprite = se.m_icon;
                        _seIconSlots[shown].gameObject.SetActive(true);
                        shown++;
                    }
                }
                // Hide unused slots
                for (int i = shown; i < _seIconSlots.Length; i++)
                    _seIconSlots[i].gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Top and bottom colours for the vertical bar gradients, plus the name and bar-text
        /// colours used when building rows.
        /// </summary>
        static readonly Color HpTop = new Color(0.95f, 0.20f, 0.15f);
        static readonly Color HpBottom = new Color(0.55f, 0.05f, 0.03f);
        static readonly Color StaTop = new Color(1f, 0.92f, 0.15f);
        static readonly Color StaBottom = new Color(0.68f, 0.52f, 0.02f);
        static readonly Color ColDarkOverlay = new Color(0, 0, 0, 0.40f);
        static readonly Color ColName = new Color(0.95f, 0.90f, 0.75f);
        static readonly Color ColBarTxt = Color.white;

        /// <summary>
        /// Set in Awake and cleared in OnDestroy only if it still points at this component, so
        /// EnsureInstance can tell whether a host exists.
        /// </summary>
        public static CompanionHudPanel Instance { get; private set; }

        /// <summary>
        /// Only grows. Rows beyond the current companion count are hidden instead of destroyed and
        /// are reused when the count rises.
        /// </summary>
        readonly List<CompanionRow> _rows = new List<CompanionRow>();
        RectTransform _panelRoot;
        float _cardWidth;
        /// <summary>
        /// True once BuildUI has run for the current minimap. Update resets it when the panel
        /// object is destroyed.
        /// </summary>
        bool _built;

        /// <summary>
        /// Shared by all rows and created by the first CompanionRow. Kept static so they survive
        /// panel rebuilds.
        /// </summary>
        static Sprite _gradHp = null;
        static Sprite _gradSta = null;

        void Awake() => Instance = this;
        void OnDestroy() { if (Instance == this) Instance = null; }

        /// <summary>Builds its own container GameObject (no scene object needed).
        /// Update polls every frame.</summary>
        internal static void EnsureInstance()
        {
            // Calling this again while a host exists does nothing. The host is kept across scene
            // loads, while the panel it builds lives under the minimap and is rebuilt as needed.
            if (Instance != null) return;
            var host = new GameObject("HC_CompanionHudPanelHost");
            UnityEngine.Object.DontDestroyOnLoad(host);
            host.AddComponent<CompanionHudPanel>();
        }

        /// <summary>
        /// Runs every frame. BuildUI has to succeed before any row is created, because rows are
        /// parented to _panelRoot.
        /// </summary>
        void Update()
        {
            // The panel lives under the minimap and goes away with its scene;
            // detect that and rebuild rather than using a dead object.
            if (_built && _panelRoot == null)
            {
                // Unity's null check on a destroyed object is true, so this catches a panel
                // destroyed with the minimap. The rows were its children and are dropped with it.
                _built = false;
                _rows.Clear();
            }

            if (!_built)
            {
                // Waits, frame after frame, until the minimap and its small root exist.
                if (Minimap.instance == null || Minimap.instance.m_smallRoot == null) return;
                BuildUI();
                _built = true;
            }
            if (_panelRoot == null) return;

            // Gather owned companions in stable order
            var owned = new List<CompanionSetup>();
            // With no local player the id is empty, so a companion is shown only when the config
            // shows all companions' bars.
            string localId = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID().ToString() : "";
            foreach (var comp in CompanionSetup.AllCompanions)
            {
                var netView = comp != null ? comp.GetComponent<ZNetView>() : null;
                var zdo = netView?.GetZDO();
                if (zdo == null) continue;
                // The owner id stored on the companion's network object is compared as a string
                // with the local player's id. Companions without a network object are skipped.
                // Display order follows the enumeration of AllCompanions.
                bool show = ModConfig.ShowOtherCompanionBars.Value ||
                            (localId.Length > 0 && zdo.GetString(CompanionSetup.OwnerHash, "") == localId);
                if (show) owned.Add(comp);
            }

            // The panel is hidden when the config turns it off, when the small minimap is not
            // active, or when there are no companions to show.
            bool visible = ModConfig.ShowMinimapHudPanel.Value
                           && Minimap.instance != null
                           && Minimap.instance.m_smallRoot != null
                           && Minimap.instance.m_smallRoot.activeSelf
                           && owned.Count > 0;

            _panelRoot.gameObject.SetActive(visible);
            if (!visible)
            {
                // Leaving visibility ends drag mode without calling SaveHudOffset.
                if (_dragMode) { _dragMode = false; _dragging = false; }
                return;
            }

            // F7 toggles drag-to-reposition mode; only active while the panel is visible.
            // Suppressed while the Interact panel is open to avoid interfering with Pass Item drag.
            if (Input.GetKeyDown(KeyCode.F7)
                && (CompanionInteractPanel.Instance == null || !CompanionInteractPanel.Instance.IsVisible))
            {
                // Toggling resets any drag in progress. Turning the mode off stores the current
                // position as the saved offset.
                _dragMode = !_dragMode;
                _dragging = false;
                if (_dragMode)
                {
                    var player = Player.m_localPlayer;
                    if (player != null)
                        player.Message(MessageHud.MessageType.Center,
                            ModLocalization.Loc("hc_msg_reposition_on"));
                }
                else
                {
                    SaveHudOffset();
                    var player = Player.m_localPlayer;
                    if (player != null)
                        player.Message(MessageHud.MessageType.Center,
                            ModLocalization.Loc("hc_msg_reposition_off"));
                }
            }

            if (_dragMode)
                HandleDragReposition();

            // Rows are created before the loop so there is one row for every companion in the
            // list.
            EnsureRowCount(owned.Count);
            for (int i = 0; i < _rows.Count; i++)
            {
                // Rows map to companions by index in this frame's list, so a card can show a
                // different companion when the list changes.
                bool active = i < owned.Count && owned[i] != null;
                _rows[i].RowRoot.gameObject.SetActive(active);
                if (active) _rows[i].Refresh(owned[i]);
            }

            // Runs after refresh so the panel height and row positions match this frame's count.
            UpdatePanelSize(owned.Count);
        }

        /// <summary>
        /// Creates the panel's dark background next to the small minimap under the same parent,
        /// with matching width, placed just below it.
        /// </summary>
        void BuildUI()
        {
            var smallRoot = Minimap.instance.m_smallRoot.GetComponent<RectTransform>();
            var parent = smallRoot.parent;

            // WidthExtra is 0, so the cards are exactly as wide as the small minimap.
            _cardWidth = smallRoot.sizeDelta.x + WidthExtra;

            var bgGo = new GameObject("HC_CompanionHudPanel", typeof(RectTransform));
            bgGo.transform.SetParent(parent, false);
            _panelRoot = bgGo.GetComponent<RectTransform>();
            _panelRoot.anchorMin = new Vector2(1f, 1f);
            _panelRoot.anchorMax = new Vector2(1f, 1f);
            _panelRoot.pivot = new Vector2(1f, 1f);
            // Store unconstrained baseline — ApplyHudOffset adds any saved user correction on top.
            float baseY = smallRoot.anchoredPosition.y - smallRoot.sizeDelta.y;
            // With the minimap at anchored (-10, -10) and 200 tall, the default position is (-10,
            // -214): the minimap's bottom edge, 4 units lower.
            _defaultPosition = new Vector2(smallRoot.anchoredPosition.x, baseY - 4f);
            _panelRoot.anchoredPosition = _defaultPosition;
            // Starting height for one row (61 + 4 + 2 = 67). UpdatePanelSize sets the real height
            // on the first visible frame.
            _panelRoot.sizeDelta = new Vector2(_cardWidth, RowHeight + PadTop + PadBot);

            var bgImg = bgGo.AddComponent<Image>();
            bgImg.color = new Color(0f, 0f, 0f, 0.50f);
            bgImg.raycastTarget = false;

            // Any saved drag offset is applied on every build, so the position survives minimap
            // rebuilds and restarts.
            ApplyHudOffset();
        }

        /// <summary>
        /// GetFont is called for each new row and scans the scene each time, so rows created later
        /// can get a different font if the scene's text changes.
        /// </summary>
        void EnsureRowCount(int needed)
        {
            while (_rows.Count < needed)
                _rows.Add(new CompanionRow(_panelRoot, _rows.Count, GetFont(), _cardWidth));
        }

        /// <summary>
        /// Sets the panel height for activeCount rows and restacks every row, including hidden
        /// ones, at 64-unit steps from y = -4.
        /// </summary>
        void UpdatePanelSize(int activeCount)
        {
            if (_panelRoot == null) return;
            // For two companions the height is 4 + 2 + 2 * 61 + 3 = 131, and the second row at
            // y = -68 ends at -129, 2 above the bottom.
            float totalH = PadTop + PadBot + (activeCount * RowHeight) +
                           Mathf.Max(0, activeCount - 1) * RowGap;
            var cur = _panelRoot.sizeDelta;
            // The size is assigned only when it actually changes, to avoid rebuilding the layout
            // every frame.
            if (!Mathf.Approximately(cur.x, _cardWidth) || !Mathf.Approximately(cur.y, totalH))
                _panelRoot.sizeDelta = new Vector2(_cardWidth, totalH);
            // Each row stacks below the previous one.
            for (int i = 0; i < _rows.Count; i++)
            {
                float y = -(PadTop + i * (RowHeight + RowGap));
                _rows[i].RowRoot.anchoredPosition = new Vector2(0f, y);
            }
        }

        /// <summary>
        /// Borrows the font of the first TextMeshPro text found in the scene that has one. Returns
        /// null when none exists, leaving the default TextMeshPro font on new labels.
        /// </summary>
        static TMP_FontAsset GetFont()
        {
            foreach (var t in UnityEngine.Object.FindObjectsByType<TextMeshProUGUI>(
                         FindObjectsSortMode.None))
            {
                if (t != null && t.font != null) return t.font;
            }
            return null;
        }

        /// <summary>
        /// Builds a 1 by 4 texture with bottom at y = 0. The lerp factors are 0, 1/3, 2/3 and 1,
        /// blending the bottom colour into the top colour, and bilinear filtering smooths the
        /// result as it is stretched over the bar.
        /// </summary>
        static Sprite MakeGradientSprite(Color top, Color bottom)
        {
            const int h = 4;
            var tex = new Texture2D(1, h, TextureFormat.RGBA32, false)
            { filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp };
            for (int y = 0; y < h; y++)
                tex.SetPixel(0, y, Color.Lerp(bottom, top, (float)y / (h - 1)));
            tex.Apply();
            // Horizontal filling crops the sprite's width, so the vertical gradient looks the same
            // at any fill amount.
            return Sprite.Create(tex, new Rect(0, 0, 1, h), new Vector2(0.5f, 0.5f), 1f);
        }

        static Sprite _sliderSprite;
        /// <summary>
        /// Cached after the first successful load. A failed load is not cached, so every later call
        /// tries again.
        /// </summary>
        internal static Sprite GetSliderSprite()
        {
            if (_sliderSprite != null) return _sliderSprite;
            var tex = TextureLoader.LoadUITexture("SliderBackground");
            if (tex == null) return null;
            // The 6-unit border on each side keeps the corners unscaled when the background is
            // drawn sliced at other sizes.
            _sliderSprite = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height),
                new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect,
                new Vector4(6f, 6f, 6f, 6f));
            return _sliderSprite;
        }

        // ── Drag-to-reposition (F7) ───────────────────────────────────

        const string PrefKeyHudX     = "HC_HudPanelOffsetX";
        const string PrefKeyHudY     = "HC_HudPanelOffsetY";

        /// <summary>
        /// Drag state: _dragMode is the F7 toggle, and _dragging is true only while a left-button
        /// press that began over the panel is held.
        /// </summary>
        bool    _dragMode;
        bool    _dragging;
        Vector2 _dragMouseStart;
        Vector2 _dragPanelStart;

        /// <summary>Unconstrained anchored position (base Y before clamping).</summary>
        Vector2 _defaultPosition;
        /// <summary>Saved user offset from _defaultPosition. Persisted via PlayerPrefs.</summary>
        Vector2 _userOffset;

        /// <summary>
        /// Called each frame while drag mode is on. It moves the panel by how far the mouse has
        /// moved since the press, measured from where the panel was at the start of the drag.
        /// </summary>
        void HandleDragReposition()
        {
            if (_panelRoot == null) return;

            // A press only starts a drag when the cursor is inside the panel's rectangle.
            if (Input.GetMouseButtonDown(0) &&
                RectTransformUtility.RectangleContainsScreenPoint(_panelRoot, Input.mousePosition))
            {
                _dragging = true;
                _dragMouseStart = Input.mousePosition;
                _dragPanelStart = _panelRoot.anchoredPosition;
            }

            if (_dragging && Input.GetMouseButton(0))
            {
                // Mouse movement is in screen pixels, and dividing by the canvas scale factor
                // turns it into anchored units: at scale 2, a 100-pixel move shifts the panel 50
                // units.
                var delta = (Vector2)Input.mousePosition - _dragMouseStart;
                var canvas = _panelRoot.GetComponentInParent<Canvas>();
                if (canvas != null) delta /= canvas.scaleFactor;
                _panelRoot.anchoredPosition = _dragPanelStart + delta;
            }

            if (Input.GetMouseButtonUp(0) && _dragging)
            {
                _dragging = false;
            }
        }

        /// <summary>
        /// A missing PlayerPrefs key reads as 0, so with nothing saved the panel sits at its
        /// default position.
        /// </summary>
        void ApplyHudOffset()
        {
            _userOffset = new Vector2(
                PlayerPrefs.GetFloat(PrefKeyHudX, 0f),
                PlayerPrefs.GetFloat(PrefKeyHudY, 0f));
            if (_panelRoot != null)
                _panelRoot.anchoredPosition = _defaultPosition + _userOffset;
        }

        /// <summary>
        /// Stores the offset from the default position instead of the absolute position. With a
        /// default of (-10, -214) and the panel at (-60, -180), the saved offset is (-50, 34).
        /// </summary>
        void SaveHudOffset()
        {
            if (_panelRoot == null) return;
            _userOffset = _panelRoot.anchoredPosition - _defaultPosition;
            PlayerPrefs.SetFloat(PrefKeyHudX, _userOffset.x);
            PlayerPrefs.SetFloat(PrefKeyHudY, _userOffset.y);
            PlayerPrefs.Save();
        }
    }
}
