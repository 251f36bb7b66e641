/*
 * Runs a radial command menu for the local player's pets and two full-screen pages: a stay-put
 * radius editor and a pet info panel. Each frame, Update reads keyboard, mouse and gamepad through
 * reflection over UnityEngine.InputSystem, then lets only the top layer handle the input: the put
 * page first, then the info panel, a sticky sub-wheel (give list or release confirm), the closed
 * state, and finally the open wheel. OnGUI draws whichever layer the same flags select, and
 * DrawWheel writes back the hovered entry that the next Update uses for mouse picks. Picks go
 * through Confirm, which either switches layer or sends orders to the aimed pet or to nearby pets.
 * The stay-put page writes a centre and radius into each pet's ZDO, Rings reads them back every
 * frame to draw world-space circles, and the static IsOpen and MouseMode flags tell other code the
 * menu state, lingering 0.3 s after it closes.
 */
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace Rensatec.LanmeNex
{
    // The pet wheel. The wheel key or the pad button opens it, look at a pet (or not) and pick
    // with the right stick or a click. Options act on your looked-at pet, else your pets near
    // you. Mouse and pad can both do everything.
    public partial class Wheel : MonoBehaviour
    {
        /// <summary>
        /// One wheel entry. Text is both the label and the key for the icon lookup. Confirm tests
        /// the flags in a fixed order and returns on the first match: Cancel, the map-pin flag,
        /// YesRelease, GivePage, PutPage, Info, Pet and Give come first, then the Accept and
        /// Release commands, then Attack, and finally the plain Cmd. An entry with several flags
        /// set therefore acts only on the first of them.
        /// </summary>
        private class Item
        {
            public bool PutPage;
            public string Text;
            public int Cmd;
            public bool Attack;
            public bool GivePage;
            /// <summary>
            /// The inventory item to hand to giveTo. Only entries built by OpenGivePage set it; on
            /// every other entry it stays null.
            /// </summary>
            public ItemDrop.ItemData Give;
            public bool Info;
            public bool Pet;
            public bool YesRelease;
            public bool Cancel;
            public bool FixPins;
        }

        /// <summary>
        /// Entries of the wheel now on screen. Open rebuilds this list, while OpenGivePage and the
        /// release branch of Confirm replace it completely, so sel always indexes whichever list is
        /// current.
        /// </summary>
        private List<Item> items = new List<Item>();
        /// <summary>
        /// The pet waiting on the release yes/cancel choice. The release branch of Confirm sets it,
        /// DrawWheel reads it to pick the heading, and Close, Cancel and YES clear it.
        /// </summary>
        private Character confirmPet;
        /// <summary>
        /// True while the stay-put page replaces the wheel. Update and OnGUI both test it before
        /// anything else.
        /// </summary>
        private bool putPage;
        /// <summary>
        /// Stay-put radius in metres, kept in 0..40 by the clamps, and by backspace leaving at most
        /// one digit. It carries over between openings unless the first target pet already has a
        /// stay-put radius saved.
        /// </summary>
        private int putR = 10;
        /// <summary>
        /// Digits typed so far, never more than two. A nudge, a bar click, a plus or minus click,
        /// or a new opening clears it, so the next typed digit starts a fresh number.
        /// </summary>
        private string putTyped = "";
        /// <summary>
        /// The pets the stay-put page will write to. The list is fixed when the page opens and is
        /// not refreshed while the page is up.
        /// </summary>
        private List<Character> putPets = new List<Character>();
        /// <summary>
        /// Hit rectangles that DrawPutPage lays out during OnGUI and that PutInput tests against
        /// ptr on later frames. Until the first draw they are empty, so clicks match nothing.
        /// </summary>
        private Rect putBar, putSave, putCancel, putMinus, putPlus;
        /// <summary>
        /// Pet whose live readout sits above the info text, or null for the general page.
        /// </summary>
        private Character infoPet;
        /// <summary>
        /// Text of the info panel. Any non-null value means the panel is up, and setting it to null
        /// closes the panel.
        /// </summary>
        private string info;
        private GUIStyle infoStyle;
        /// <summary>
        /// A sub-wheel (give list or release confirm) that stays up until a pick, a cancel or
        /// stickyUntil. Open is kept true alongside it so that OnGUI still draws the wheel.
        /// </summary>
        private bool sticky;
        private float stickyUntil;
        /// <summary>
        /// Target of give entries and the give-list heading. Open sets it only when a hare or own
        /// pet is aimed, and the release branch clears it.
        /// </summary>
        private Character giveTo;
        /// <summary>
        /// Last frame on which any layer was up. It starts at -10 so that IsOpen and MouseMode are
        /// already false on the very first frame instead of staying true for 0.3 s.
        /// </summary>
        private float lastOpenTime = -10f;
        /// <summary>
        /// The wheel key's state on the previous frame. Comparing against it turns a held key into
        /// a one-frame press edge.
        /// </summary>
        private bool wasHeld;
        private bool padMode;   // false = mouse did H / right-click, true = pad did its thing
        private bool open;
        /// <summary>
        /// Selected index into items, or -1 for no selection. Confirm ignores any value outside the
        /// list.
        /// </summary>
        private int sel;
        /// <summary>
        /// Entry under the mouse pointer, written by DrawWheel in mouse mode. It is -1 when the
        /// pointer is over nothing and is reset to -1 whenever no layer is up.
        /// </summary>
        private int hover = -1;
        /// <summary>
        /// Time of the last scroll or d-pad step, used to limit stepping to one every 0.15 s.
        /// </summary>
        private float lastStep;
        /// <summary>
        /// Own pet under the crosshair when the wheel opened, or null. When it is set, Confirm
        /// sends commands to this pet alone.
        /// </summary>
        private Character aimed;
        private GUIStyle style, big;

        /// <summary>
        /// Cached static current properties of the Input System device types, looked up by name in
        /// Dev. pKb and pKey both resolve to the keyboard, and pMouse and pMouseBtn both to the
        /// mouse.
        /// </summary>
        private static PropertyInfo pPad, pKb, pKey, pMouse;
        private static Material ringMat;
        /// <summary>
        /// One LineRenderer per stay-put pet, keyed by ZDO id. Rings disables entries instead of
        /// destroying them and reuses them when the same id qualifies again.
        /// </summary>
        private readonly Dictionary<ZDOID, LineRenderer> rings = new Dictionary<ZDOID, LineRenderer>();
        /// <summary>
        /// The pet whose offer Open found for this player. The Accept entry sends its command to
        /// this pet.
        /// </summary>
        private Character aimedOffer;
        private Character pendingRelease;
        private float pendingUntil;
        /// <summary>
        /// Records whether the info panel was opened from the pad, so the close hint and MouseMode
        /// follow the device that opened it.
        /// </summary>
        private bool infoPad;
        private GUIStyle infoLabel, rowStyle, headStyle, wheelText;
        /// <summary>
        /// A 1x1 white texture that DrawLive tints with GUI.color to draw its bars and slot
        /// backgrounds.
        /// </summary>
        private Texture2D white;
        /// <summary>
        /// Shared textures built on first use: the two skull states and the 1x1 white texture
        /// behind Fill.
        /// </summary>
        private static Texture2D skullOn, skullOff, fillTex;
        private static PropertyInfo pMouseBtn;
        private Vector2 ptr;       // virtual mouse pointer, GUI pixels from top-left
        /// <summary>
        /// False until the pointer has been placed. Update clears it whenever no wheel, sub-wheel
        /// or put page is up, so MovePointer re-centres the pointer on the next opening.
        /// </summary>
        private bool ptrOn;
        /// <summary>
        /// Icon cache keyed by icon name. A null value records a failed load, so that resource is
        /// never read again.
        /// </summary>
        private static readonly Dictionary<string, Texture2D> petIcons = new Dictionary<string, Texture2D>();
        internal static bool IsOpen;      // true while the wheel or a page is up, and briefly after
        internal static bool MouseMode;   // the page on screen is driven by the mouse
        private bool lastMouse;           // mode of the last open so visibility stays in step

        /// <summary>
        /// Runs once a frame. All input edges are read up front, then only the top layer handles
        /// them and returns, so one press never acts on two layers. For example, pad A on the give
        /// list confirms and closes the list, but that same A cannot also reopen the wheel, because
        /// the sticky branch returns before the open check is reached.
        /// </summary>
        private void Update()
        {
            try
            {
                // held is the configured keyboard key; pressed is true only on the frame the key
                // goes down.
                bool held = Held();
                bool pressed = held && !wasHeld;
                wasHeld = held;
                // The pad and mouse reads are wasPressedThisFrame edges, so a held button fires
                // only once.
                bool pOpen = PadOpenPressed();
                bool pPick = PadDown("buttonSouth");
                bool pBack = PadDown("buttonEast");
                bool rmb = MouseDown("rightButton");
                bool lmb = MouseDown("leftButton");

                // Mouse pointer follows the mouse itself so it is always exactly where
                // you left it, and also drives the hover.
                if (open || sticky || putPage)
                {
                    // In pad mode the mouse does not move the pointer, which stays wherever it
                    // last was.
                    if (!padMode)
                        MovePointer();
                }
                else
                {
                    // With nothing up, the pointer is hidden so the next opening re-centres it,
                    // and hover is dropped so an old index can never be picked.
                    ptrOn = false;
                    hover = -1;
                }

                // The stay-put page takes all input. It has to be checked first because
                // OpenPutPage clears open and sticky.
                if (putPage)
                {
                    PutInput(pressed, pPick, pBack, pOpen, lmb, rmb);
                    return;
                }

                // The info panel closes on any pick, back, open combo, wheel key or mouse click,
                // and also when the local player is gone.
                if (info != null)
                {
                    if (pBack || pPick || pOpen || pressed || rmb || lmb
                        || Player.m_localPlayer == null)
                        info = null;
                    return;
                }

                if (sticky)
                {
                    // panel stays up till picked, cancelled or timed out
                    Steer();
                    // In mouse mode the hovered entry overrides the selection every frame. On the
                    // pad, Steer sets the selection instead.
                    if (!padMode && hover >= 0) sel = hover;
                    // Confirm runs before Close so that it still sees items and sel. Close then
                    // clears sticky, open and confirmPet.
                    if ((lmb && !padMode && hover >= 0) || pPick) { Confirm(); Close(); }
                    else if (Time.time > stickyUntil || pBack || pOpen || rmb || pressed) Close();
                    return;
                }

                if (!open)
                {
                    // The keyboard key opens the wheel in mouse mode and the pad combo in pad
                    // mode. padMode is set after Open, which does not touch it.
                    if (pressed && CanOpen()) { Open(); padMode = false; }
                    else if (pOpen && CanOpen()) { Open(); padMode = true; }
                    return;
                }

                if (padMode)
                {
                    // A pick that opened the give list, the release confirm or the stay-put page
                    // leaves that layer up. Any other pick closes the wheel; after Info that
                    // leaves the info panel showing, because Close does not touch info.
                    if (pPick) { Confirm(); if (!sticky && !putPage) Close(); }
                    else if (pBack || pOpen) Close();
                    else Steer();
                }
                else
                {
                    // In mouse mode the wheel key or a right click closes. A left click only picks
                    // when the pointer is over an entry, so a click on empty space does nothing.
                    if (pressed || rmb) Close();
                    else if (lmb)
                    {
                        if (hover >= 0)
                        {
                            sel = hover;
                            Confirm();
                            if (!sticky && !putPage) Close();
                        }
                    }
                    else { Steer(); if (hover >= 0) sel = hover; }
                }
            }
            catch (System.Exception e)
            {
                Server.ErrOnce("wheel", e);
                open = false; sticky = false; padMode = false; // never strand the game behind a dead wheel
            }
            finally
            {
                // This block runs on every frame, including frames that returned early or threw.
                if (open || sticky || info != null || putPage) lastOpenTime = Time.time;
                // IsOpen lingers for 0.3 s after the last layer closes. The info panel is not
                // listed here, but its frames refresh lastOpenTime, so IsOpen stays true for as
                // long as the panel is up.
                IsOpen = open || sticky || putPage || Time.time - lastOpenTime < 0.3f;
                bool openNow = open || sticky || info != null || putPage;
                // Rings runs every frame whether anything is open or not, because a looked-at
                // stay-put pet shows its ring even with the wheel closed. Its own try keeps a ring
                // error from skipping the MouseMode update below.
                try { Rings(); }
                catch (System.Exception re) { Server.ErrOnce("stay put ring", re); }
                // the cursor only tracks mouse mode while the wheel is on screen
                if (openNow)
                    lastMouse = info != null && !open && !sticky ? !infoPad : !padMode;
                MouseMode = lastMouse && (openNow || Time.time - lastOpenTime < 0.3f);
            }
        }

        /// <summary>
        /// Drops the wheel, the sub-wheel and the stay-put page together. info is left alone, so an
        /// info panel opened by the same pick survives.
        /// </summary>
        private void Close()
        {
            open = false;
            sticky = false;
            padMode = false;
            confirmPet = null;
            putPage = false;
        }

        /// <summary>
        /// Reads a keyboard edge by full control name, such as digit5Key. It caches the device in
        /// pKey, apart from the pKb cache that KeyDown uses, but both look up the same Keyboard
        /// type.
        /// </summary>
        private static bool PutKey(string k)
        {
            return Bool(Control(Dev("Keyboard", ref pKey), k), "wasPressedThisFrame");
        }

        /// <summary>
        /// Chooses the pets first: the aimed pet alone, or MyPets(true, CommandRadius), the same
        /// call Confirm makes for commands that reach only following pets. If there are none it
        /// says so and leaves the state untouched, so Update closes the wheel as after any other
        /// pick.
        /// </summary>
        private void OpenPutPage(Player me)
        {
            putPets = aimed != null ? new List<Character> { aimed } : CompanionsPlugin.MyPets(true, CompanionsPlugin.CommandRadius);
            if (putPets.Count == 0)
            {
                CompanionsPlugin.Say("Look at your pet, or have a following pet near you.");
                return;
            }
            // start at whatever is already set rather than re-asking
            var zp = putPets[0].GetComponent<ZNetView>();
            if (zp != null && zp.IsValid() && zp.GetZDO().GetBool("mhc_put", false))
                putR = Mathf.RoundToInt(zp.GetZDO().GetFloat("mhc_putr", putR));
            putTyped = "";
            // Clearing open and sticky hands both Update and OnGUI over to the page.
            putPage = true; open = false; sticky = false;
        }

        /// <summary>
        /// Handles one frame of page input in this order: cancel, typed digits, backspace, nudges,
        /// mouse clicks, save. Several of these can fire in the same frame, and each later step
        /// sees the values set by the earlier ones, so a nudge and Enter together save the nudged
        /// radius.
        /// </summary>
        private void PutInput(bool pressed, bool padPick, bool padBack, bool padOpen, bool lmb, bool rmb)
        {
            // Any close input cancels without writing anything to the pets; nothing is stored
            // until PutSave runs.
            if (Player.m_localPlayer == null || pressed || rmb || padBack || padOpen)
            {
                putPage = false;
                CompanionsPlugin.Say("Stay put cancelled - nothing changed.");
                return;
            }
            // typed numbers
            for (int i = 0; i <= 9; i++)
                if (PutKey("digit" + i + "Key") || PutKey("numpad" + i + "Key"))
                {
                    putTyped += i.ToString();
                    if (putTyped.Length > 2) putTyped = putTyped.Substring(putTyped.Length - 2);
                    putR = Mathf.Clamp(int.Parse(putTyped), 0, 40);
                }
            if (PutKey("backspaceKey") && putTyped.Length > 0)
            {
                // Backspace turns 35 into 3 and sets putR to 3; removing the last digit sets 0. At
                // most one digit can remain, so the value always stays within range.
                putTyped = putTyped.Substring(0, putTyped.Length - 1);
                putR = putTyped.Length > 0 ? int.Parse(putTyped) : 0;
            }
            // scroll wheel or d-pad nudges
            float wheel = MouseScroll();
            // Scrolling up or d-pad right steps +1, scrolling down or d-pad left steps -1, and
            // d-pad up or down steps ±5; the later checks win when several fire together. The
            // result is clamped to 0..40 and the typed digits are cleared.
            int nudge = 0;
            if (wheel > 0.1f || PadDown("dpad/right")) nudge = 1;
            if (wheel < -0.1f || PadDown("dpad/left")) nudge = -1;
            if (PadDown("dpad/up")) nudge = 5;
            if (PadDown("dpad/down")) nudge = -5;
            if (nudge != 0) { putR = Mathf.Clamp(putR + nudge, 0, 40); putTyped = ""; }
            // click the bar, - / +, save or cancel
            if (lmb && !padMode)
            {
                // The bar maps the pointer's x linearly onto 0..40. On a 420 px bar, a click 105
                // px from its left edge gives round(105 / 420 × 40) = 10 m.
                if (putBar.Contains(ptr))
                {
                    putR = Mathf.Clamp(Mathf.RoundToInt((ptr.x - putBar.x) / putBar.width * 40f), 0, 40);
                    putTyped = "";
                }
                else if (putMinus.Contains(ptr)) { putR = Mathf.Max(0, putR - 1); putTyped = ""; }
                else if (putPlus.Contains(ptr)) { putR = Mathf.Min(40, putR + 1); putTyped = ""; }
                else if (putSave.Contains(ptr)) PutSave();
                else if (putCancel.Contains(ptr))
                {
                    putPage = false;
                    CompanionsPlugin.Say("Stay put cancelled - nothing changed.");
                }
            }
            // save
            if (padPick || PutKey("enterKey") || PutKey("numpadEnterKey")) PutSave();
        }

        /// <summary>
        /// Closes the page first, so it closes even when there is no local player. Each pet that
        /// still exists and has a valid network view gets the player's current position as its
        /// centre, putR as its radius and the stay-put command; only those pets are counted in the
        /// log line.
        /// </summary>
        private void PutSave()
        {
            Player me = Player.m_localPlayer;
            putPage = false;
            if (me == null) return;
            int done = 0;
            foreach (Character pet in putPets)
            {
                if (pet == null) continue;
                var zn = pet.GetComponent<ZNetView>();
                if (zn == null || !zn.IsValid()) continue;
                // Ownership is claimed before the ZDO writes below, so those writes are made by
                // the owning client.
                if (!zn.IsOwner()) zn.ClaimOwnership();
                // The centre is the player's position at the moment of saving, not where the page
                // was opened.
                zn.GetZDO().Set("mhc_putpos", me.transform.position);
                zn.GetZDO().Set("mhc_putr", (float)putR);
                PetBrain.Send(pet, PetBrain.C_StayPut); // stay-put order
                done++;
            }
            CompanionsPlugin.Log.LogInfo("Companions: Stay put saved for " + done + " pet(s), " + putR + " m at " + me.transform.position.ToString("F0"));
        }

        /// <summary>
        /// Lays out and draws the stay-put page on every OnGUI pass and stores the rectangles
        /// PutInput tests. The panel is min(720, screen width − 40) wide, so on a 1920 px screen it
        /// is 720 px and the bar is 720 − 300 = 420 px, with the value box to the right of the plus
        /// button.
        /// </summary>
        private void DrawPutPage()
        {
            float w = Mathf.Min(720f, Screen.width - 40f), h = 300f;
            Rect r = new Rect((Screen.width - w) / 2f, (Screen.height - h) / 2f, w, h);
            Fill(new Rect(r.x - 3f, r.y - 3f, r.width + 6f, r.height + 6f), new Color(0.35f, 0.6f, 1f, 1f));
            Fill(r, new Color(0.05f, 0.07f, 0.11f, 0.97f));

            string who = putPets.Count == 1 && putPets[0] != null ? CompanionsPlugin.PetName(putPets[0]) : putPets.Count + " pets";
            Shadowed(new Rect(r.x, r.y + 12f, w, 34f), "Stay put: " + who + " roams around this spot", big);

            putMinus = new Rect(r.x + 30f, r.y + 92f, 50f, 44f);
            putBar = new Rect(r.x + 100f, r.y + 100f, w - 300f, 28f);
            putPlus = new Rect(putBar.xMax + 20f, r.y + 92f, 50f, 44f);
            Rect box = new Rect(putPlus.xMax + 20f, r.y + 88f, 90f, 52f);

            Fill(putMinus, new Color(0.15f, 0.18f, 0.25f, 1f));
            Shadowed(putMinus, "-", big);
            Fill(putPlus, new Color(0.15f, 0.18f, 0.25f, 1f));
            Shadowed(putPlus, "+", big);
            Fill(putBar, new Color(0.2f, 0.22f, 0.28f, 1f));
            // The filled part covers putR/40 of the bar, so 10 m on a 420 px bar fills 105 px; the
            // white thumb is centred on the same point.
            Fill(new Rect(putBar.x, putBar.y, putBar.width * putR / 40f, putBar.height), new Color(0.3f, 0.55f, 1f, 1f));
            // marker thumb
            Fill(new Rect(putBar.x + putBar.width * putR / 40f - 4f, putBar.y - 6f, 8f, putBar.height + 12f), Color.white);
            Fill(box, Color.black);
            Fill(new Rect(box.x + 2f, box.y + 2f, box.width - 4f, box.height - 4f), new Color(0.1f, 0.12f, 0.16f, 1f));
            Shadowed(box, putR + " m", big);

            Shadowed(new Rect(r.x, r.y + 150f, w, 30f), putR == 0 ? "0 m = stands on this spot" : "Wanders inside " + putR + " m, fights up to 10 m outside, then comes back", wheelText ?? big);

            putSave = new Rect(r.x + w / 2f - 230f, r.y + 200f, 220f, 56f);
            putCancel = new Rect(r.x + w / 2f + 10f, r.y + 200f, 220f, 56f);
            Fill(putSave, new Color(0.2f, 0.45f, 0.2f, 1f));
            // Button labels and the hint line switch with padMode, which follows the device that
            // opened the wheel.
            Shadowed(putSave, padMode ? "SAVE (A)" : "SAVE (Enter)", big);
            Fill(putCancel, new Color(0.4f, 0.15f, 0.12f, 1f));
            Shadowed(putCancel, padMode ? "Cancel (B)" : "Cancel", big);

            Fill(new Rect(r.x, r.yMax + 4f, w, 32f), new Color(0f, 0f, 0f, 0.78f));
            Shadowed(new Rect(r.x, r.yMax + 4f, w, 30f), padMode ? "D-pad left/right 1 m, up/down 5 m - A save - B cancel" : "Click the bar, scroll, or type 0-40 - Enter saves - right-click cancels", big);

            // In mouse mode the pointer dot is drawn at ptr, the same position the wheel used, so
            // the pointer does not jump when the page replaces the wheel.
            if (!padMode)
            {
                Color pc = GUI.color;
                GUI.color = new Color(1f, 0.8f, 0.2f, 1f);
                GUI.Label(new Rect(ptr.x - 15f, ptr.y - 17f, 30f, 34f), "●", big);
                GUI.color = pc;
            }
        }

        // Marks where each stay-put pet is allowed to wander: all of them while the
        // wheel is up, otherwise only the pet you are looking at.
        private void Rings()
        {
            Player me = Player.m_localPlayer;
            // Ids that get a ring this frame. Every ring not in this set is disabled at the end,
            // so a pet that stops qualifying loses its ring on the same frame.
            HashSet<ZDOID> live = new HashSet<ZDOID>();
            if (me != null)
            {
                bool all = open || sticky || info != null || putPage;
                Character hoverPet = null;
                GameObject hov = me.GetHoverObject();
                if (hov != null) hoverPet = hov.GetComponentInParent<Character>();
                // Only pets returned by MyPets(false, 80f) that pass IsPet and have mhc_put set
                // are considered.
                foreach (Character pet in CompanionsPlugin.MyPets(false, 80f))
                {
                    ZDO z; if (!CompanionsPlugin.IsPet(pet, out z)) continue;
                    if (!z.GetBool("mhc_put", false)) continue;
                    if (!all && pet != hoverPet) continue; // not looked at - no ring
                    live.Add(z.m_uid);
                    LineRenderer lr;
                    // A ring is created on first need, and again if its renderer has been
                    // destroyed. Every ring shares one static material.
                    if (!rings.TryGetValue(z.m_uid, out lr) || lr == null)
                    {
                        var go = new GameObject("mhc_stayput_ring");
                        lr = go.AddComponent<LineRenderer>();
                        if (ringMat == null) ringMat = new Material(Shader.Find("Sprites/Default"));
                        lr.material = ringMat;
                        lr.useWorldSpace = true;
                        lr.loop = true;
                        // 64 points with loop on form a closed circle; width and colour are set
                        // only once, here.
                        lr.positionCount = 64;
                        lr.startWidth = lr.endWidth = 0.12f;
                        lr.startColor = lr.endColor = new Color(0.25f, 0.55f, 1f, 0.9f);
                        rings[z.m_uid] = lr;
                    }
                    // A missing centre falls back to the pet's own position and a missing radius
                    // to 5 m. Radii below 0.5 m are drawn at 0.5 m, so a 0 m stay-put still shows
                    // a small ring.
                    Vector3 c = z.GetVec3("mhc_putpos", pet.transform.position);
                    float rr = Mathf.Max(0.5f, z.GetFloat("mhc_putr", 5f));
                    for (int i = 0; i < 64; i++)
                    {
                        // Point i sits at i/64 of a full turn; sin on x and cos on z start the
                        // circle on the +z side of the centre.
                        float a = i / 64f * Mathf.PI * 2f;
                        Vector3 p = c + new Vector3(Mathf.Sin(a) * rr, 0f, Mathf.Cos(a) * rr);
                        // lay it on whatever ground is actually there
                        float gy;
                        // Each point drops onto solid ground 0.15 m up when the ground height
                        // found there is within 8 m of the centre's height. Otherwise, or when the
                        // centre's height is 3000 or more, the point stays flat at 0.15 m above
                        // the centre.
                        p.y = c.y < 3000f && ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(p, out gy, 1000) && Mathf.Abs(gy - c.y) < 8f
                            ? gy + 0.15f : c.y + 0.15f;
                        lr.SetPosition(i, p);
                    }
                    lr.enabled = true;
                }
            }
            // tidy the ones that are gone
            foreach (var kv in rings)
                if (kv.Value != null && !live.Contains(kv.Key) && kv.Value.enabled) kv.Value.enabled = false;
        }

        // ---- open logic ----

        // The open combo: the pad button, plus the modifier if one is set.
        private static bool PadOpenPressed()
        {
            // Defaults to the north face button with no modifier. When a modifier is set, it must
            // be held (isPressed) on the frame the main button goes down.
            string pad = (CompanionsPlugin.WheelPadButton.Value ?? "buttonNorth").Trim();
            string mod = (CompanionsPlugin.WheelPadModifier.Value ?? "").Trim();
            return PadDown(pad) && (mod.Length == 0 || PadHeld(mod));
        }

        /// <summary>
        /// Refuses to open without a living local player, or while the inventory, menu, map, text
        /// input, console or a focused chat is up. Each group of checks sits in its own try, so one
        /// that throws is skipped instead of blocking the wheel.
        /// </summary>
        private static bool CanOpen()
        {
            Player me = Player.m_localPlayer;
            if (me == null || me.IsDead()) return false;
            try { if (InventoryGui.IsVisible() || Menu.IsVisible() || Minimap.IsOpen() || TextInput.IsVisible() || Console.IsVisible()) return false; } catch { }
            try { if (Chat.instance != null && Chat.instance.HasFocus()) return false; } catch { }
            return true;
        }

        /// <summary>
        /// Rebuilds the entries from scratch on every opening, in the order they appear around the
        /// circle clockwise from the top. Some entries are added only when a pet is aimed, on a
        /// ship or with an offer pending, so both the count and each entry's position change
        /// between openings.
        /// </summary>
        private void Open()
        {
            items.Clear();
            // Nothing is selected until the player steers or hovers, so an immediate pad A simply
            // closes the wheel.
            sel = -1;
            open = true;
            Player me = Player.m_localPlayer;
            // aimed is reset on every opening, so commands never reach a pet that was aimed at
            // during an earlier opening.
            aimed = null;
            // Aim at a pet or an unclaimed hare and this opens ON that animal.
            Character hareAimed = null;
            GameObject hov = me.GetHoverObject();
            if (hov != null)
            {
                Character hp = hov.GetComponentInParent<Character>();
                ZDO z;
                // Only a pet whose mhc_owner matches this player counts as aimed. Someone else's
                // pet under the crosshair leaves aimed null, so commands go to your nearby pets
                // instead.
                if (hp != null && CompanionsPlugin.IsPet(hp, out z) && z.GetLong("mhc_owner", 0L) == me.GetPlayerID())
                    aimed = hp;
                else if (hp != null && CompanionsPlugin.IsHare(hp.gameObject))
                {
                    ZNetView znv = hp.GetComponent<ZNetView>();
                    // A hare is offered only when its ZDO holds no owner id (0).
                    if (znv != null && znv.IsValid() && znv.GetZDO().GetLong("mhc_owner", 0L) == 0L) hareAimed = hp;
                }
            }
            // An unclaimed hare: offer to tame it with a carrot.
            if (hareAimed != null)
            {
                // The if/else above lets at most one of the two targets be set, so only one of
                // these two give entries can appear.
                giveTo = hareAimed;
                items.Add(new Item { Text = "Give a carrot (tame)", GivePage = true });
            }
            if (aimed != null)
            {
                giveTo = aimed;
                items.Add(new Item { Text = "Give...", GivePage = true });
            }
            bool haveHares = false;
            foreach (Character hp in CompanionsPlugin.MyPets(true, CompanionsPlugin.CommandRadius))
                if (CompanionsPlugin.IsHare(hp.gameObject)) { haveHares = true; break; }
            // Distract appears when the aimed pet is a hare, or, with nothing aimed, when any pet
            // in the same list used for following-only commands is a hare.
            if ((aimed != null && CompanionsPlugin.IsHare(aimed.gameObject)) || (aimed == null && haveHares))
                items.Add(new Item { Text = "Distract!", Cmd = PetBrain.C_Distract });
            items.Add(new Item { Text = "Follow + Attack", Cmd = PetBrain.C_ModeAttack });
            items.Add(new Item { Text = "Defend Me", Cmd = PetBrain.C_ModeDefend });
            items.Add(new Item { Text = "Passive", Cmd = PetBrain.C_ModePassive });
            items.Add(new Item { Text = "Stay / Guard here", Cmd = PetBrain.C_Stay });
            items.Add(new Item { Text = "Stay put (roam area)...", PutPage = true });
            items.Add(new Item { Text = "Attack my target", Attack = true });
            items.Add(new Item { Text = "Go Home", Cmd = PetBrain.C_Home });
            items.Add(new Item { Text = "Info  (?)", Info = true });
            items.Add(new Item { Text = "Find my pets (fix map icons)", FixPins = true });
            if (aimed != null)
                items.Add(new Item { Text = "Pet " + CompanionsPlugin.PetName(aimed), Pet = true });
            items.Add(new Item { Text = "Set Home here", Cmd = PetBrain.C_SetHome });
            // Board is only offered while the player stands on a ship; Go ashore is always
            // offered.
            if (me.GetStandingOnShip() != null) items.Add(new Item { Text = "Board this boat", Cmd = PetBrain.C_Board });
            items.Add(new Item { Text = "Go ashore", Cmd = PetBrain.C_Ashore });
            if (aimed != null) items.Add(new Item { Text = "Give " + CompanionsPlugin.PetName(aimed) + " to a player", Cmd = PetBrain.C_Give });
            if (aimed != null) items.Add(new Item { Text = "Release " + CompanionsPlugin.PetName(aimed) + "...", Cmd = PetBrain.C_Release });
            // someone gave you a pet
            foreach (Character pet in CompanionsPlugin.MyPets())
            {
                ZDO z;
                if (!CompanionsPlugin.IsPet(pet, out z)) continue;
                if (z.GetLong("mhc_offer", 0L) != me.GetPlayerID()) continue;
                if (Vector3.Distance(pet.transform.position, me.transform.position) > 20f) continue;
                items.Add(new Item { Text = "Accept " + CompanionsPlugin.PetName(pet) + " from " + z.GetString("mhc_offername", "?"), Cmd = PetBrain.C_Accept });
                aimedOffer = pet;
                break;
            }
        }

        // The mouse always steers the pointer so the cursor sits exactly where it was
        // left, never snapping back to centre.
        private void MovePointer()
        {
            if (!ptrOn)
            {
                // On the first frame after opening, the pointer starts at the centre of the
                // screen.
                ptr = new Vector2(Screen.width / 2f, Screen.height / 2f);
                ptrOn = true;
            }
            Vector2 d = MouseDelta();
            // mouse delta y counts up, GUI y counts down from the top
            ptr += new Vector2(d.x, -d.y);
            // The pointer is kept 10 px inside the screen edges.
            ptr.x = Mathf.Clamp(ptr.x, 10f, Screen.width - 10f);
            ptr.y = Mathf.Clamp(ptr.y, 10f, Screen.height - 10f);
        }

        /// <summary>
        /// Reads the mouse delta control by reflection and calls its parameterless ReadValue. A
        /// missing device, a missing control or any exception gives zero, which leaves the pointer
        /// still.
        /// </summary>
        private static Vector2 MouseDelta()
        {
            try
            {
                object c = Control(Dev("Mouse", ref pMouse), "delta");
                if (c == null) return Vector2.zero;
                MethodInfo rd = c.GetType().GetMethod("ReadValue", System.Type.EmptyTypes);
                return rd != null ? (Vector2)rd.Invoke(c, null) : Vector2.zero;
            }
            catch { return Vector2.zero; }
        }

        // The mouse wheel this frame, read like MouseDelta; 0 without a mouse.
        private static float MouseScroll()
        {
            try
            {
                object c = Control(Dev("Mouse", ref pMouse), "scroll");
                if (c == null) return 0f;
                MethodInfo rd = c.GetType().GetMethod("ReadValue", System.Type.EmptyTypes);
                // Only the vertical scroll component is used; the value is zero when no mouse is
                // found.
                return rd != null ? ((Vector2)rd.Invoke(c, null)).y : 0f;
            }
            catch { return 0f; }
        }

        /// <summary>
        /// Moves sel with the right stick, or, when the stick is near centre, with scroll and the
        /// d-pad. The stick angle is measured clockwise from up, matching DrawWheel, and rounded to
        /// the nearest slot: with 12 entries (30° each), a stick pushed right at 90° gives round(3)
        /// = 3, the entry drawn at three o'clock.
        /// </summary>
        private void Steer()
        {
            Vector2 s = PadVec("rightStick");
            // A squared length of 0.35 is a deadzone of about 0.59 stick deflection.
            if (s.sqrMagnitude > 0.35f)
            {
                float a = Mathf.Atan2(s.x, s.y) * Mathf.Rad2Deg;
                if (a < 0) a += 360f;
                // Angles past the last slot wrap around: 350° with 12 entries rounds to 12, and %
                // turns that into 0, the top entry.
                sel = Mathf.RoundToInt(a / (360f / items.Count)) % items.Count;
            }
            else
            {
                float wheel = MouseScroll();
                int d = 0;
                if (wheel > 0.1f || PadDown("dpad/right")) d = 1;
                if (wheel < -0.1f || PadDown("dpad/left")) d = -1;
                // Steps are limited to one every 0.15 s. With no selection, forward starts at the
                // first entry and back at the last; otherwise the index wraps, so back from 0 with
                // 12 entries gives (0 − 1 + 12) % 12 = 11.
                if (d != 0 && Time.time - lastStep > 0.15f)
                {
                    lastStep = Time.time;
                    sel = sel < 0 ? (d > 0 ? 0 : items.Count - 1) : (sel + d + items.Count) % items.Count;
                }
            }
        }

        /// <summary>
        /// Acts on items[sel]. Entries that open another layer (the give list, the stay-put page,
        /// info, the release confirm) set that layer's state and return, and Update then keeps that
        /// layer up. Plain commands go either to the aimed pet or to a list of nearby pets.
        /// </summary>
        private void Confirm()
        {
            if (items.Count == 0 || sel < 0 || sel >= items.Count) return;
            Item it = items[sel];
            Player me = Player.m_localPlayer;
            if (me == null) return;
            if (it.Cancel) { confirmPet = null; return; }
            if (it.FixPins) { MapPins.Repair(); CompanionsPlugin.Say("Map icons for your pets refreshed."); return; }
            if (it.YesRelease)
            {
                if (confirmPet != null)
                    PetBrain.Send(confirmPet, PetBrain.C_Release);
                confirmPet = null;
                return;
            }
            if (it.GivePage) { OpenGivePage(me); return; }
            if (it.PutPage) { OpenPutPage(me); return; }
            // aimed may be null here; InfoText then builds the general page, and OnGUI skips the
            // live readout.
            if (it.Info) { info = InfoText(aimed); infoPet = aimed; infoPad = padMode; return; }
            if (it.Pet) { PetIt(aimed); return; }
            if (it.Give != null)
            {
                // Giving needs the target within 6 m of the player; farther away, only the message
                // is shown.
                if (giveTo == null || Vector3.Distance(giveTo.transform.position, me.transform.position) > 6f)
                {
                    CompanionsPlugin.Say("Get closer to give it.");
                    return;
                }
                ZNetView zn = giveTo.GetComponent<ZNetView>();
                PetBrain pb = giveTo.GetComponent<PetBrain>();
                if (zn == null || !zn.IsValid() || pb == null) return;
                // The target's ownership is claimed before PetBrain.Give is called.
                if (!zn.IsOwner()) zn.ClaimOwnership();
                pb.Give(me, it.Give);
                return;
            }
            if (it.Cmd == PetBrain.C_Accept)
            {
                if (aimedOffer != null) PetBrain.Send(aimedOffer, PetBrain.C_Accept);
                return;
            }
            if (it.Cmd == PetBrain.C_Release)
            {
                // Release swaps the wheel to a two-entry yes/cancel list that stays up for 20 s.
                // The pet is kept in confirmPet, because YES is confirmed later through the sticky
                // branch, which reads confirmPet and not aimed.
                if (aimed == null) return;
                confirmPet = aimed;
                giveTo = null;
                items = new List<Item>
                {
                    new Item { Text = "YES - release " + CompanionsPlugin.PetName(aimed), YesRelease = true },
                    new Item { Text = "Cancel", Cancel = true },
                };
                sel = -1;
                sticky = true; open = true;
                stickyUntil = Time.time + 20f;
                return;
            }
            // Commands act on your aimed pet, else your pets near you: home, set home and
            // the three fight modes reach every pet near you, the rest only those following you.
            List<Character> targets;
            if (aimed != null)
            {
                targets = new List<Character> { aimed };
            }
            else
            {
                bool nearAll = it.Cmd == PetBrain.C_Home || it.Cmd == PetBrain.C_SetHome
                    || it.Cmd == PetBrain.C_ModeAttack || it.Cmd == PetBrain.C_ModeDefend
                    || it.Cmd == PetBrain.C_ModePassive;
                targets = CompanionsPlugin.MyPets(!nearAll, CompanionsPlugin.CommandRadius);
            }
            if (targets.Count == 0)
            {
                CompanionsPlugin.Say("None of your pets are near you.");
                return;
            }
            // Attack needs an enemy in the view cone and refuses bosses before any pet is touched.
            if (it.Attack)
            {
                Character foe = AimedEnemy(me);
                if (foe == null) { CompanionsPlugin.Say("Look at an enemy first."); return; }
                if (foe.IsBoss())
                {
                    CompanionsPlugin.Say("Your pets are too scared of " + (Localization.instance != null ? Localization.instance.Localize(foe.m_name) : foe.m_name) + " to fight - bosses are yours to beat.");
                    return;
                }
                foreach (Character pet in targets)
                {
                    ZDO z;
                    // Only pets following this player (mhc_follow equal to the player id) take the
                    // attack. Other pets in the list are skipped silently, and Attack! is said
                    // regardless.
                    if (!CompanionsPlugin.IsPet(pet, out z) || z.GetLong("mhc_follow", 0L) != me.GetPlayerID()) continue;
                    ZNetView zn = pet.GetComponent<ZNetView>();
                    if (!zn.IsOwner()) zn.ClaimOwnership();
                    if (z.GetInt("mhc_mode", 0) == CompanionsPlugin.ModePassive) z.Set("mhc_mode", CompanionsPlugin.ModeAttack); // passive becomes defend
                    PetBrain pb = pet.GetComponent<PetBrain>();
                    if (pb != null) pb.AttackTarget(foe);
                }
                CompanionsPlugin.Say("Attack!");
                return;
            }
            // Every other command goes to each target as a message through PetBrain.Send.
            foreach (Character pet in targets) PetBrain.Send(pet, it.Cmd);
        }

        /// <summary>
        /// Builds the give list from the player's inventory: one entry per prefab name, at most 12,
        /// each labelled with the localized name and the total count of that item. A target with no
        /// owner id accepts carrots only; otherwise PetBrain decides what counts as pet food,
        /// player food or mead. When nothing qualifies it only says so, and the wheel closes as
        /// after a plain pick.
        /// </summary>
        private void OpenGivePage(Player me)
        {
            List<Item> list = new List<Item>();
            HashSet<string> seen = new HashSet<string>();
            // An untamed hare only eats carrots to be tamed - steer you to the carrots, no mead.
            ZNetView gz = giveTo != null ? giveTo.GetComponent<ZNetView>() : null;
            bool staged = gz != null && gz.IsValid() && gz.GetZDO().GetLong("mhc_owner", 0L) == 0;
            foreach (ItemDrop.ItemData it in me.GetInventory().GetAllItems())
            {
                // seen removes duplicates by prefab name, so three stacks of one food make a
                // single entry, and CountItems sums them by shared name for the label.
                if (it == null || it.m_dropPrefab == null || seen.Contains(it.m_dropPrefab.name)) continue;
                bool ok = staged ? it.m_dropPrefab.name == "Carrot"
                    : (PetBrain.IsFood(giveTo, it) || PetBrain.IsPlayerFood(it) || PetBrain.IsMead(it));
                if (!ok) continue;
                seen.Add(it.m_dropPrefab.name);
                string nm = Localization.instance != null ? Localization.instance.Localize(it.m_shared.m_name) : it.m_shared.m_name;
                list.Add(new Item { Text = nm + "  x" + me.GetInventory().CountItems(it.m_shared.m_name), Give = it });
                // The list stops growing at 12 entries.
                if (list.Count >= 12) break;
            }
            if (list.Count == 0)
            {
                CompanionsPlugin.Say(staged ? "You have no carrots." : "Nothing in your inventory this pet can use (food or meads).");
                return;
            }
            items = list;
            sel = -1;
            sticky = true; open = true;
            // The give list stays up for 15 s unless an entry is picked or it is cancelled.
            stickyUntil = Time.time + 15f;
        }

        // The thing in the middle of your view, enemy or animal, within a cone ahead.
        private static Character AimedEnemy(Player me)
        {
            // Chooses the living, untamed non-player within 45 m of the camera whose aim point
            // (its position plus 1 m up) lies at the smallest angle from the camera's forward
            // direction, but only if that angle is under 12°. Distance is measured from the
            // camera, not from the player.
            Transform cam = GameCamera.instance != null ? GameCamera.instance.transform : null;
            if (cam == null) return null;
            Character best = null;
            float bestAngle = 12f;
            foreach (var ch in Character.GetAllCharacters())
            {
                if (ch == null || ch.IsPlayer() || ch.IsTamed() || ch.IsDead()) continue;
                Vector3 to = ch.transform.position + Vector3.up - cam.position;
                if (to.magnitude > 45f) continue;
                float ang = Vector3.Angle(cam.forward, to);
                if (ang < bestAngle) { bestAngle = ang; best = ch; }
            }
            return best;
        }

        // The tame effect and a line of love - pets are there to be stroked.
        private static FieldInfo fPetEffect;
        /// <summary>
        /// Plays Tameable's private m_petEffect at the pet. The field is found once by name through
        /// HarmonyLib AccessTools and cached; any failure in that step is reported, and the chat
        /// line is still shown.
        /// </summary>
        private static void PetIt(Character pet)
        {
            if (pet == null) return;
            try
            {
                var tame = pet.GetComponent<Tameable>();
                if (tame != null)
                {
                    if (fPetEffect == null) fPetEffect = HarmonyLib.AccessTools.Field(typeof(Tameable), "m_petEffect");
                    var fx = fPetEffect != null ? fPetEffect.GetValue(tame) as EffectList : null;
                    if (fx != null) fx.Create(pet.transform.position, pet.transform.rotation);
                }
            }
            catch (System.Exception fe) { Server.ErrOnce("pet effect", fe); }
            CompanionsPlugin.Say(CompanionsPlugin.PetName(pet) + " loves the attention.");
        }

        /// <summary>
        /// Builds fixed help text with rich-text colour tags. A hare gets its own CAN list and an
        /// extra CAN'T line, and with no pet the page gets a heading. Nothing here reads the pet's
        /// state; the live values come from DrawLive.
        /// </summary>
        private static string InfoText(Character pet)
        {
            var sb = new System.Text.StringBuilder();
            bool isHare = pet != null && CompanionsPlugin.IsHare(pet.gameObject);
            if (pet == null)
                sb.Append("<b>Your pets</b>  (look at one pet for its own health and food)\n\n");
            sb.Append("<color=#9fe39f><b>CAN</b></color>\n");
            sb.Append(isHare
                ? "- Follow you and keep up (runs 1.5x faster)\n- DISTRACT! pulls monsters within 15 m onto it for 10 s (60 s cooldown)\n"
                : "- Follow you and fight monsters (Follow + Attack, Defend Me, Passive)\n- Attack your target (look at it first)\n");
            sb.Append("- Ride any boat (Board this boat / Go ashore)\n- Show on your map as a gold paw\n");
            sb.Append("- Eat 3 foods like you (Give...): each adds health for TWICE a player's time - keep it fed\n- Take meads: healing, regen, resistances\n\n");
            sb.Append("<color=#ff9f7f><b>CAN'T</b></color>\n");
            sb.Append("- Fight bosses: pets are AFRAID of bosses - bosses are yours to beat\n");
            if (isHare) sb.Append("- Attack anything. DISTRACT! does not work on bosses\n");
            sb.Append("- Be hurt by players, falling trees, falls or drowning\n- Use stamina or eitr meads (animals don't have those)\n\n");
            sb.Append("<color=#9fc9ff><b>GOOD TO KNOW</b></color>\n");
            sb.Append("- A killing blow knocks it out: it leaves and comes back to YOU 90 s later, fully healed\n");
            sb.Append("- 3 knock-outs are survived - the 4th KILLS it (one is forgiven every hour)\n");
            sb.Append("- You log out: your followers go home and wait\n");
            sb.Append("- 2 can follow you at once, you can own 6\n");
            sb.Append("- LEVELS 1-20: fights level it up and raise its max health (wolf up to 3x, boar 10x, hare 6x, asksvin 2x)\n");
            sb.Append("- It tells you once what an enemy hits with that it can't resist, then KEEPS BACK from it (fights it only if it goes for you or the pet). Give it the matching resistance mead\n");
            sb.Append("- Poisoned and below half health: it falls back to you\n");
            sb.Append("- Only you can put it down: 3 hits with your Butcher Knife");
            return sb.ToString();
        }

        /// <summary>
        /// Built on first use. It reads GUI.skin, so it can only be called from inside OnGUI.
        /// </summary>
        private GUIStyle InfoLabel()
        {
            if (infoLabel == null)
            {
                infoLabel = new GUIStyle(GUI.skin.label);
                infoLabel.fontSize = 16;
                infoLabel.wordWrap = true;
                infoLabel.richText = true;
                infoLabel.alignment = TextAnchor.UpperLeft;
                infoLabel.normal.textColor = Color.white;
            }
            return infoLabel;
        }

        // The live readout for one pet: state, health, level, weakness, knock-outs, food and effects.
        private void DrawLive(Rect r)
        {
            // The two styles and the white texture are created together, so once rowStyle is set
            // all three exist.
            if (rowStyle == null)
            {
                rowStyle = new GUIStyle(GUI.skin.label);
                rowStyle.fontSize = 15;
                rowStyle.richText = true;
                rowStyle.alignment = TextAnchor.MiddleLeft;
                rowStyle.normal.textColor = Color.white;
                headStyle = new GUIStyle(rowStyle);
                headStyle.fontSize = 20;
                white = new Texture2D(1, 1);
                white.SetPixel(0, 0, Color.white);
                white.Apply();
            }
            ZDO z;
            // z is null when IsPet fails. The state label is then empty, and the base HP, level
            // and food rows treat the missing data as empty too.
            CompanionsPlugin.IsPet(infoPet, out z);
            float y = r.y;
            // Knocked out takes precedence over following, which takes precedence over staying;
            // following also shows the mode name.
            string state = z == null ? "" : CompanionsPlugin.IsDown(z) ? "knocked out"
                : z.GetLong("mhc_follow", 0L) != 0 ? "following (" + PetBrain.ModeName(z.GetInt("mhc_mode", 0)) + ")"
                : "staying";
            GUI.Label(new Rect(r.x, y, r.width, 28f), "<b>" + CompanionsPlugin.PetName(infoPet) + "</b>   <size=15>" + state + "</size>", headStyle);
            y += 34f;

            // health bar: base + healthfood, that is what the fight rolls
            float hp = infoPet.GetHealth(), max = Mathf.Max(1f, infoPet.GetMaxHealth());
            // max is floored at 1 so the ratio never divides by zero. The bar is green above half,
            // orange above a quarter and red below that.
            float frac = Mathf.Clamp01(hp / max);
            Color pre = GUI.color;
            GUI.color = new Color(0f, 0f, 0f, 0.6f);
            GUI.DrawTexture(new Rect(r.x, y, r.width, 20f), white);
            GUI.color = frac > 0.5f ? new Color(0.35f, 0.8f, 0.35f) : frac > 0.25f ? new Color(1f, 0.62f, 0.2f) : new Color(0.9f, 0.25f, 0.2f);
            GUI.DrawTexture(new Rect(r.x, y, r.width * frac, 20f), white);
            GUI.color = pre;
            float baseHp = z != null ? z.GetFloat("mhc_basehp", 0f) : 0f;
            // The food part appears only when max exceeds the stored base by more than 0.5. For
            // example, base 200 with max 260 reads (base 200 + 60 from food).
            GUI.Label(new Rect(r.x + 8f, y - 2f, r.width, 24f), "<b>HP  " + Mathf.CeilToInt(hp) + " / " + Mathf.CeilToInt(max) + "</b>"
                + (baseHp > 0f && max > baseHp + 0.5f ? "   (base " + Mathf.RoundToInt(baseHp) + " + " + Mathf.RoundToInt(max - baseHp) + " from food)" : ""), rowStyle);
            y += 30f;

            // level and its XP bar
            if (z != null)
            {
                float xpNow = z.GetFloat("mhc_xp", 0f);
                int lvl = PetLevels.LevelOf(xpNow);
                // Progress within the current level is the XP beyond the total needed to reach it,
                // divided by that level's need. At MaxLevel the bar is simply drawn full.
                float into = xpNow - PetLevels.TotalFor(lvl);
                float need = lvl >= PetLevels.MaxLevel ? 1f : PetLevels.Need(lvl);
                float barFrac = lvl >= PetLevels.MaxLevel ? 1f : Mathf.Clamp01(into / need);
                GUI.Label(new Rect(r.x, y, 120f, 26f), "<b>Level " + lvl + "</b>", rowStyle);
                GUI.color = new Color(0f, 0f, 0f, 0.6f);
                GUI.DrawTexture(new Rect(r.x + 120f, y + 6f, 260f, 14f), white);
                GUI.color = new Color(0.95f, 0.78f, 0.3f);
                GUI.DrawTexture(new Rect(r.x + 120f, y + 6f, 260f * barFrac, 14f), white);
                GUI.color = pre;
                GUI.Label(new Rect(r.x + 392f, y, r.width - 392f, 26f), lvl >= PetLevels.MaxLevel ? "<color=#9a9a9a>max level</color>"
                    : "<color=#9a9a9a>" + Mathf.FloorToInt(into) + " / " + Mathf.CeilToInt(need) + " XP - fights level it up</color>", rowStyle);
                y += 30f;

                // weakness line: what hits it with something it can't resist
                GUI.Label(new Rect(r.x, y, r.width, 26f), PetWeak.Line(infoPet), rowStyle);
                y += 32f;
            }

            // knock-outs
            int downs = CompanionsPlugin.Downs(z);
            GUI.Label(new Rect(r.x, y, 110f, 26f), "Knock-outs", rowStyle);
            // One skull is drawn per allowed knock-out, red for each one already used.
            for (int i = 0; i < CompanionsPlugin.MaxDowns; i++)
                GUI.DrawTexture(new Rect(r.x + 110f + i * 30f, y, 26f, 26f), Skull(i < downs));
            GUI.Label(new Rect(r.x + 110f + 90f + 10f, y, r.width, 26f), downs >= CompanionsPlugin.MaxDowns ? "<color=#ff7060>the next knock-out KILLS it</color>" : "<color=#9a9a9a>the 4th kills - one forgiven every hour</color>", rowStyle);
            y += 32f;

            // food slots
            long now = CompanionsPlugin.NowMs();
            for (int s = 0; s < CompanionsPlugin.FoodSlots; s++)
            {
                string fn = z != null ? z.GetString("mhc_food" + s, "") : "";
                long fe = z != null ? z.GetLong("mhc_foodend" + s, 0L) : 0L;
                Rect ir = new Rect(r.x, y, 36f, 36f);
                GUI.color = new Color(0f, 0f, 0f, 0.45f);
                GUI.DrawTexture(ir, white);
                GUI.color = pre;
                if (fn.Length > 0 && fe > now)
                {
                    ItemDrop.ItemData fd = ItemByPrefab(fn);
                    if (fd != null) DrawSprite(ir, fd.GetIcon());
                    // Seconds left and the full duration drive the bar, which turns orange with
                    // under a quarter left, for example 100 s left of a 600 s food.
                    float left = (fe - now) / 1000f;
                    float len = Mathf.Max(1f, z.GetFloat("mhc_foodlen" + s, 1f));
                    string name = fd != null && Localization.instance != null ? Localization.instance.Localize(fd.m_shared.m_name) : fn;
                    GUI.Label(new Rect(r.x + 46f, y - 2f, r.width - 46f, 22f), "<b>" + name + "</b>   +" + Mathf.RoundToInt(z.GetFloat("mhc_foodhp" + s, 0f)) + "% health" + (z.GetFloat("mhc_foodrg" + s, 0f) > 0f ? ", regen" : ""), rowStyle);
                    GUI.color = new Color(0f, 0f, 0f, 0.5f);
                    GUI.DrawTexture(new Rect(r.x + 46f, y + 22f, r.width - 140f, 8f), white);
                    GUI.color = left < len * 0.25f ? new Color(1f, 0.55f, 0.2f) : new Color(0.95f, 0.8f, 0.35f);
                    GUI.DrawTexture(new Rect(r.x + 46f, y + 22f, (r.width - 140f) * Mathf.Clamp01(left / len), 8f), white);
                    GUI.color = pre;
                    GUI.Label(new Rect(r.xMax - 88f, y + 12f, 88f, 22f), Clock(left), rowStyle);
                }
                else GUI.Label(new Rect(r.x + 46f, y + 6f, r.width - 46f, 24f), "<color=#9a9a9a>Food " + (s + 1) + ": empty - Give... any food</color>", rowStyle);
                y += 44f;
            }

            // active status effects (mead icons and the rest)
            try
            {
                int drawn = 0;
                float x = r.x;
                // Only the first four effects that have icons are drawn, 165 px apart; the loop
                // runs on but skips the rest. An exception anywhere in this row leaves it
                // unfinished without an error.
                foreach (StatusEffect se in infoPet.GetSEMan().GetStatusEffects())
                {
                    if (se == null || se.m_icon == null || drawn >= 4) continue;
                    DrawSprite(new Rect(x, y, 30f, 30f), se.m_icon);
                    string nm = Localization.instance != null ? Localization.instance.Localize(se.m_name) : se.m_name;
                    string timer = "";
                    try { timer = se.GetIconText(); } catch { }
                    GUI.Label(new Rect(x + 34f, y + 4f, 130f, 24f), "<size=13>" + nm + " " + timer + "</size>", rowStyle);
                    x += 165f;
                    drawn++;
                }
                if (drawn == 0) GUI.Label(new Rect(r.x, y + 4f, r.width, 24f), "<color=#9a9a9a>No mead effects</color>", rowStyle);
            }
            catch { }
        }

        // A small skull drawn once, solid red when it has cost one of its three lives.
        private static Texture2D Skull(bool on)
        {
            // Each state is built once and cached in its static field; later calls return the
            // cached texture.
            if (on && skullOn != null) return skullOn;
            if (!on && skullOff != null) return skullOff;
            Texture2D t = new Texture2D(32, 32, TextureFormat.RGBA32, false);
            Color col = on ? new Color(0.92f, 0.3f, 0.25f, 1f) : new Color(0.5f, 0.5f, 0.5f, 0.45f);
            Color none = new Color(0, 0, 0, 0);
            Color[] px = new Color[32 * 32];
            // Each pixel centre is tested against an ellipse dome plus a jaw box, with two eye
            // ellipses, a nose slot and three tooth gaps cut out. Texture rows count up from the
            // bottom, so the dome centred at y 19 ends up above the jaw at y 5 to 11.
            for (int py = 0; py < 32; py++)
                for (int pxx = 0; pxx < 32; pxx++)
                {
                    float x = pxx + 0.5f, y = py + 0.5f;
                    bool dome = Sq((x - 16f) / 11.5f) + Sq((y - 19f) / 10.5f) <= 1f;
                    bool jaw = Mathf.Abs(x - 16f) <= 6.5f && y >= 5f && y <= 11f;
                    bool eye = Sq((x - 11.5f) / 3.2f) + Sq((y - 18.5f) / 3.6f) <= 1f
                        || Sq((x - 20.5f) / 3.2f) + Sq((y - 18.5f) / 3.6f) <= 1f;
                    bool nose = Mathf.Abs(x - 16f) <= 1.2f && y >= 12.5f && y <= 15f;
                    bool teeth = jaw && y <= 8.5f && (Mathf.Abs(x - 13.5f) < 0.6f || Mathf.Abs(x - 16f) < 0.6f || Mathf.Abs(x - 18.5f) < 0.6f);
                    px[py * 32 + pxx] = ((dome || jaw) && !eye && !nose && !teeth) ? col : none;
                }
            t.SetPixels(px);
            t.Apply();
            if (on) skullOn = t; else skullOff = t;
            return t;
        }

        private static float Sq(float v) { return v * v; }

        /// <summary>
        /// Below an hour the format is m:ss, and from an hour up it is Hh MMm: 125 s gives 2:05 and
        /// 3725 s gives 1h 02m.
        /// </summary>
        private static string Clock(float s)
        {
            int m = Mathf.FloorToInt(s / 60f), se = Mathf.FloorToInt(s % 60f);
            return m < 60 ? m + ":" + se.ToString("00") : (m / 60) + "h " + (m % 60).ToString("00") + "m";
        }

        // The item data behind a prefab name, or null.
        private static ItemDrop.ItemData ItemByPrefab(string name)
        {
            try
            {
                GameObject go = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
                ItemDrop d = go != null ? go.GetComponent<ItemDrop>() : null;
                return d != null ? d.m_itemData : null;
            }
            catch { return null; }
        }

        /// <summary>
        /// Draws only the sprite's own area of a texture that may be shared by several sprites, by
        /// converting its textureRect into 0..1 texture coordinates.
        /// </summary>
        private static void DrawSprite(Rect r, Sprite s)
        {
            if (s == null || s.texture == null) return;
            Texture tex = s.texture;
            Rect tr = s.textureRect;
            GUI.DrawTextureWithTexCoords(r, tex, new Rect(tr.x / tex.width, tr.y / tex.height, tr.width / tex.width, tr.height / tex.height));
        }

        /// <summary>
        /// Draws a solid rectangle by tinting one shared 1x1 white texture, and restores GUI.color
        /// afterwards.
        /// </summary>
        private static void Fill(Rect r, Color c)
        {
            if (fillTex == null) { fillTex = new Texture2D(1, 1); fillTex.SetPixel(0, 0, Color.white); fillTex.Apply(); }
            Color o = GUI.color;
            GUI.color = c;
            GUI.DrawTexture(r, fillTex);
            GUI.color = o;
        }

        // GUI styles are created lazily, on the first draw.
        private void EnsureStyles()
        {
            // style stands in for all three styles; DrawWheel builds the same three under the same
            // check.
            if (style != null) return;
            style = new GUIStyle(GUI.skin.box);
            style.fontSize = 18;
            style.alignment = TextAnchor.MiddleCenter;
            style.wordWrap = true;
            big = new GUIStyle(GUI.skin.label);
            big.fontSize = 22;
            big.fontStyle = FontStyle.Bold;
            big.alignment = TextAnchor.MiddleCenter;
            big.normal.textColor = Color.white;
            wheelText = new GUIStyle(GUI.skin.label);
            wheelText.fontSize = 22;
            wheelText.fontStyle = FontStyle.Bold;
            wheelText.alignment = TextAnchor.MiddleCenter;
            wheelText.wordWrap = true;
            wheelText.normal.textColor = Color.white;
        }

        // Centred label with a black drop-shadow so it reads on any background.
        private static void Shadowed(Rect r, string t, GUIStyle s)
        {
            Color col = s.normal.textColor;
            // The style's text colour is swapped for the shadow pass and then restored, so a tint
            // set by the caller (as DrawWheel sets on wheelText) carries into the main pass.
            s.normal.textColor = new Color(0f, 0f, 0f, 0.95f);
            GUI.Label(new Rect(r.x + 2f, r.y + 2f, r.width, r.height), t, s);
            s.normal.textColor = col;
            GUI.Label(r, t, s);
        }

        /// <summary>
        /// Draws the same layer that Update handles: the stay-put page first, then the info panel,
        /// then the wheel, and nothing otherwise. A sticky sub-wheel keeps open true, so DrawWheel
        /// draws it as well.
        /// </summary>
        private void OnGUI()
        {
            if (putPage) { EnsureStyles(); DrawPutPage(); return; }
            if (info != null)
            {
                if (infoStyle == null)
                {
                    infoStyle = new GUIStyle(GUI.skin.box);
                    infoStyle.fontSize = 17;
                    infoStyle.alignment = TextAnchor.UpperLeft;
                    infoStyle.wordWrap = true;
                    infoStyle.richText = true;
                    infoStyle.padding = new RectOffset(22, 22, 18, 18);
                    infoStyle.normal.textColor = Color.white;
                }
                // The live readout needs a pet with a valid network view; without one, the panel
                // holds only the help text.
                bool live = infoPet != null && infoPet.GetComponent<ZNetView>() != null && infoPet.GetComponent<ZNetView>().IsValid();
                float liveHeight = live ? 396f : 0f;
                float w = Mathf.Min(700f, Screen.width - 40f);
                // With the readout the panel is 396 + 470 = 866 px tall, capped at the screen
                // height minus 60.
                float h = Mathf.Min(liveHeight + 470f, Screen.height - 60f);
                Rect r = new Rect((Screen.width - w) / 2f, (Screen.height - h) / 2f, w, h);
                // opaque panel with a gold border
                Fill(new Rect(r.x - 2f, r.y - 2f, r.width + 4f, r.height + 4f), new Color(0.85f, 0.65f, 0.25f, 0.95f));
                Fill(r, new Color(0.06f, 0.07f, 0.09f, 0.96f));
                Color pre = GUI.color;
                GUI.color = new Color(1f, 1f, 1f, 0.97f);
                GUI.Box(r, "", infoStyle); // background, no text
                GUI.color = pre;
                if (live) DrawLive(new Rect(r.x + 22f, r.y + 16f, w - 44f, liveHeight - 16f));
                GUI.Label(new Rect(r.x + 22f, r.y + liveHeight + 10f, w - 44f, h - liveHeight - 20f), info, InfoLabel());
                Fill(new Rect(r.x, r.yMax + 4f, w, 32f), new Color(0f, 0f, 0f, 0.75f));
                // The close hint follows MouseMode, which Update has already set for this panel;
                // when big has not been built, the skin's label style is used instead.
                GUI.Label(new Rect(r.x, r.yMax + 4f, w, 30f), (MouseMode ? "Click, H or right-click to close" : "B to close") + "        LanmeNex " + CompanionsPlugin.Version, big ?? GUI.skin.label);
                return;
            }
            // The wheel is only drawn while it is open and has entries.
            if (!open || items.Count == 0) return;
            DrawWheel();
        }

        // Pick the icon that matches what an entry does, else null and the wheel draws
        // the text only. Keys name the embedded .png resources.
        private static string PetIconKey(string text)
        {
            // Order matters here: Give a carrot is tested before Give, and Stay put before Stay,
            // because the shorter prefix matches both labels.
            if (text.StartsWith("Give a carrot")) return "Carrot";
            if (text.StartsWith("Give")) return "Give";
            if (text.StartsWith("Distract")) return "Distract";
            if (text.StartsWith("Follow + Attack")) return "FollowAttack";
            if (text.StartsWith("Defend")) return "Defend";
            if (text.StartsWith("Passive")) return "Passive";
            if (text.StartsWith("Stay put")) return "Roam";
            if (text.StartsWith("Stay")) return "Guard";
            if (text.StartsWith("Attack my target")) return "AttackTarget";
            if (text.StartsWith("Go Home")) return "GoHome";
            if (text.StartsWith("Info")) return "Info";
            if (text.StartsWith("Find my pets")) return "FindPets";
            if (text.StartsWith("Pet ")) return "Pet";
            if (text.StartsWith("Set Home")) return "SetHome";
            if (text.StartsWith("Board")) return "Board";
            if (text.StartsWith("Go ashore")) return "Ashore";
            if (text.StartsWith("Release")) return "Release";
            if (text.StartsWith("Accept")) return "Accept";
            return null; // sub-pages and the release confirm keep their text
        }

        // Each icon is loaded once from the assembly's embedded resources and cached
        // in petIcons, misses included.
        private static Texture2D PetIcon(string text)
        {
            string key = text != null ? PetIconKey(text) : null;
            if (key == null) return null;
            if (petIcons.TryGetValue(key, out Texture2D cached)) return cached;
            Texture2D tex = null;
            try
            {
                // Resources are named LanmeNex.PetWheel. plus the key plus .png. A missing
                // resource leaves tex null, and that null is cached.
                using (System.IO.Stream s = System.Reflection.Assembly.GetExecutingAssembly()
                           .GetManifestResourceStream("LanmeNex.PetWheel." + key + ".png"))
                {
                    if (s != null)
                    {
                        byte[] data = new byte[s.Length];
                        int total = 0;
                        // Reads in a loop until the buffer is full, since one Read may return
                        // fewer bytes than requested; a zero read ends the loop early.
                        while (total < data.Length)
                        {
                            int read = s.Read(data, total, data.Length - total);
                            if (read <= 0) break;
                            total += read;
                        }
                        tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                        // LoadImage resizes the 2x2 placeholder to the image's real size; a failed
                        // decode is cached as null, the same as a missing file.
                        if (!tex.LoadImage(data)) tex = null;
                    }
                }
            }
            catch (System.Exception)
            {
                tex = null;
            }
            petIcons[key] = tex;
            return tex;
        }

        /// <summary>
        /// Places the entries evenly around the screen centre, clockwise from the top, with the
        /// heading across the middle. It also works out which entry is under ptr, and Update uses
        /// that on the next frame.
        /// </summary>
        private void DrawWheel()
        {
            if (style == null)
            {
                style = new GUIStyle(GUI.skin.box);
                style.fontSize = 18;
                style.alignment = TextAnchor.MiddleCenter;
                style.wordWrap = true;
                big = new GUIStyle(GUI.skin.label);
                big.fontSize = 22;
                big.fontStyle = FontStyle.Bold;
                big.alignment = TextAnchor.MiddleCenter;
                big.normal.textColor = Color.white;
                wheelText = new GUIStyle(GUI.skin.label);
                wheelText.fontSize = 22;
                wheelText.fontStyle = FontStyle.Bold;
                wheelText.alignment = TextAnchor.MiddleCenter;
                wheelText.wordWrap = true;
                wheelText.normal.textColor = Color.white;
            }
            float cx = Screen.width / 2f, cy = Screen.height / 2f, r = Mathf.Min(Screen.height * 0.30f, 300f);
            // The heading shows the release question first, then any sticky list (the give list),
            // then the aimed pet or nearby pets.
            string head = confirmPet != null ? "Release " + CompanionsPlugin.PetName(confirmPet) + "? It loses you as its owner - anyone can claim it with E."
                : sticky ? "Give to " + (giveTo != null ? CompanionsPlugin.PetName(giveTo) : "?") + (padMode ? " - pick, then A (B = cancel)" : " - click to give (H / right-click = cancel)")
                : aimed != null ? "Commanding: " + CompanionsPlugin.PetName(aimed) : "Commanding: your pets nearby";
            Fill(new Rect(cx - 300f, cy - 24f, 600f, 48f), new Color(0f, 0f, 0f, 0.78f));
            Shadowed(new Rect(cx - 295f, cy - 22f, 590f, 44f), head, big);
            int newHover = -1;
            Vector2 m = ptr; // the same pointer the other pages use
            for (int i = 0; i < items.Count; i++)
            {
                float a = i * (360f / items.Count) * Mathf.Deg2Rad;
                // Vertical placement uses r = min(30% of screen height, 300), while horizontal
                // placement spreads to max(r, 38 px per entry), capped to keep boxes on screen. On
                // a 1920x1080 screen with 16 entries, r is 300 and the spread is 608, so many
                // entries form a wide ellipse.
                float extra = Mathf.Min(Screen.width / 2f - 125f, Mathf.Max(r, items.Count * 38f));
                float x = cx + Mathf.Sin(a) * extra;
                float y = cy - Mathf.Cos(a) * r;
                Rect box = new Rect(x - 110f, y - 30f, 220f, 60f);
                // Hover is only worked out in mouse mode; in pad mode hover is never written.
                if (!padMode && box.Contains(m)) newHover = i;
                bool lit = (i == sel);
                Fill(new Rect(box.x - 3f, box.y - 3f, box.width + 6f, box.height + 6f), lit ? new Color(1f, 0.78f, 0.25f, 1f) : new Color(0.55f, 0.6f, 0.7f, 0.95f));
                Fill(box, lit ? new Color(0.36f, 0.24f, 0.04f, 0.96f) : new Color(0.07f, 0.08f, 0.11f, 0.92f));
                // wheelText's colour is changed per box to tint the selected entry, and the next
                // box sets it again.
                wheelText.normal.textColor = lit ? new Color(1f, 0.93f, 0.6f, 1f) : Color.white;
                // Sub-pages keep their text, the action options draw their own picture
                // with the label to the right of it.
                Texture2D icon = PetIcon(items[i].Text);
                if (icon != null)
                {
                    GUI.DrawTexture(new Rect(box.x + 4f, box.y + 4f, 52f, 52f), icon);
                    Shadowed(new Rect(box.x + 60f, box.y + 2f, box.width - 64f, box.height - 4f), items[i].Text, wheelText);
                }
                else
                {
                    Shadowed(new Rect(box.x + 6f, box.y + 2f, box.width - 12f, box.height - 4f), items[i].Text, wheelText);
                }
            }
            if (!padMode)
            {
                hover = newHover;
                Color keep = GUI.color;
                GUI.color = new Color(1f, 0.8f, 0.2f, 1f);
                GUI.Label(new Rect(ptr.x - 15f, ptr.y - 17f, 30f, 34f), "●", big);
                GUI.color = keep;
            }
            Fill(new Rect(cx - 330f, cy + r + 38f, 660f, 36f), new Color(0f, 0f, 0f, 0.78f));
            Shadowed(new Rect(cx - 350f, cy + r + 40f, 700f, 32f), padMode || sticky ? "Right stick to choose - A to pick - B to close" : "Click to pick - H or right-click to close", big);
        }

        // ---- devices ----

        private static object Dev(string type, ref PropertyInfo cache)
        {
            if (cache == null)
                foreach (Assembly a in System.AppDomain.CurrentDomain.GetAssemblies())
                {
                    var t = a.GetType("UnityEngine.InputSystem." + type, false);
                    if (t != null) { cache = t.GetProperty("current", BindingFlags.Public | BindingFlags.Static); break; }
                }
            return cache != null ? cache.GetValue(null, null) : null;
        }

        /// <summary>
        /// Walks a slash-separated path one property per segment, ignoring case; dpad/left reads
        /// the dpad property, then its left property. Any missing step gives null.
        /// </summary>
        private static object Control(object dev, string path)
        {
            object o = dev;
            foreach (string s in path.Split('/'))
            {
                if (o == null) return null;
                var p = o.GetType().GetProperty(s, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
                o = p != null ? p.GetValue(o, null) : null;
            }
            return o;
        }

        /// <summary>
        /// Reads a bool property such as isPressed or wasPressedThisFrame; a null control or a
        /// missing property reads as false.
        /// </summary>
        private static bool Bool(object ctl, string prop)
        {
            if (ctl == null) return false;
            var p = ctl.GetType().GetProperty(prop);
            return p != null && (bool)p.GetValue(ctl, null);
        }

        private static bool PadHeld(string path) { return Bool(Control(Dev("Gamepad", ref pPad), path), "isPressed"); }
        private static bool PadDown(string path) { return Bool(Control(Dev("Gamepad", ref pPad), path), "wasPressedThisFrame"); }
        private static bool MouseDown(string button) { return Bool(Control(Dev("Mouse", ref pMouseBtn), button), "wasPressedThisFrame"); }

        // Whether the open button is held down right now.
        internal static bool OpenButtonHeld()
        {
            try { return PadHeld((CompanionsPlugin.WheelPadButton.Value ?? "buttonNorth").Trim()); }
            catch { return false; }
        }
        /// <summary>
        /// Reads a Vector2 control such as rightStick; with no pad or no such control it returns
        /// zero.
        /// </summary>
        private static Vector2 PadVec(string path)
        {
            object c = Control(Dev("Gamepad", ref pPad), path);
            if (c == null) return Vector2.zero;
            MethodInfo rd = c.GetType().GetMethod("ReadValue", System.Type.EmptyTypes);
            return rd != null ? (Vector2)rd.Invoke(c, null) : Vector2.zero;
        }
        /// <summary>
        /// These keyboard helpers append Key to the name, so h reads the hKey control.
        /// </summary>
        private static bool KeyHeld(string key) { return Bool(Control(Dev("Keyboard", ref pKb), key + "Key"), "isPressed"); }
        private static bool KeyDown(string key) { return Bool(Control(Dev("Keyboard", ref pKb), key + "Key"), "wasPressedThisFrame"); }

        /// <summary>
        /// The configured wheel key defaults to H and is lowercased before lookup; an empty setting
        /// means no keyboard key opens the wheel.
        /// </summary>
        private bool Held()
        {
            string key = (CompanionsPlugin.WheelKey.Value ?? "H").Trim();
            if (key.Length > 0 && KeyHeld(key.ToLowerInvariant())) return true;
            return false;
        }

        /// <summary>
        /// True only when a modifier is configured and held on the pad; any error reads as false.
        /// </summary>
        internal static bool ModifierHeld()
        {
            try { string mod = (CompanionsPlugin.WheelPadModifier.Value ?? "").Trim(); return mod.Length > 0 && PadHeld(mod); }
            catch { return false; }
        }
    }
}
