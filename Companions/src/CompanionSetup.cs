/*
 * Keeps a companion's lasting state as keys in her network ZDO and turns that state into targets
 * for her AI. Getters read the ZDO and fall back to defaults when it is missing. Setters go
 * through Writable, which claims ownership first, and the follow and stay-home setters re-run
 * ApplyFollowMode at once so her AI matches the new state. A static list holds the loaded
 * companions: Awake adds to it, and death, despawn preparation and destroy remove from it. On
 * death, the owning peer copies her equipment into her bag, empties the bag into a tombstone that
 * carries her ZDO data, writes respawn data onto the grave and queues a timed return.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Companions
{
    /// <summary>
    /// The companion herself: her state lives in her ZDO (name, owner, follow, home, stance...), so every
    /// peer and every later session reads the same. One per companion body, beside Humanoid, ZNetView and
    /// her Container bag.
    /// </summary>
    public class CompanionSetup : MonoBehaviour
    {
        /// <summary>The companions loaded on this peer.</summary>
        internal static readonly List<CompanionSetup> AllCompanions = new List<CompanionSetup>();

        /// <summary>
        /// Values are stored under stable hashes of these strings, so changing a string makes
        /// values already saved under the old one unreachable.
        /// </summary>
        internal static readonly int NameHash = "HC_Name".GetStableHashCode();
        internal static readonly int OwnerHash = "HC_Owner".GetStableHashCode();
        internal static readonly int ActionModeHash = "HC_ActionMode".GetStableHashCode();
        internal static readonly int ActionModeSchemaHash = "HC_ActionModeSchema".GetStableHashCode();
        internal static readonly int FollowHash = "HC_Follow".GetStableHashCode();
        internal static readonly int StayHomeHash = "HC_StayHome".GetStableHashCode();
        internal static readonly int AutoPickupHash = "HC_AutoPickup".GetStableHashCode();
        internal static readonly int WanderHash = "HC_Wander".GetStableHashCode();
        internal static readonly int AllowOthersHash = "HC_AllowOthers".GetStableHashCode();
        internal static readonly int IsCommandableHash = "HC_IsCommandable".GetStableHashCode();
        internal static readonly int FormationSlotHash = "HC_FormationSlot".GetStableHashCode();
        internal static readonly int CombatStanceHash = "HC_CombatStance".GetStableHashCode();
        internal static readonly int HomePosHash = "HC_HomePos".GetStableHashCode();
        internal static readonly int HomePosSetHash = "HC_HomePosSet".GetStableHashCode();
        internal static readonly int HomeRadiusHash = "HC_HomeRadius".GetStableHashCode();
        internal static readonly int AppearanceHash = "HC_Appearance".GetStableHashCode();
        internal static readonly int TombstoneIdHash = "HC_TombstoneId".GetStableHashCode();
        internal static readonly int TombInvWidthHash = "HC_TombInvW".GetStableHashCode();
        internal static readonly int TombInvHeightHash = "HC_TombInvH".GetStableHashCode();
        /// <summary>
        /// The two grave keys are written on the tombstone's ZDO, not on hers.
        /// </summary>
        internal static readonly int GraveOwnerHash = "Skald_GraveOwner".GetStableHashCode();
        internal static readonly int GraveOwnerNameHash = "Skald_GraveOwnerName".GetStableHashCode();

        /// <summary>
        /// These are reflection handles onto Humanoid's equipped slots. Item returns null when a
        /// handle is null.
        /// </summary>
        internal static readonly FieldInfo _rightItemField = AccessTools.Field(typeof(Humanoid), "m_rightItem");
        internal static readonly FieldInfo _leftItemField = AccessTools.Field(typeof(Humanoid), "m_leftItem");
        private static readonly FieldInfo _helmetItemField = AccessTools.Field(typeof(Humanoid), "m_helmetItem");
        private static readonly FieldInfo _chestItemField = AccessTools.Field(typeof(Humanoid), "m_chestItem");
        private static readonly FieldInfo _legItemField = AccessTools.Field(typeof(Humanoid), "m_legItem");

        /// <summary>A fallen companion comes back beside her owner after this long (or sooner, revived at her grave).</summary>
        internal const float ReturnSeconds = 300f;

        private ZNetView _nview;

        private void Awake()
        {
            _nview = GetComponent<ZNetView>();
            // She registers herself in the shared list as soon as her component wakes.
            AllCompanions.Add(this);
            Humanoid h = GetComponent<Humanoid>();
            // Her death handling hooks into Humanoid's death event; without a Humanoid, OnDeath is
            // never wired up.
            if (h != null) h.m_onDeath += OnDeath;
        }

        // She falls: her items go into her grave, which also carries what her return needs.
        private void OnDeath()
        {
            ZDO z = Zdo();
            // Only the peer that owns her ZDO runs this, so one peer makes the grave and queues
            // the return, not every peer.
            if (z == null || !_nview.IsOwner()) return;
            AllCompanions.Remove(this);
            // Her equipped items are copied into her bag first, because the tombstone only takes
            // bag contents.
            SyncEquipmentToInventory();
            SkaldSlots.KeepOnDeath(GetComponent<Humanoid>(), z.GetString(OwnerHash, ""));
            GameObject grave = DespawnWithTombstone();
            // gz is null when no grave was made or the grave has no ZDO. In that case TombstoneId
            // is 0, and no grave data or map pin is written.
            ZDO gz = grave != null ? grave.GetComponent<ZNetView>().GetZDO() : null;
            string name = z.GetString(NameHash, "Companion");
            // This is a snapshot of her state for the return. The defaults where keys are missing
            // are auto pickup on, commandable, formation slot -1, and a timer of ReturnSeconds.
            var d = new CompanionManager.RespawnData
            {
                PrefabName = Utils.GetPrefabName(gameObject), Name = name, AppearanceSerialized = z.GetString(AppearanceHash, ""),
                OwnerId = z.GetString(OwnerHash, ""), ActionMode = z.GetInt(ActionModeHash, 0), ActionModeSchema = z.GetInt(ActionModeSchemaHash, 0),
                Follow = GetFollow(), StayHome = GetStayHome(), AutoPickup = z.GetBool(AutoPickupHash, true), Wander = GetWander(),
                IsCommandable = z.GetInt(IsCommandableHash, 1) != 0, FormationSlot = z.GetInt(FormationSlotHash, -1),
                TombstoneId = gz != null ? gz.GetLong(TombstoneIdHash, 0L) : 0L, SkillsSerialized = z.GetString(CompanionSkills.SkillsHash, ""),
                HasHomePos = HasHomePosition(), HomePos = GetHomePosition(), Soul = SkaldSoul.Pack(z), Timer = ReturnSeconds,
            };
            if (gz != null)
            {
                // The grave's copy also records her combat stance, which the queued data does not
                // carry. Soul and the timer are not part of this call.
                CompanionTombstoneResurrect.WriteRespawnData(gz, d.PrefabName, name, d.AppearanceSerialized, d.OwnerId, d.ActionMode, d.ActionModeSchema,
                    d.Follow, d.StayHome, d.AutoPickup, d.Wander, d.IsCommandable, d.FormationSlot, d.SkillsSerialized, d.HasHomePos, d.HomePos, GetCombatStance());
                grave.AddComponent<CompanionTombstoneResurrect>();
                // The pin's handle is kept in MyPins. The pin is only added when a minimap exists.
                if (Minimap.instance != null) SkaldUiExtras.MyPins.Add(Minimap.instance.AddPin(grave.transform.position, Minimap.PinType.Death, name + " " + ModLocalization.Loc("hc_minimap_grave"), true, false));
            }
            CompanionManager.QueueRespawn(d);
            // The message only goes out when her owner is found as a Player on this peer.
            Player owner = SkaldDirector.Owner(GetComponent<CompanionAI>());
            if (owner != null) owner.Message(MessageHud.MessageType.Center, SkaldWrap.Wrap(name + " fell. Their items are in their grave, pinned on your map."));
            CompanionsPlugin.Log.LogInfo("[Death] " + name + " fell at " + transform.position.ToString("F0"));
        }

        /// <summary>
        /// Start applies her saved name to Character; an empty name keeps the prefab's name. It
        /// then re-applies her follow targets quietly from the saved mode.
        /// </summary>
        private void Start()
        {
            ZDO z = Zdo();
            Character ch = GetComponent<Character>();
            string name = z != null ? z.GetString(NameHash, "") : "";
            if (ch != null && name.Length > 0) ch.m_name = name;
            ApplyFollowMode(z != null ? z.GetInt(ActionModeHash, 0) : 0, true);
        }

        /// <summary>
        /// Removing from the list does nothing harmful when OnDeath or PrepareForDespawn already
        /// took her out.
        /// </summary>
        private void OnDestroy() { AllCompanions.Remove(this); SkaldUiExtras.HerBags.Remove(GetComponent<Container>()?.GetInventory()); }

        private ZDO Zdo() { return _nview != null ? _nview.GetZDO() : null; }

        // ZDO writes come from the owner of her network object.
        private ZDO Writable()
        {
            ZDO z = Zdo();
            if (z != null && !_nview.IsOwner()) _nview.ClaimOwnership();
            return z;
        }

        /// <summary>
        /// Follow defaults to true, and also reads true when there is no ZDO. Stay Home and Wander
        /// read false in the same cases.
        /// </summary>
        internal bool GetFollow() { ZDO z = Zdo(); return z == null || z.GetBool(FollowHash, true); }
        /// <summary>
        /// Both setters end by recomputing her AI targets from the stored mode, so a change takes
        /// effect at once.
        /// </summary>
        internal void SetFollow(bool on) { Writable()?.Set(FollowHash, on); ApplyFollowMode(Mode(), true); }

        internal bool GetStayHome() { ZDO z = Zdo(); return z != null && z.GetBool(StayHomeHash, false); }
        internal void SetStayHome(bool on) { Writable()?.Set(StayHomeHash, on); ApplyFollowMode(Mode(), true); }

        internal bool GetWander() { ZDO z = Zdo(); return z != null && z.GetBool(WanderHash, false); }
        internal void SetWander(bool on) { Writable()?.Set(WanderHash, on); }

        /// <summary>0 balanced, 1 passive, 2 ranged, 3 melee.</summary>
        internal int GetCombatStance() { ZDO z = Zdo(); return z != null ? z.GetInt(CombatStanceHash, 0) : 0; }
        /// <summary>
        /// The stance number is stored as given, with no range check here.
        /// </summary>
        internal void SetCombatStance(int stance) { Writable()?.Set(CombatStanceHash, stance); }

        internal bool HasHomePosition() { ZDO z = Zdo(); return z != null && z.GetBool(HomePosSetHash, false); }
        /// <summary>
        /// With no home set, this returns her current position. HasHomePosition is what tells a
        /// real home from this fallback.
        /// </summary>
        internal Vector3 GetHomePosition() { ZDO z = Zdo(); return z != null ? z.GetVec3(HomePosHash, transform.position) : transform.position; }
        internal void SetHomePosition(Vector3 pos)
        {
            ZDO z = Writable();
            if (z == null) return;
            z.Set(HomePosHash, pos);
            z.Set(HomePosSetHash, true);
            // Setting a home also moves her AI's patrol point there right away.
            GetComponent<CompanionAI>()?.SetPatrolPointAt(pos);
        }
        /// <summary>
        /// The radius defaults to 30 m when it is unset or there is no ZDO.
        /// </summary>
        internal float GetHomeRadius() { ZDO z = Zdo(); return z != null ? z.GetFloat(HomeRadiusHash, 30f) : 30f; }
        internal void SetHomeRadius(float r) { Writable()?.Set(HomeRadiusHash, r); }

        /// <summary>
        /// The mode reads 0 when it is unset or there is no ZDO.
        /// </summary>
        private int Mode() { ZDO z = Zdo(); return z != null ? z.GetInt(ActionModeHash, 0) : 0; }

        /// <summary>
        /// Points her AI at what the state asks: her owner while she follows in mode 0, her home while
        /// Stay Home is on, else she stays where she is. Jobs (modes other than 0) move her themselves.
        /// </summary>
        internal void ApplyFollowMode(int mode, bool quiet)
        {
            CompanionAI ai = GetComponent<CompanionAI>();
            if (ai == null) return;
            // Stay Home wins only when a home is actually set. For example, in mode 0 with follow
            // on and Stay Home on but no home set, she follows her owner.
            if (GetStayHome() && HasHomePosition()) { ai.SetFollowTarget(null); ai.SetPatrolPointAt(GetHomePosition()); }
            else if (mode == 0 && GetFollow())
            {
                Player owner = SkaldDirector.Owner(ai);
                // If her owner isn't found, the follow target becomes null and no patrol point is
                // set in this branch.
                ai.SetFollowTarget(owner != null ? owner.gameObject : null);
            }
            else { ai.SetFollowTarget(null); ai.SetPatrolPointAt(transform.position); }
            if (!quiet) CompanionsPlugin.Log.LogInfo("[Follow] " + SkaldSight.Name(this) + ": mode " + mode + ", follow " + (GetFollow() ? "on" : "off") + ", stay home " + (GetStayHome() ? "on" : "off"));
        }

        internal void ApplyAppearance(CompanionAppearance appearance)
        {
            if (appearance == null) return;
            ZDO z = Zdo();
            // Only the ZDO owner writes, and only when the serialized appearance differs. Unlike
            // the setters, this does not claim ownership.
            if (z != null && z.GetString(AppearanceHash, "") != appearance.Serialized && _nview.IsOwner()) z.Set(AppearanceHash, appearance.Serialized);
        }

        internal bool IsPinnedByOwner(ItemDrop.ItemData item) { return false; }

        internal ItemDrop.ItemData GetHelmetItem() { return Item(_helmetItemField); }
        internal ItemDrop.ItemData GetChestItem() { return Item(_chestItemField); }
        internal ItemDrop.ItemData GetLegsItem() { return Item(_legItemField); }
        private ItemDrop.ItemData Item(FieldInfo f) { Humanoid h = GetComponent<Humanoid>(); return h != null && f != null ? f.GetValue(h) as ItemDrop.ItemData : null; }

        /// <summary>What she wears and holds is in her bag too, so a grave or a save takes all of it.</summary>
        internal void SyncEquipmentToInventory()
        {
            Humanoid h = GetComponent<Humanoid>();
            Inventory inv = h != null ? h.GetInventory() : null;
            if (inv == null) return;
            // All five slots are checked, hands included. ContainsItem skips items that are
            // already in the bag, so nothing is added twice.
            foreach (FieldInfo f in new[] { _rightItemField, _leftItemField, _helmetItemField, _chestItemField, _legItemField })
            {
                ItemDrop.ItemData it = Item(f);
                if (it != null && !inv.ContainsItem(it)) inv.AddItem(it);
            }
        }

        /// <summary>Before she goes: her AI and jobs stop, so nothing moves or writes on the way out.</summary>
        internal void PrepareForDespawn()
        {
            AllCompanions.Remove(this);
            CompanionAI ai = GetComponent<CompanionAI>();
            // Disabling the AI after stopping it keeps it from acting again before the body is
            // removed.
            if (ai != null) { ai.SetFollowTarget(null); ai.SkaldStop(); ai.enabled = false; }
            SyncEquipmentToInventory();
        }

        /// <summary>Her items go into a grave only her owner can open; the body is removed by the caller.</summary>
        internal GameObject DespawnWithTombstone()
        {
            ZDO z = Zdo();
            Humanoid h = GetComponent<Humanoid>();
            Inventory inv = h != null ? h.GetInventory() : null;
            // The grave reuses the game's own player tombstone prefab.
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("Player_tombstone") : null;
            // If the ZDO, bag or prefab is missing, no grave is made and her items stay in her
            // bag.
            if (z == null || inv == null || prefab == null) { CompanionsPlugin.Log.LogWarning("[Grave] no grave made (nothing to put it in)"); return null; }
            string name = z.GetString(NameHash, "Companion");
            GameObject grave = Instantiate(prefab, transform.position, transform.rotation);
            ZNetView gv = grave.GetComponent<ZNetView>();
            ZDO gz = gv != null ? gv.GetZDO() : null;
            Container box = grave.GetComponent<Container>();
            // A grave without a ZDO or Container comes back empty with no id. If only the
            // Container is missing, OnDeath still gets a ZDO, but TombstoneId reads 0.
            if (gz == null || box == null) return grave;
            // The GUID hash is cast to long before Abs, so even int.MinValue stays positive. The
            // +1 keeps the id at or above 1, never the 0 that means "no grave".
            long id = System.Math.Abs((long)System.Guid.NewGuid().GetHashCode()) + 1L;
            gz.Set(TombstoneIdHash, id);
            string ownerId = z.GetString(OwnerHash, "");
            // Her owner's name is found only if his player object is loaded on this peer;
            // otherwise the name stored on the grave is empty.
            Player owner = Player.GetAllPlayers().Find(p => p.GetPlayerID().ToString() == ownerId);
            gz.Set(GraveOwnerHash, ownerId);
            gz.Set(GraveOwnerNameHash, owner != null ? owner.GetPlayerName() : "");
            // Her permission string and AllowOthers flag are copied from her ZDO onto the grave's
            // ZDO.
            gz.Set(SkaldPerms.PermsHash, z.GetString(SkaldPerms.PermsHash, ""));
            gz.Set(AllowOthersHash, z.GetBool(AllowOthersHash, false));
            // The bag size is saved on the grave, and the box is resized to the same grid so the
            // items can fit as they were.
            gz.Set(TombInvWidthHash, inv.GetWidth());
            gz.Set(TombInvHeightHash, inv.GetHeight());
            gz.Set(SkaldSoul.SoulHash, SkaldSoul.Pack(z));
            Inventory boxInv = box.GetInventory();
            ContainerAwakePatch.Resize(boxInv, inv.GetWidth(), inv.GetHeight());
            int moved = 0;
            // The loop runs over a copy because items are removed from her bag along the way. An
            // item the box refuses stays in her bag and is not counted.
            foreach (ItemDrop.ItemData it in new List<ItemDrop.ItemData>(inv.GetAllItems()))
                if (boxInv.AddItem(it)) { inv.RemoveItem(it); moved++; }
            TombStone ts = grave.GetComponent<TombStone>();
            // The grave is labelled with her name.
            if (ts != null) ts.Setup(name, 0L);
            CompanionsPlugin.Log.LogInfo("[Grave] " + name + "'s grave holds " + moved + " item(s) at " + transform.position.ToString("F0"));
            return grave;
        }
    }
}
