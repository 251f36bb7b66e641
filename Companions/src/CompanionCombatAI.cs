using UnityEngine;

namespace Companions
{
    /// <summary>
    /// Her fight: the enemy she is engaged with, picked by an order, HELP, your own hit or her sight, and
    /// fought with the weapon that fits the range (SkaldLoadout): the bow from her learned shooting
    /// distance (SkaldShots), a melee weapon up close. CompanionAI runs Fight each frame.
    /// </summary>
    public class CompanionCombatAI : MonoBehaviour
    {
        internal Character TargetCreature { get; private set; }
        internal bool IsEngaged { get { return TargetCreature != null && !TargetCreature.IsDead(); } }

        // An ordered target ("attack that one") holds until it is down.
        private bool _ordered;
        private float _drawFrom = -1f, _attackAt = -99f;
        private bool _special, _winded;

        internal void Engage(Character target) { TargetCreature = target; _ordered = target != null; }
        internal void Disengage() { TargetCreature = null; _ordered = false; }

        /// <summary>One step of her fight; true while she fights, so her other moves rest this frame.</summary>
        internal bool Fight(CompanionAI ai, float dt)
        {
            CompanionSetup c = GetComponent<CompanionSetup>();
            Humanoid h = GetComponent<Humanoid>();
            if (c == null || h == null || h.IsDead()) return false;
            SkaldLoadout.UpdateSight(ai, c);
            int stance = SkaldOrders.EffectiveStance(c);
            Character t = Pick(c, h, ai, stance);
            if (t != TargetCreature)
            {
                _drawFrom = -1f;
                if (t != null) CompanionsPlugin.Log.LogInfo("[Combat] " + SkaldSight.Name(c) + " fights the " + t.m_name.Replace("$enemy_", "") + " " + Vector3.Distance(transform.position, t.transform.position).ToString("F0") + " m away");
            }
            TargetCreature = t;
            if (t == null) return false;
            // Below StaminaRetreatPct of her stamina she backs off at a walk (so it comes back), and fights again from StaminaRecoverPct.
            CompanionStamina st = GetComponent<CompanionStamina>();
            if (st != null && _winded != st.Stamina < st.MaxStamina * (_winded ? ModConfig.StaminaRecoverPct.Value : ModConfig.StaminaRetreatPct.Value))
            {
                _winded = !_winded;
                CompanionsPlugin.Log.LogInfo("[Combat] " + SkaldSight.Name(c) + (_winded ? " backs off to get her breath" : " fights again") + " (stamina " + st.Stamina.ToString("F0") + ")");
            }
            if (_winded) { ai.MoveToPoint(dt, transform.position + Vector3.ProjectOnPlane(transform.position - t.transform.position, Vector3.up).normalized * 3f, 0f, false); return true; }

            // The weapon that fits: never swapped in the middle of an attack.
            if (!h.InAttack())
            {
                ZDO z = GetComponent<ZNetView>()?.GetZDO();
                string why;
                ItemDrop.ItemData w = SkaldLoadout.Choose(c, h, h, t, stance, z != null && z.GetInt(CompanionSetup.ActionModeHash, 0) == 7, out why);
                if (w != null && w != h.GetCurrentWeapon()) { SkaldLoadout.Switched(c, h.GetCurrentWeapon(), w, why); h.EquipItem(w, true); _drawFrom = -1f; }
            }
            ItemDrop.ItemData cur = h.GetCurrentWeapon();
            float dist = Vector3.Distance(transform.position, t.transform.position);
            if (SkaldLoadout.IsBow(cur) && SkaldLoadout.Arrows(h, cur) > 0)
            {
                // She walks in to her shooting distance for this kind of enemy, then draws and looses.
                float range = SkaldShots.Range(c, t);
                if (dist > range) { _drawFrom = -1f; ai.MoveToPoint(dt, t.transform.position, range - 1f, true); return true; }
                ai.StopMoving();
                ai.LookAtPoint(t.transform.position);
                if (_drawFrom < 0f) _drawFrom = Time.time;
                if (Time.time - _drawFrom < ModConfig.BowDrawTime.Value || h.InAttack()) return true;
                Attack atk = cur.m_shared.m_attack;
                bool drawWas = atk.m_bowDraw, started;
                try { atk.m_bowDraw = false; started = h.StartAttack(t, false); }
                finally { atk.m_bowDraw = drawWas; }
                if (started) { SkaldShots.Fired(c, t); _drawFrom = -1f; }
                return true;
            }
            float reach = cur != null ? cur.m_shared.m_attack.m_attackRange : 1.5f;
            // Her brain (SkaldMind), once it may drive, picks the move: attack, special, block, back off or hold.
            int move = SkaldMind.CompanionMove(this, h, h, t, _attackAt, _special);
            if (move == 3) { ai.MoveToPoint(dt, transform.position + (transform.position - t.transform.position).normalized * 3f, 0f, true); return true; }
            if (move == 2 || move == 4) { ai.StopMoving(); ai.LookAtPoint(t.transform.position); return true; }
            if (!ai.MoveToPoint(dt, t.transform.position, reach, true)) return true;
            ai.LookAtPoint(t.transform.position);
            if (h.StartAttack(t, move == 1)) { _attackAt = Time.time; _special = move == 1; }
            return true;
        }

        // An order first, then HELP's and your own hit's enemy, then what she sees: far with a bow
        // (SkaldSight), within her short sight without one. Passive, she only answers orders and HELP.
        private Character Pick(CompanionSetup c, Humanoid me, CompanionAI ai, int stance)
        {
            if (_ordered && IsEngaged) return TargetCreature;
            _ordered = false;
            Character t = SkaldOrders.HelpTarget(c, me) ?? SkaldOrders.AssistTarget(c, me);
            if (t != null || stance == 1) return t;
            if (SkaldSight.Active(c, me)) return SkaldSight.Find(c, me);
            float best = ai.m_viewRange;
            foreach (Character ch in Character.GetAllCharacters())
            {
                if (ch == null || ch.IsDead() || !BaseAI.IsEnemy(me, ch)) continue;
                float d = Vector3.Distance(transform.position, ch.transform.position);
                if (d < best) { best = d; t = ch; }
            }
            return t;
        }
    }
}
