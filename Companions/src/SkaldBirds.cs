using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
// Hunts flying birds with a bow. Her target is sticky: once picked she keeps
// it for a while as long as it lives and stays in reach. A bird the owner has
// just hit is joined in on; otherwise, on the Hunt job, the nearest bird is
// picked from a scan once a second.
//
// She stands at a rim set by the bird's height, turns toward the bird's
// leading point (its motion plus the arrow's drop), and looses. A Harmony
// postfix on the projectile spawn then corrects the release direction to
// that leading point (ArrowAim).
namespace Companions
{
    internal static class SkaldBirds
    {
        private static readonly Dictionary<int, GameObject> _target =
            new Dictionary<int, GameObject>();
        private static readonly Dictionary<int, float> _targetAt =
            new Dictionary<int, float>();
        private static readonly Dictionary<int, float> _nextShot =
            new Dictionary<int, float>();

        // The bird her current draw is aimed at, and until when her
        // release is corrected toward its movement.
        private static readonly Dictionary<int, GameObject> _aimBird =
            new Dictionary<int, GameObject>();
        private static readonly Dictionary<int, float> _aimUntil =
            new Dictionary<int, float>();

        // Each bird's last seen position and smoothed velocity.
        private static readonly Dictionary<int, Vector3> _lastPos =
            new Dictionary<int, Vector3>();
        private static readonly Dictionary<int, Vector3> _vel =
            new Dictionary<int, Vector3>();
        private static readonly Dictionary<int, float> _lastAt =
            new Dictionary<int, float>();

        /// <summary>
        /// These are shared by all companions, not kept per companion.
        /// </summary>
        internal static int Shots;
        internal static int Hits;
        /// <summary>
        /// Shared by Drive and FixAim, so only the first exception from either is logged.
        /// </summary>
        private static bool _warned;
        /// <summary>
        /// Caps the aim log at 30 lines.
        /// </summary>
        private static int _aimLogs;
        private static float _waitLogAt;
        // The bird the owner last hit: she joins in on it for a little while.
        private static float _ownerBirdAt = -99f;
        private static GameObject _ownerBird;
        private static float _nextScan;
        private static GameObject _scanHit;
        // The elevation angle that sets how far back she stands from a bird
        // above her.
        private const float MaxElevation = 40f;
        private static int _mask = -1;

        // Replaces the release direction of her corrected shot with one
        // through the bird's leading point, seen from the real spawn point.
        internal static void FixAim(Character ch, Vector3 spawn, ref Vector3 aimDir)
        {
            try
            {
                // The player's own shots are never changed.
                if (ch == null || ch.IsPlayer()) return;

                int id = ch.GetInstanceID();
                float until;
                if (!_aimUntil.TryGetValue(id, out until) || Time.time > until) return;
                // Removed before the bird is checked, so each granted shot is corrected once at
                // most, even if the bird has since died.
                _aimUntil.Remove(id);
                GameObject bird;
                if (!_aimBird.TryGetValue(id, out bird) || !Alive(bird)) return;

                Humanoid h = ch as Humanoid;

                // Where the bird will be when the arrow gets there: its own
                // motion, and the drop the arrow takes on the way.
                float speed, grav;
                ArrowPhysics(h, h != null ? h.GetCurrentWeapon() : null, out speed, out grav);

                Vector3 now = bird.transform.position;
                // Zero when Track has not yet measured this bird, which leaves only the drop.
                Vector3 v = _vel.TryGetValue(bird.GetInstanceID(), out v) ? v : Vector3.zero;

                // Two passes: flight time to where the bird is now gives a first lead point, then
                // flight time to that point gives the drop. For example, 30 m at 50 m/s is 0.6 s,
                // so a bird at 8 m/s leads 4.8 m, and gravity 5 adds 0.5*5*0.36 = 0.9 m of rise.
                // The floor of 10 m/s keeps a zero or tiny speed from giving huge times.
                float time = Vector3.Distance(spawn, now) / Mathf.Max(10f, speed);
                Vector3 point = now + v * time;

                time = Vector3.Distance(spawn, point) / Mathf.Max(10f, speed);
                point += Vector3.up * (0.5f * grav * time * time);

                Vector3 dir = (point - spawn).normalized;

                // Used only for the log line.
                float off = Vector3.Angle(aimDir, dir);
                aimDir = dir;

                if (_aimLogs++ < 30)
                    CompanionsPlugin.Log.LogInfo(string.Format(
                        "[Birds] arrow aimed at the {0}: {1:F0} m, lead {2:F1} m, drop {3:F2} m - her body was {4:F0} deg off",
                        Name(bird), Vector3.Distance(spawn, now), (v * time).magnitude,
                        0.5f * grav * time * time, off));
            }
            catch (Exception ex) { if (!_warned) { _warned = true;
                CompanionsPlugin.Log.LogWarning("[Birds] aim: " + ex.Message); } }
        }

