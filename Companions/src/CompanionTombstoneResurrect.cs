/*
 * Turns a companion's grave into an interactable that can bring the companion back. A Use press
 * reaches TryStartResurrect, which arms a pending press. Update then checks the button every frame
 * and picks one of three outcomes: a tap opens the grave's container, a 2.4 s hold removes an
 * empty grave the player may remove, or, when resurrection is allowed, a hold lasting 7 s past the
 * 0.4 s tap window calls DoResurrect. WriteRespawnData stores the companion's state on the grave's
 * ZDO under the HC_Respawn keys. DoResurrect reads those keys back onto a freshly spawned
 * companion, moves the grave's items over, and then removes the grave or leaves it as a plain
 * container.
 */
using System.Collections.Generic;
using UnityEngine;
using HarmonyLib;

namespace Companions
{
    /// <summary>
    /// Interact on the companion's grave to resurrect it: hold Use for 7 s.
    /// A quick tap opens the grave.
    /// </summary>
    public class CompanionTombstoneResurrect : MonoBehaviour
    {
        /// <summary>
        /// Keys for the respawn record on the grave's ZDO. WriteRespawnData writes every one of
        /// them and DoResurrect reads them back, so changing a key string changes both sides.
        /// CanResurrect treats an empty value under RespawnOwnerHash as not resurrectable.
        /// </summary>
        internal static readonly int RespawnPrefabHash = "HC_Respawn_Prefab".GetStableHashCode();
        internal static readonly int RespawnNameHash = "HC_Respawn_Name".GetStableHashCode();
        internal static readonly int RespawnAppearanceHash = "HC_Respawn_Appearance".GetStableHashCode();
        internal static readonly int RespawnOwnerHash = "HC_Respawn_Owner".GetStableHashCode();
        internal static readonly int RespawnActionModeHash = "HC_Respawn_ActionMode".GetStableHashCode();
        internal static readonly int RespawnActionSchemaHash = "HC_Respawn_ActionSchema".GetStableHashCode();
        internal static readonly int RespawnFollowHash = "HC_Respawn_Follow".GetStableHashCode();
        internal static readonly int RespawnStayHomeHash = "HC_Respawn_StayHome".GetStableHashCode();
        internal static readonly int RespawnAutoPickupHash = "HC_Respawn_AutoPickup".GetStableHashCode();
        internal static readonly int RespawnWanderHash = "HC_Respawn_Wander".GetStableHashCode();
        internal static readonly int RespawnCommandableHash = "HC_Respawn_Commandable".GetStableHashCode();
        internal static readonly int RespawnFormationHash = "HC_Respawn_Formation".GetStableHashCode();
        internal static readonly int RespawnSkillsHash = "HC_Respawn_Skills".GetStableHashCode();
        internal static readonly int RespawnHasHomeHash = "HC_Respawn_HasHome".GetStableHashCode();
        internal static readonly int RespawnHomePosHash = "HC_Respawn_HomePos".GetStableHashCode();
        internal static readonly int RespawnCombatStanceHash = "HC_Respawn_CombatStance".GetStableHashCode();

        /// <summary>
        /// Seconds the button must stay down after the hold starts. The hold start is set to the
        /// end of the tap window, so a full revive takes 0.4 + 7 = 7.4 s from the first press.
        /// </summary>
        const float ResurrectDuration = 7f;
        /// <summary>
        /// Time.time of the latest completed press cycle on any grave. It is static, so all
        /// instances share it, and it stays 0 until the first one.
        /// </summary>
        internal static float LastResurrectTime { get; private set; } = 0f;
        const float InteractRange = 3f;

        private ZNetView _nview;
        /// <summary>
        /// Only meaningful while _isHolding is true; CancelHold zeroes both together.
        /// </summary>
        private float _holdStartTime;
        private bool _isHolding;
        /// <summary>
        /// Player captured at the press; Update uses it for the hover check and as the target of
        /// the open, remove and message calls.
        /// </summary>
        private Player _interactingPlayer;
        private float _lastInteractTime;
        /// <summary>
        /// Presses released before this many seconds count as taps; the remove and revive timers
        /// both count from its end.
        /// </summary>
        private const float TapWindow = 0.4f;
        /// <summary>
        /// Set by a fresh press in TryStartResurrect and cleared whenever the press ends; Update
        /// does nothing while it is false.
        /// </summary>
        private bool _pendingTap;
        private float _pressTime;

