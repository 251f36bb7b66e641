// Stand-in for Valheim's BaseAI and MonsterAI: who is an enemy of whom (factions, tamed creatures side with players),
// picking the nearest enemy in view, walking to it and biting, following a target, and a patrol point to wander about.
using System.Collections.Generic;
using UnityEngine;

public partial class BaseAI : MonoBehaviour
{
    public float m_viewRange = 20f;
    public float m_randomMoveRange = 5f;
    protected Character m_character;
    protected ZNetView m_nview;
    protected bool m_alerted;
    protected bool m_patrol;
    protected Vector3 m_patrolPoint;

    protected virtual void Awake() { m_character = GetComponent<Character>(); m_nview = GetComponent<ZNetView>(); }

    public static bool IsEnemy(Character a, Character b)
    {
        if (a == null || b == null || a == b) return false;
        Character.Faction fa = a.IsTamed() ? Character.Faction.Players : a.m_faction;
        Character.Faction fb = b.IsTamed() ? Character.Faction.Players : b.m_faction;
        if (fa == fb || fa == Character.Faction.AnimalsVeg || fb == Character.Faction.AnimalsVeg) return false;
        return true;
    }

    public virtual Character GetTargetCreature() { return null; }
    public bool IsAlerted() { return m_alerted; }
    protected void SetAlerted(bool alert) { m_alerted = alert; }
    protected void SetPatrolPoint(Vector3 point) { m_patrol = true; m_patrolPoint = point; }
    protected void ResetPatrolPoint() { m_patrol = false; }

    protected bool MoveTo(Vector3 point, float stopDistance, bool run)
    {
        Vector3 d = point - transform.position;
        d.y = 0f;
        if (d.magnitude <= stopDistance) { m_character.SetMoveDir(Vector3.zero); return true; }
        m_character.SetMoveDir(d.normalized);
        m_character.SetRun(run);
        m_character.SetLookDir(d.normalized);
        return false;
    }
}

public partial class MonsterAI : BaseAI
{
    public float m_attackRange = 2f;
    public float m_attackInterval = 1f;
    public float m_attackDamage = 10f;
    public List<ItemDrop> m_consumeItems = new List<ItemDrop>();
    protected Character m_targetCreature;
    Character m_picked;
    GameObject m_follow;
    float m_nextAttack;

    public override Character GetTargetCreature() { return m_targetCreature; }
    public void SetFollowTarget(GameObject go) { m_follow = go; }
    public GameObject GetFollowTarget() { return m_follow; }

    // The owner's creature looks for the nearest enemy in view, walks to it and bites (first one attack interval after it
    // picked it, as an attack takes its time); else follows or wanders home.
    protected virtual void Update()
    {
        if (m_character == null || m_character.IsDead() || m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        // A target handed to it is kept till it dies; one it picked itself is dropped once it is no enemy.
        if (m_targetCreature != null && (m_targetCreature.IsDead() || (m_targetCreature == m_picked && !IsEnemy(m_character, m_targetCreature)))) m_targetCreature = null;
        if (m_targetCreature == null)
        {
            float best = m_viewRange;
            foreach (Character c in Character.GetAllCharacters())
            {
                float d = Vector3.Distance(c.transform.position, transform.position);
                if (d < best && !c.IsDead() && IsEnemy(m_character, c)) { best = d; m_targetCreature = m_picked = c; }
            }
            if (m_targetCreature != null) { SetAlerted(true); m_nextAttack = Time.time + m_attackInterval; }
        }
        if (m_targetCreature != null)
        {
            if (MoveTo(m_targetCreature.transform.position, m_attackRange * 0.8f, true) && Time.time >= m_nextAttack)
            {
                m_nextAttack = Time.time + m_attackInterval;
                var hit = new HitData { m_hitType = m_character.IsTamed() ? HitData.HitType.Undefined : HitData.HitType.EnemyHit, m_point = m_targetCreature.transform.position };
                hit.m_damage.m_slash = m_attackDamage;
                hit.SetAttacker(m_character);
                m_targetCreature.Damage(hit);
            }
            return;
        }
        if (m_follow != null) { MoveTo(m_follow.transform.position, 3f, Vector3.Distance(m_follow.transform.position, transform.position) > 10f); return; }
        if (m_patrol) { MoveTo(m_patrolPoint, m_randomMoveRange, false); return; }
        m_character.SetMoveDir(Vector3.zero);
    }
}