        internal static string Name(GameObject g)
        {
            if (g == null) return "bird";
            string n = g.name.Replace("(Clone)", "");
            return n == "Seagal" ? "seagull" : n.ToLowerInvariant();
        }

        private static bool Alive(GameObject g)
        {
            return g != null && g.activeInHierarchy;
        }

        private static GameObject Pick(CompanionSetup c, Character me, ZDO z, int id)
        {
            // Stance 1 and an engaged combat AI both keep her off birds.
            if (c.GetCombatStance() == 1) return null;

            var engaged = c.GetComponent<CompanionCombatAI>();
            if (engaged != null && engaged.IsEngaged) return null;

            Vector3 p = me.transform.position;
            GameObject target;

            // Her current target is kept while it lives, is in reach and
            // was picked recently.
            if (_target.TryGetValue(id, out target) && Alive(target)
                && Vector3.Distance(p, target.transform.position) < 60f
                && Time.time - _targetAt[id] < 30f)
                return target;

            // The kept target was dead, out of 60 m or picked 30 s ago. _targetAt is always
            // written with _target in Take, so the lookup above cannot miss.
            _target.Remove(id);

            // The owner hit one within the last ten seconds: she joins in
            // on it, rather than hunting one of her own.
            if (Alive(_ownerBird) && Time.time - _ownerBirdAt < 10f
                && Vector3.Distance(p, _ownerBird.transform.position) < 60f)
            {
                Take(c, id, _ownerBird, "you hit it");
                return _ownerBird;
            }

            // The Hunt job - only when she is not already out on one, and
            // only the nearest bird; a re-scan once a second keeps her on
            // the nearest rather than the one she first picked.
            if (z.GetInt(CompanionSetup.ActionModeHash, 0) == 7)
            {
                var hunt = c.GetComponent<HuntController>();
                // Her own hunt controller takes precedence while it is running.
                if (hunt != null && hunt.SkaldIsHunting) return null;

                if (Time.time >= _nextScan)
                {
                    // These scan fields are static, so one scan a second is shared by every
                    // companion on the Hunt job.
                    _nextScan = Time.time + 1f;
                    _scanHit = null;
                    // Only birds closer than 35 m are taken. A bird at exactly 35 m is not.
                    float best = 35f;
                    foreach (var r in UnityEngine.Object.FindObjectsByType<RandomFlyingBird>(
                                 FindObjectsSortMode.None))
                    {
                        // A bird without a Destructible is skipped. Hits are seen through
                        // Destructible.Damage, and such a bird would never register one.
                        if (r == null || r.GetComponent<Destructible>() == null) continue;
                        float dist = Vector3.Distance(p, r.transform.position);
                        if (dist >= best) continue;
                        best = dist;
                        _scanHit = r.gameObject;
                    }
                }

                // The scan may have run from another companion's place: the bird must be in her own reach.
                if (Alive(_scanHit) && Vector3.Distance(p, _scanHit.transform.position) < 35f)
                {
                    Take(c, id, _scanHit, "Hunt job");
                    return _scanHit;
                }
            }

            return null;
        }

        private static void Take(CompanionSetup c, int id, GameObject g, string why)
        {
            _target[id] = g;
            _targetAt[id] = Time.time;
            // A new target restarts the draw wait.
            _nextShot.Remove(id);
            CompanionsPlugin.Log.LogInfo("[Birds] " + SkaldSight.Name(c) + " goes for the "
                + Name(g) + " (" + why + ")");
        }