        /// <summary>
        /// Reflected handle to Minimap's m_pins list, used by RemoveDeathPin to find this grave's
        /// death pin.
        /// </summary>
        private static readonly System.Reflection.FieldInfo _pinsField =
            AccessTools.Field(typeof(Minimap), "m_pins");

        private void Awake()
        {
            _nview = GetComponent<ZNetView>();
        }

        private void Update()
        {
            // Only a press armed by TryStartResurrect is tracked; otherwise the frame is a no-op.
            if (!_pendingTap) return;
            Player pp = _interactingPlayer;
            bool hold = ZInput.GetButton("Use") || ZInput.GetButton("JoyUse");
            GameObject hover = pp != null ? pp.GetHoverObject() : null;
            // The press counts only while the player still hovers this same grave or one of its
            // children; hovering another grave fails the comparison.
            bool onMe = hover != null && hover.GetComponentInParent<CompanionTombstoneResurrect>() == this;
            if (!hold)
            {
                // Captured before CancelHold resets it, so releasing during a revive hold does not
                // fall through into opening the grave.
                bool wasResurrecting = _isHolding;
                _pendingTap = false;
                CancelHold();
                if (!wasResurrecting && onMe)
                {
                    // A long press on a removable empty grave does not open it.
                    bool longPress = Time.time - _pressTime >= TapWindow && CanRemoveNow(pp);
                    if (!longPress) OpenGrave(pp); // quick tap stays the plain open
                }
                return;
            }
            // Looking away while still holding abandons the press without opening anything.
            if (!onMe) { _pendingTap = false; CancelHold(); return; }
            if (!_isHolding && Time.time - _pressTime >= TapWindow && CanResurrect(pp))
            {
                _isHolding = true;
                // The hold start is set to the end of the tap window rather than the frame that
                // noticed it. For example, a press at 10.0 s detected at 10.43 s gets a hold start
                // of 10.4 s, and the revive fires at 17.4 s.
                _holdStartTime = _pressTime + TapWindow;
            }
            // CanRemoveNow is false whenever CanResurrect is true, so removal never competes with
            // a revive hold. It fires 2.4 s after the press, which is the "2 s" of the hover hint
            // counted from the end of the tap window.
            if (!_isHolding && Time.time - _pressTime >= TapWindow + 2f && CanRemoveNow(pp))
            {
                _pendingTap = false;
                CancelHold();
                CompanionsPlugin.Log.LogInfo($"[Graves] Empty companion grave removed by hand");
                pp.Message(MessageHud.MessageType.Center, SkaldWrap.Wrap("Grave removed."));
                // The press state is already cleared above, so nothing is left pending when the
                // grave goes away.
                SkaldGraves.RemoveGrave(GetComponent<TombStone>());
                return;
            }
            // Between 0.4 s and 2.4 s on a removable grave, wait; on release, the branch above
            // treats this as a long press and skips opening.
            if (!_isHolding && Time.time - _pressTime >= TapWindow && CanRemoveNow(pp)) return;
            // Unity's Destroy takes effect after the frame, so the resets after DoResurrect still
            // run even when it removed this component or its object. They stop a button that is
            // still held from starting another cycle.
            if (_isHolding && Time.time - _holdStartTime >= ResurrectDuration)
            {
                DoResurrect();
                CancelHold();
                _pendingTap = false;
                LastResurrectTime = Time.time;
            }
        }

        /// <summary>
        /// True when the player may remove this grave by hand: the player cannot
        /// resurrect from it, it holds no items, and the player is its owner, it
        /// has no owner, or the local player is admin or host.
        /// </summary>
        internal bool CanRemoveNow(Player p)
        {
            // A grave the player can still resurrect from is never removable, which keeps the
            // remove and revive holds apart.
            if (p == null || CanResurrect(p)) return false;
            Container ct = GetComponent<Container>();
            // A grave without a readable container counts as not removable, as does any grave
            // holding at least one item.
            if (ct == null || ct.GetInventory() == null || ct.GetInventory().NrOfItems() > 0) return false;
            string gOwner = SkaldGraves.OwnerOf(GetComponent<TombStone>());
            bool admin = ZNet.instance != null && ZNet.instance.LocalPlayerIsAdminOrHost();
            // The owner is compared as the decimal string of the player ID, the same form
            // CanResurrect uses.
            return admin || gOwner.Length == 0 || gOwner == p.GetPlayerID().ToString();
        }

        private void OpenGrave(Player p)
        {
            Container c = GetComponent<Container>();
            // Opens the grave's inventory through the game's own container interaction.
            if (c != null && p != null) c.Interact(p, false, false);
        }

        private void CancelHold()
        {
            _isHolding = false;
            _holdStartTime = 0f;
        }

        internal bool CanResurrect(Player player)
        {
            // Resurrection needs a nonzero tombstone ID, a respawn owner equal to this player's ID
            // as a string, and an ID that CompanionManager does not report as resolved.
            var zdo = _nview?.GetZDO();
            if (zdo == null || player == null) return false;
            long tombstoneId = zdo.GetLong(CompanionSetup.TombstoneIdHash, 0L);
            string owner = zdo.GetString(RespawnOwnerHash, "");
            if (tombstoneId == 0 || string.IsNullOrEmpty(owner) ||
                owner != player.GetPlayerID().ToString()) return false;
            return !CompanionManager.IsTombstoneResolved(tombstoneId);
        }

        internal bool TryStartResurrect(Player player, bool hold)
        {
            // Without a ZDO the press is reported as unhandled.
            if (_nview == null || _nview.GetZDO() == null) return false;
            if (!hold)
            {
                // A fresh press (hold == false) arms tracking; from here Update decides between
                // tap, remove and revive.
                _pendingTap = true;
                _pressTime = Time.time;
                _interactingPlayer = player;
                _isHolding = false;
                return true;
            }
            // Repeated hold calls only report whether a press is still being tracked.
            return _pendingTap;
        }

        private void DoResurrect()
        {
            var nview = _nview;
            var tombZdo = nview != null ? nview.GetZDO() : null;
            if (tombZdo == null) return;

            // Missing keys read as empty strings; a grave with no prefab or owner cannot produce a
            // companion.
            string prefab = tombZdo.GetString(RespawnPrefabHash, "");
            string name = tombZdo.GetString(RespawnNameHash, "");
            string appearance = tombZdo.GetString(RespawnAppearanceHash, "");
            string owner = tombZdo.GetString(RespawnOwnerHash, "");

            if (string.IsNullOrEmpty(prefab) || string.IsNullOrEmpty(owner))
            {
                CompanionsPlugin.Log.LogError($"[Resurrect] Missing respawn data on tombstone!");
                return;
            }

            // Double-spawn guard: refuse when a live companion with the same
            // owner and name already exists.
            foreach (var other in CompanionSetup.AllCompanions)
            {
                var oNview = other.GetComponent<ZNetView>();
                var oZ = oNview != null ? oNview.GetZDO() : null;
                if (oZ == null) continue;
                if (oZ.GetString(CompanionSetup.OwnerHash, "") != owner) continue;
                if (oZ.GetString(CompanionSetup.NameHash, "") != name) continue;
                var live = other.GetComponent<Character>();
                // Only a match with positive health blocks the revive; a matching dead body does
                // not.
                if (live != null && live.GetHealth() > 0f)
                {
                    CompanionsPlugin.Log.LogWarning($"[Resurrect] Duplicate blocked — \"{name}\" already alive");
                    return;
                }
            }

            ZNetScene scene = ZNetScene.instance;
            GameObject companionPrefab = scene != null ? scene.GetPrefab(prefab) : null;
            if (companionPrefab == null)
            {
                CompanionsPlugin.Log.LogError($"[Resurrect] Prefab not found: {prefab}");
                return;
            }

            // Spawns 0.5 m above the grave with a random yaw; the effects play at the same point.
            Vector3 spawnPos = transform.position + Vector3.up * 0.5f;
            Quaternion spawnRot = Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f);
            GameObject companionObj = GameObject.Instantiate(companionPrefab, spawnPos, spawnRot);

            var companionNview = companionObj.GetComponent<ZNetView>();
            // A spawned object without a network view or ZDO is destroyed at once.
            if (companionNview == null || companionNview.GetZDO() == null)
            {
                CompanionsPlugin.Log.LogError($"[Resurrect] Spawn failed — no ZDO");
                GameObject.Destroy(companionObj);
                return;
            }
            var companionZdo = companionNview.GetZDO();

            companionZdo.Set(CompanionSetup.AppearanceHash, appearance);
            // Mark this grave as resolved so it cannot resurrect a second time.
            CompanionManager.MarkTombstoneResolved(tombZdo.GetLong(CompanionSetup.TombstoneIdHash, 0L));
            companionZdo.Set(CompanionSetup.OwnerHash, owner);
            companionZdo.Set(CompanionSetup.NameHash, name);