        // Where the bird is and how fast it is moving, smoothed so the
        // aim does not jitter.
        private static Vector3 Track(GameObject g)
        {
            int id = g.GetInstanceID();
            Vector3 p = g.transform.position;

            Vector3 last;
            float at;
            // Velocity is sampled only after more than 0.05 s, so a short frame step cannot blow
            // up the division. The first sighting stores the position only. For example, 1 m in
            // 0.1 s is 10 m/s, and blended half with an old 4 m/s it gives 7 m/s.
            if (_lastPos.TryGetValue(id, out last) && _lastAt.TryGetValue(id, out at)
                && Time.time - at > 0.05f)
            {
                Vector3 v = (p - last) / (Time.time - at);
                Vector3 old;
                _vel[id] = _vel.TryGetValue(id, out old) ? Vector3.Lerp(old, v, 0.5f) : v;
                _lastPos[id] = p; _lastAt[id] = Time.time;
            }
            else if (!_lastPos.ContainsKey(id)) { _lastPos[id] = p; _lastAt[id] = Time.time; }

            Vector3 vel;
            return _vel.TryGetValue(id, out vel) ? vel : Vector3.zero;
        }

        // What the arrow leaves the bow at and how fast it falls, read from
        // the bow and the ammo. Fifty metres a second and five metres a
        // second squared are used when nothing can be read.
        private static void ArrowPhysics(Humanoid h, ItemDrop.ItemData bow,
            out float speed, out float gravity)
        {
            speed = 50f;
            gravity = 5f;
            try
            {
                // A speed of 1 m/s or less is treated as unread.
                if (bow?.m_shared?.m_attack != null && bow.m_shared.m_attack.m_projectileVel > 1f)
                    speed = bow.m_shared.m_attack.m_projectileVel;

                // A null h throws inside the try, and the defaults set above stay.
                GameObject proj = h.GetAmmoItem()?.m_shared?.m_attack?.m_attackProjectile;
                var p = proj != null ? proj.GetComponent<Projectile>() : null;
                if (p != null) gravity = p.m_gravity;
            }
            catch (Exception) { }
        }