            // Defaults apply to keys never written: follow, auto pickup and commandable default to
            // on, formation slot to -1, and home and stay-home to off.
            int actionMode = tombZdo.GetInt(RespawnActionModeHash, 0);
            int actionModeSchema = tombZdo.GetInt(RespawnActionSchemaHash, 0);
            bool follow = tombZdo.GetBool(RespawnFollowHash, true);
            bool stayHome = tombZdo.GetBool(RespawnStayHomeHash, false);
            bool autoPickup = tombZdo.GetBool(RespawnAutoPickupHash, true);
            bool wander = tombZdo.GetBool(RespawnWanderHash, false);
            bool commandable = tombZdo.GetBool(RespawnCommandableHash, true);
            int formationSlot = tombZdo.GetInt(RespawnFormationHash, -1);
            string skills = tombZdo.GetString(RespawnSkillsHash, "");
            bool hasHome = tombZdo.GetBool(RespawnHasHomeHash, false);
            Vector3 homePos = tombZdo.GetVec3(RespawnHomePosHash, Vector3.zero);
            int combatStance = tombZdo.GetInt(RespawnCombatStanceHash, 0);

            companionZdo.Set(CompanionSetup.FollowHash, follow);
            companionZdo.Set(CompanionSetup.ActionModeHash, actionMode);
            companionZdo.Set(CompanionSetup.ActionModeSchemaHash, actionModeSchema);
            companionZdo.Set(CompanionSetup.StayHomeHash, stayHome);
            companionZdo.Set(CompanionSetup.AutoPickupHash, autoPickup);
            companionZdo.Set(CompanionSetup.WanderHash, wander);
            // The grave stores commandable as a bool, but the companion ZDO receives it as the int
            // 1 or 0.
            companionZdo.Set(CompanionSetup.IsCommandableHash, commandable ? 1 : 0);
            companionZdo.Set(CompanionSetup.FormationSlotHash, formationSlot);
            companionZdo.Set(CompanionSetup.CombatStanceHash, combatStance);
            // Carry the soul data stored on the grave over to the new body.
            SkaldSoul.Unpack(companionZdo, tombZdo.GetString(SkaldSoul.SoulHash, ""));
            // Restore the slot data once the body is set up.
            if (CompanionsPlugin.Instance != null)
                CompanionsPlugin.Instance.StartCoroutine(SkaldSlots.RestoreSoon(companionObj));

            // Home keys on the companion are written only when the grave recorded a home.
            if (hasHome)
            {
                companionZdo.Set(CompanionSetup.HomePosHash, homePos);
                companionZdo.Set(CompanionSetup.HomePosSetHash, true);
            }
            // Skills are written only when non-empty, so an empty string never reaches the
            // companion's skills key.
            if (!string.IsNullOrEmpty(skills))
            {
                companionZdo.Set(CompanionSkills.SkillsHash, skills);
            }

            // Marks the new companion's ZDO as persistent so it is kept in the world save.
            companionZdo.Persistent = true;

            bool itemsRemain = false;
            var grave = GetComponent<Container>();
            var companion = companionObj.GetComponent<Humanoid>();
            if (grave != null && companion != null)
            {
                var graveInv = grave.GetInventory();
                var companionInv = companion.GetInventory();
                if (graveInv != null && companionInv != null)
                {
                    // Items are copied to a separate list first because RemoveItem changes the
                    // grave's inventory during the loop.
                    var toTransfer = new List<ItemDrop.ItemData>(graveInv.GetAllItems());
                    int transferred = 0;
                    foreach (var item in toTransfer)
                    {
                        // Items that do not fit stay in the grave, which sets itemsRemain below.
                        if (companionInv.AddItem(item))
                        {
                            graveInv.RemoveItem(item);
                            transferred++;
                        }
                    }
                    itemsRemain = graveInv.NrOfItems() > 0;
                    // Lay the items out on the companion's own grid, row by row.
                    int cw = companionInv.GetWidth();
                    int ci = 0;
                    foreach (var item in companionInv.GetAllItems())
                    {
                        // Every item in the companion's inventory, not only the transferred ones,
                        // gets a new position in list order, left to right and then down. With a
                        // width of 8, index 9 lands at column 1, row 1.
                        item.m_gridPos = new Vector2i(ci % cw, ci / cw);
                        ci++;
                    }
                    // The change callback fires only when at least one item moved.
                    if (transferred > 0) companionInv.m_onChanged?.Invoke();
                    CompanionsPlugin.Log.LogInfo(
                        $"[Resurrect] Transferred {transferred} items from tombstone to companion" +
                        (itemsRemain ? $", {graveInv.NrOfItems()} items left in tombstone" : ""));
                }
            }

            // Uses the same appearance string already written to the companion ZDO above.
            var appearanceData = CompanionAppearance.Deserialize(appearance);
            var companionSetup = companionObj.GetComponent<CompanionSetup>();
            if (companionSetup != null) companionSetup.ApplyAppearance(appearanceData);

            var companionChar = companionObj.GetComponent<Character>();
            // An empty stored name leaves the spawned character's m_name unchanged.
            if (companionChar != null && !string.IsNullOrEmpty(name))
                companionChar.m_name = name;

            var ai = companionObj.GetComponent<CompanionAI>();
            // With a home, the patrol point is set to it whether or not the companion stays home.
            if (hasHome && ai != null)
            {
                ai.SetPatrolPointAt(homePos);
            }
            // Stay-home takes effect only when a home is known. Otherwise a following companion is
            // attached to the local player, who is the one completing the hold.
            if (stayHome && hasHome && ai != null)
            {
                ai.SetFollowTarget(null); ai.SetPatrolPointAt(homePos);
            }
            else if (follow && Player.m_localPlayer != null)
            {
                ai?.SetFollowTarget(Player.m_localPlayer.gameObject);
            }

            PlayResurrectEffects(spawnPos);
            // The death pin is looked up by the stored companion name.
            RemoveDeathPin(name);

            var hud = MessageHud.instance;
            if (hud != null)
                hud.ShowMessage(MessageHud.MessageType.Center, $"{name} has been resurrected!");

            CompanionsPlugin.Log.LogInfo($"[Resurrect] \"{name}\" resurrected at {spawnPos:F1}");

            // Items remain → keep tombstone alive so player can pick them up
            if (itemsRemain)
            {
                // Clear the respawn fields so the companion doesn't try to
                // respawn again, but leave the tombstone itself intact.
                tombZdo.Set(RespawnOwnerHash, "");
                // With the owner and prefab cleared, both CanResurrect and DoResurrect refuse this
                // grave from now on.
                tombZdo.Set(RespawnPrefabHash, "");
                // Only this component is destroyed; the grave object and its container remain so
                // the leftover items can be taken.
                GameObject.Destroy(this);
                CompanionsPlugin.Log.LogInfo("[Resurrect] Tombstone kept — items remain for player pickup");
                return;
            }

            // The grave is empty: remove it.
            if (_nview != null && _nview.IsValid()) { _nview.ClaimOwnership(); var sc = ZNetScene.instance; if (sc != null) sc.Destroy(gameObject); }
            else GameObject.Destroy(gameObject);
            // Destroy networked so remote clients stop seeing the husk too
        }

        private void PlayResurrectEffects(Vector3 pos)
        {
            ZNetScene scene = ZNetScene.instance;

            // Each effect prefab is looked up by name and skipped when missing, so one absent
            // prefab does not stop the others.
            var fx1 = scene?.GetPrefab("fx_eikthyr_forwardshockwave");
            if (fx1 != null) GameObject.Instantiate(fx1, pos, Quaternion.identity);

            var fx2 = scene?.GetPrefab("vfx_offering");
            if (fx2 != null) GameObject.Instantiate(fx2, pos + Vector3.up, Quaternion.identity);

            var fx3 = scene?.GetPrefab("sfx_lore_read");
            if (fx3 != null) GameObject.Instantiate(fx3, pos, Quaternion.identity);

            var fx4 = scene?.GetPrefab("sfx_GP_activate");
            if (fx4 != null) GameObject.Instantiate(fx4, pos, Quaternion.identity);
        }

        private static void RemoveDeathPin(string companionName)
        {
            if (Minimap.instance == null) return;
            // Pin names are built from the companion name, a space and the localized grave label.
            string pinName = companionName + " " + ModLocalization.Loc("hc_minimap_grave");
            var pins = _pinsField?.GetValue(Minimap.instance) as List<Minimap.PinData>;
            if (pins == null) return;
            // Scans from the end and removes only the first Death pin whose name matches, so with
            // duplicate names only the last one in the list goes.
            for (int i = pins.Count - 1; i >= 0; i--)
            {
                var p = pins[i];
                if (p.m_type == Minimap.PinType.Death && p.m_name == pinName)
                {
                    Minimap.instance.RemovePin(p);
                    break;
                }
            }
        }