        // The bow equipped, a stand at the rim, the body turned to the
        // bird's leading point, a blocked line moved off, and a shot loosed
        // once the draw time has passed.
        internal static bool Drive(CompanionAI ai, float dt)
        {
            try
            {
                var c = ai.GetComponent<CompanionSetup>();
                var h = ai.GetComponent<Humanoid>();
                Character ch = h;
                Player me = Player.m_localPlayer;
                if (c == null || h == null || ch.IsDead() || me == null) return false;

                ZNetView nv = ai.GetComponent<ZNetView>();
                ZDO z = nv?.GetZDO();
                // Only companions owned by the local player hunt birds here.
                if (z == null || z.GetString(CompanionSetup.OwnerHash, "") != me.GetPlayerID().ToString())
                    return false;

                // Nothing to shoot at: no target, no owner's bird, and she
                // is not on the Hunt job.
                if (_target.Count == 0 && !Alive(_ownerBird)
                    && z.GetInt(CompanionSetup.ActionModeHash, 0) != 7)
                    return false;

                int id = ch.GetInstanceID();
                GameObject bird = Pick(c, ch, z, id);
                if (bird == null) return false;

                ItemDrop.ItemData bow = SkaldLoadout.BestBow(h);
                if (bow == null) return false;

                // Swapping weapons takes the frame. She never swaps in the middle of an attack.
                if (h.GetCurrentWeapon() != bow)
                {
                    if (!ch.InAttack()) h.EquipItem(bow, true);
                    return true;
                }

                Vector3 eye = ch.GetEyePoint();
                Vector3 at = bird.transform.position;
                Vector3 vel = Track(bird);

                // The rim she stands at: further back the higher the bird,
                // between six and eighteen metres.
                Vector3 flat = at - eye; float rise = flat.y; flat.y = 0f;
                float dist = flat.magnitude;
                // For example, a bird 10 m above her eye gives 10 / tan 40° ≈ 11.9 m. A bird below
                // her gives 0, which the clamp turns into 6 m.
                float reach = Mathf.Clamp(
                    Mathf.Max(0f, rise) / Mathf.Tan(MaxElevation * Mathf.Deg2Rad), 6f, 18f);

                // The side she is nearest, so no walk goes round the bird.
                // A bird higher than the furthest rim allows is not walked to.
                Vector3 back = dist > 0.1f ? -flat / dist : -ch.transform.forward;
                // 18 * tan 40° ≈ 15.1 m of rise. Above that, no rim within 18 m reaches 40°, so
                // she holds her ground.
                bool high = rise > 18f * Mathf.Tan(MaxElevation * Mathf.Deg2Rad);

                // She holds still between reach - 2 and reach + 4. For a reach of 12 m that band
                // is 10-16 m.
                if (!high && dist < reach - 2f)
                {
                    Vector3 flatAt = new Vector3(at.x, ch.transform.position.y, at.z);
                    ai.SkaldMoveTo(dt, flatAt + back * reach, 0.8f, true);
                    return true;
                }
                // Too far beyond the rim: she closes in, with a few metres
                // of slack so she is not walking every frame.
                if (!high && dist > reach + 4f)
                {
                    Vector3 flatAt = new Vector3(at.x, ch.transform.position.y, at.z);
                    ai.SkaldMoveTo(dt, flatAt + back * reach, 0.8f, true);
                    return true;
                }

                ai.SkaldStop();

                // The leading point: where the bird will be when the arrow
                // arrives, raised by the drop the arrow takes on the way.
                ArrowPhysics(h, bow, out float arrowSpeed, out float gravity);
                // Same two-pass lead as FixAim, but from her eye rather than the spawn point. Keep
                // both in step, or her body and the corrected release will point at different
                // places.
                float travel = Vector3.Distance(eye, at) / Mathf.Max(10f, arrowSpeed);
                Vector3 lead = at + vel * travel;
                travel = Vector3.Distance(eye, lead) / Mathf.Max(10f, arrowSpeed);
                lead += Vector3.up * (0.5f * gravity * travel * travel);
                ai.SkaldLookAt(lead);

                Vector3 body = lead - eye;
                if (body.sqrMagnitude > 0.01f) ch.SetLookDir(body.normalized, 0f);

                // Pieces, rock and ground between her eye and the bird: she
                // steps to one side and a little toward it.
                if (_mask == -1)
                {
                    // -1 marks the mask as not yet built. It is built on first use and kept.
                    _mask = LayerMask.GetMask("Default", "static_solid", "Default_small",
                        "piece", "terrain", "viewblock");
                }
                // The line is checked to where the bird is now, not to the lead point.
                if (Physics.Linecast(eye, at, _mask))
                {
                    Vector3 side = Vector3.Cross(Vector3.up, flat.normalized)
                        * (UnityEngine.Random.value < 0.5f ? 4f : -4f);
                    ai.SkaldMoveTo(dt, ch.transform.position + side + flat.normalized * 2f,
                        0.8f, true);
                    return true;
                }

                // She shoots only at 3-25 metres and no steeper than 45 degrees.
                float elevation = Mathf.Atan2(rise, Mathf.Max(0.1f, dist)) * Mathf.Rad2Deg;
                float reachNow = Vector3.Distance(eye, at);
                // Standing at the rim puts the bird at 40°, so this 45° limit leaves 5° of slack
                // before she waits.
                if (elevation > 45f || reachNow > 25f || reachNow < 3f)
                {
                    if (Time.time - _waitLogAt > 5f)
                    {
                        _waitLogAt = Time.time;
                        CompanionsPlugin.Log.LogInfo(string.Format(
                            "[Birds] {0} waits for a shot at the {1}: {2:F0} m, {3:F0} deg up (shoots at 3-25 m, up to {4:F0} deg)",
                            SkaldSight.Name(c), Name(bird), reachNow, elevation,
                            45f));
                    }
                    return true;
                }

                // The draw wait starts on the first frame with a clear shot in range, and lasts at
                // least 0.6 s.
                if (!_nextShot.TryGetValue(id, out float t))
                {
                    t = Time.time + Mathf.Max(0.6f, ModConfig.BowDrawTime.Value);
                    _nextShot[id] = t;
                }

                if (Time.time >= t && !ch.InAttack())
                {
                    // The loose is started as an ordinary attack: the bow
                    // draw is switched off for the call and restored at once
                    // after.
                    Attack atk = bow.m_shared.m_attack;
                    bool drawWas = atk != null && atk.m_bowDraw;
                    bool started;
                    try
                    {
                        if (drawWas) atk.m_bowDraw = false;
                        started = h.StartAttack(null, false);
                    }
                    finally { if (drawWas) atk.m_bowDraw = true; }
                    // Set whether or not the attack started, so a failed start also waits at least
                    // 1.4 s, or the draw time plus 0.6 s, before the next try.
                    _nextShot[id] = Time.time + Mathf.Max(1.4f, ModConfig.BowDrawTime.Value + 0.6f);
                    // The release is corrected to the bird's leading point for
                    // a short while only, and only for a shot that began.
                    if (started)
                    {
                        _aimBird[ch.GetInstanceID()] = bird;
                        // FixAim only honours this within 3 s of the loose.
                        _aimUntil[ch.GetInstanceID()] = Time.time + 3f;
                    }

                    if (started)
                    {
                        Shots++;
                        CompanionsPlugin.Log.LogInfo(string.Format(
                            "[Birds] {0} shoots at the {1} {2:F0} m away, {3:F0} deg up, bird moving {4:F1} m/s (shot {5}, hits so far {6})",
                            SkaldSight.Name(c), Name(bird),
                            Vector3.Distance(ch.transform.position, at),
                            Mathf.Atan2(rise, Mathf.Max(0.1f, dist)) * Mathf.Rad2Deg,
                            vel.magnitude, Shots, Hits));
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                if (!_warned) { _warned = true;
                    CompanionsPlugin.Log.LogWarning("[Birds] " + ex.GetType().Name + ": " + ex.Message); }
                return false;
            }
        }

        // After the projectile spawn point and aim are worked out, the aim of
        // her corrected shot is replaced with the one through the bird's
        // leading point.
        [HarmonyPatch(typeof(Attack), "GetProjectileSpawnPoint")]
        internal static class ArrowAim
        {
            /// <summary>
            /// If the field is not found, Chr stays null and no shot is corrected.
            /// </summary>
            private static readonly FieldInfo Chr = AccessTools.Field(typeof(Attack), "m_character");
            private static void Postfix(Attack __instance, ref Vector3 spawnPoint, ref Vector3 aimDir)
            {
                // This runs for every projectile spawn of every character, so it returns at once
                // when no corrected shot is pending.
                if (_aimUntil.Count == 0 || Chr == null) return;
                FixAim(Chr.GetValue(__instance) as Character, spawnPoint, ref aimDir);
            }
        }

        // A hit on a flying bird: by the local player, it becomes the bird
        // she joins in on; by a companion, it is counted as her hit.
        [HarmonyPatch(typeof(Destructible), "Damage")]
        internal static class OwnerHitsBird
        {
            private static void Prefix(Destructible __instance, HitData hit)
            {
                try
                {
                    if (__instance == null || hit == null) return;
                    if (__instance.GetComponent<RandomFlyingBird>() == null) return;
                    Character a = hit.GetAttacker();
                    if (a == null) return;
                    // Only the local player's hit sets the owner's bird.
                    if (a == Player.m_localPlayer)
                    {
                        _ownerBird = __instance.gameObject;
                        _ownerBirdAt = Time.time;
                        CompanionsPlugin.Log.LogInfo("[Birds] you hit a " + Name(_ownerBird)
                            + " - your companion joins in (bow)");
                    }
                    else if (a.GetComponent<CompanionSetup>() != null)
                    {
                        // Any companion's hit counts, whatever weapon it came from.
                        Hits++;
                        CompanionsPlugin.Log.LogInfo("[Birds] " + SkaldSight.Name(a.GetComponent<CompanionSetup>())
                            + " hit the " + Name(__instance.gameObject));
                    }
                }
                catch (Exception) { }
            }
        }
    }
}