        /// <summary>
        /// This is the writing side of the respawn record, and DoResurrect reads each value back
        /// under the same key, so the two must change together.
        /// </summary>
        internal static void WriteRespawnData(ZDO tombZdo,
            string prefabName, string name, string appearance, string ownerId,
            int actionMode, int actionModeSchema, bool follow, bool stayHome, bool autoPickup,
            bool wander, bool commandable, int formationSlot, string skillsSerialized,
            bool hasHome, Vector3 homePos, int combatStance)
        {
            tombZdo.Set(RespawnPrefabHash, prefabName);
            tombZdo.Set(RespawnNameHash, name);
            tombZdo.Set(RespawnAppearanceHash, appearance);
            tombZdo.Set(RespawnOwnerHash, ownerId);
            tombZdo.Set(RespawnActionModeHash, actionMode);
            tombZdo.Set(RespawnActionSchemaHash, actionModeSchema);
            tombZdo.Set(RespawnFollowHash, follow);
            tombZdo.Set(RespawnStayHomeHash, stayHome);
            tombZdo.Set(RespawnAutoPickupHash, autoPickup);
            tombZdo.Set(RespawnWanderHash, wander);
            tombZdo.Set(RespawnCommandableHash, commandable);
            tombZdo.Set(RespawnFormationHash, formationSlot);
            tombZdo.Set(RespawnSkillsHash, skillsSerialized);
            tombZdo.Set(RespawnHasHomeHash, hasHome);
            tombZdo.Set(RespawnHomePosHash, homePos);
            tombZdo.Set(RespawnCombatStanceHash, combatStance);
        }

        internal string GetResurrectHoverText()
        {
            var zd = _nview?.GetZDO();
            var pp = Player.m_localPlayer;
            // Returns null when there is no ZDO or no local player.
            if (zd == null || pp == null) return null;
            string n = zd.GetString(RespawnNameHash, "");
            if (string.IsNullOrEmpty(n)) n = "Companion";

            var gc = GetComponent<Container>();
            int items = (gc != null && gc.GetInventory() != null) ? gc.GetInventory().NrOfItems() : 0;
            // A grave holding 3 items shows "Companion's grave  (3 items)"; one with no items
            // shows "(empty)".
            string status = n + "'s grave" + (items > 0 ? "  (" + items.ToString() + " items)" : "  (empty)");

            string openHint = "\n[<color=yellow><b>$KEY_Use</b></color>] Open";

            if (!CanResurrect(pp))
            {
                // Empty grave the player may remove: a 2 s hold removes it.
                if (CanRemoveNow(pp))
                {
                    // Time left until this grave despawns, if known.
                    float secondsLeft = TombstonePreventDespawnPatch.SecondsLeft(GetComponent<TombStone>());
                    // A negative SecondsLeft hides the line; otherwise the value is rounded up, so
                    // 12.2 s shows as 13 s.
                    string despawnLine = secondsLeft >= 0f
                        ? $"\nDisappears in {Mathf.CeilToInt(secondsLeft)} s"
                        : "";
                    return status + despawnLine + openHint + "\n[Hold <color=yellow><b>$KEY_Use</b></color> 2 s] Remove grave now";
                }
                return status + openHint;
            }
            if (_isHolding)
            {
                // Progress is clamped to 0..1 before scaling; 3.5 s into the hold gives 3.5 / 7 =
                // 0.5, shown as 50%.
                int pct = Mathf.RoundToInt(Mathf.Clamp01((Time.time - _holdStartTime) / ResurrectDuration) * 100f);
                return status + "\nReviving " + n + "... " + pct.ToString() + "%  (keep holding)";
            }
            // Time left until this companion returns on its own.
            float remaining = CompanionManager.GetRespawnRemaining(
                zd.GetLong(CompanionSetup.TombstoneIdHash, 0L));
            // Remaining seconds become minutes and zero-padded seconds, so 125 s shows as 2:05;
            // zero or less hides the timer.
            string timer = remaining > 0f
                ? "\n" + n + " returns in " + Mathf.FloorToInt(remaining / 60f) + ":"
                  + Mathf.FloorToInt(remaining % 60f).ToString("00")
                : "";
            return status + openHint + "\n[Hold <color=yellow><b>$KEY_Use</b></color>] Revive " + n + " here (7 s)" + timer;
        }

        private void OnDestroy()
        {
            // Clears the hold state if the grave goes away mid-hold.
            if (_isHolding) CancelHold();
        }
    }
}
