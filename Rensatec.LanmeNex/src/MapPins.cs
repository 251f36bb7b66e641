using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace Rensatec.LanmeNex
{
    // Pet pins on the world map. They are refreshed from the server's answers to Server.AskWhere and from the pets
    // loaded near us. Only our own pins are touched, and they are added with save off, so they never reach the map save.
    public class MapPins : MonoBehaviour
    {
        /// <summary>
        /// Only pins in this list are ever removed by Clear. The map's own pins are left alone.
        /// </summary>
        private static readonly List<Minimap.PinData> pins = new List<Minimap.PinData>();
        private static MapPins inst;
        private static Sprite paw;
        /// <summary>
        /// Found once, by shape, in Add and then reused.
        /// </summary>
        private static System.Reflection.MethodInfo mAdd;
        /// <summary>
        /// Time of the next server ask. nextLive is the time of the next refresh from the pets
        /// loaded here.
        /// </summary>
        private float next;
        private float nextLive;

        private void Awake() { inst = this; }

        // Our own eyes on the herd: each pet loaded near us is read straight from its object. It moves the nearest pin
        // carrying its name, or gets a new pin. Without this, a pet that wandered off would keep a stale pin until the
        // next server answer.
        internal static void LiveOverride()
        {
            try
            {
                if (Minimap.instance == null || Player.m_localPlayer == null) { return; }
                long me = Player.m_localPlayer.GetPlayerID();
                // A pin is claimed by one pet at most, so two pets with the same name take two
                // pins rather than sharing one.
                HashSet<Minimap.PinData> used = new HashSet<Minimap.PinData>();
                foreach (Character c in CompanionsPlugin.MyPets(false, 500f))
                {
                    ZDO z;
                    if (c == null || !CompanionsPlugin.IsPet(c, out z)) { continue; }
                    string nm = CompanionsPlugin.PetName(c);
                    Vector3 at = c.transform.position;
                    Minimap.PinData mine = null;
                    float best = float.MaxValue;
                    foreach (Minimap.PinData d in pins)
                    {
                        // The name alone, or with the server's level (" Lv 1") or a status suffix such
                        // as " (following)" after it; a longer name that merely starts with it is another pet's.
                        if (d == null || used.Contains(d) || d.m_name == null || (d.m_name != nm && !d.m_name.StartsWith(nm + " (", StringComparison.Ordinal) && !d.m_name.StartsWith(nm + " Lv ", StringComparison.Ordinal))) { continue; }
                        float dist = Vector3.Distance(d.m_pos, at);
                        if (dist < best) { best = dist; mine = d; }
                    }
                    if (mine == null)
                    {
                        // A new pin is marked following when the pet's "mhc_follow" holds our
                        // player ID. A reused pin keeps the label the server gave it and only
                        // moves.
                        mine = Add(at, nm + (z.GetLong("mhc_follow", 0L) == me ? " (following)" : ""));
                        if (mine == null) { continue; }
                        mine.m_icon = Paw();
                        pins.Add(mine);
                    }
                    mine.m_pos = at;
                    used.Add(mine);
                }
            }
            catch (Exception e) { Server.ErrOnce("map pins live", e); }
        }

        // Drops every pin of ours, including any paw pins left in the map's own list, and asks again right away.
        internal static void Repair()
        {
            try
            {
                Clear();
                if (Minimap.instance != null)
                {
                    System.Reflection.FieldInfo fPins = AccessTools.Field(typeof(Minimap), "m_pins");
                    List<Minimap.PinData> vanilla = fPins != null ? fPins.GetValue(Minimap.instance) as List<Minimap.PinData> : null;
                    Sprite ours = Paw();
                    if (vanilla != null)
                    {
                        foreach (Minimap.PinData d in new List<Minimap.PinData>(vanilla))
                        {
                            // Ours are told apart by the shared paw sprite, compared by reference,
                            // and by save being off. If the sprite can't be made, nothing is
                            // removed here.
                            if (d != null && ours != null && d.m_icon == ours && !d.m_save) { Minimap.instance.RemovePin(d); }
                        }
                    }
                }
                // Zeroed timers make the next Update ask and refresh again at once.
                if (inst != null) { inst.next = 0f; inst.nextLive = 0f; }
                Server.AskWhere();
                LiveOverride();
            }
            catch (Exception e) { Server.ErrOnce("map pins repair", e); }
        }

        private void Update()
        {
            // Any failure pushes the next ask back 30 seconds, so a broken map doesn't throw every
            // frame.
            try
            {
                bool ready = Player.m_localPlayer != null && Minimap.instance != null && ZNet.instance != null && ZRoutedRpc.instance != null;
                if (!ready) { if (pins.Count > 0) { Clear(); } return; }        // leaving the world: the pins go, until next time
                if (Time.time >= nextLive) { nextLive = Time.time + 1f; LiveOverride(); }   // our own pets, once a second
                if (Time.time < next) { return; }
                bool open = false;
                // If the check throws, the map counts as closed.
                try { open = Minimap.IsOpen(); } catch { }
                next = Time.time + (open ? 3f : 8f);                            // asks more often while the map is open
                Server.AskWhere();
            }
            catch (Exception e) { Server.ErrOnce("map pins", e); next = Time.time + 30f; }
        }

        // Every server answer replaces the old pins (at most 24); our own loaded pets then override theirs.
        internal static void RPC_Pets(long sender, ZPackage pkg)
        {
            try
            {
                if (Minimap.instance == null || Player.m_localPlayer == null) { return; }
                Clear();
                // Entries past the first 24 are left unread, and the package isn't read after the
                // loop.
                int n = pkg.ReadInt();
                for (int i = 0; i < n && i < 24; i++)
                {
                    Vector3 at = pkg.ReadVector3();
                    string name = pkg.ReadString();
                    int st = pkg.ReadInt();                                       // 2 = knocked out, 1 = following
                    string label = name + (st == 2 ? " (knocked out)" : (st == 1 ? " (following)" : ""));
                    Minimap.PinData d = Add(at, label);
                    if (d != null)
                    {
                        d.m_icon = Paw();
                        pins.Add(d);
                    }
                }
                // Runs after the server pins are in, so our own loaded pets move those pins to
                // where we see them.
                LiveOverride();
            }
            catch (Exception e) { Server.ErrOnce("map pins answer", e); }
        }

        private static void Clear()
        {
            try
            {
                if (Minimap.instance != null)
                {
                    foreach (Minimap.PinData d in new List<Minimap.PinData>(pins))
                    {
                        Minimap.instance.RemovePin(d);
                    }
                }
            }
            catch { }
            // Outside the try, so our list is emptied even when the map is gone or a removal
            // threw.
            pins.Clear();
        }

        // Vanilla AddPin, picked by shape rather than exact signature: a public instance AddPin taking
        // (pos, type, label, save, ...) with at least five parameters; the rest get their defaults.
        private static Minimap.PinData Add(Vector3 pos, string label)
        {
            if (mAdd == null)
            {
                foreach (System.Reflection.MethodInfo m in typeof(Minimap).GetMethods(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public))
                {
                    System.Reflection.ParameterInfo[] ps = m.GetParameters();
                    // The first match wins. Only the position and label types are checked.
                    // Parameters 1, 3 and 4 are taken to be the pin type, save and another bool.
                    if (m.Name == "AddPin" && ps.Length >= 5 && ps[0].ParameterType == typeof(Vector3) && ps[2].ParameterType == typeof(string))
                    {
                        mAdd = m;
                        break;
                    }
                }
            }
            // Callers treat null as no pin and skip it. mAdd stays null, so the search and this
            // error repeat on every call.
            if (mAdd == null) { CompanionsPlugin.Log.LogError("LanmeNex: Minimap.AddPin not found - no pet map pins (Valheim changed)."); return null; }
            System.Reflection.ParameterInfo[] pps = mAdd.GetParameters();
            object[] args = new object[pps.Length];
            for (int i = 0; i < pps.Length; i++)
            {
                object def = null;
                try { if (pps[i].IsOptional) { def = pps[i].DefaultValue; } } catch { }
                // A parameter with no usable default gets zero for a value type and null
                // otherwise, so Invoke always gets a full argument array.
                if (def == null || def is DBNull) { def = pps[i].ParameterType.IsValueType ? Activator.CreateInstance(pps[i].ParameterType) : null; }
                args[i] = def;
            }
            args[0] = pos;
            args[1] = Minimap.PinType.Icon3;            // unused (an icon overrides it)
            args[2] = label;
            args[3] = false;                            // save = false
            args[4] = false;
            return mAdd.Invoke(Minimap.instance, args) as Minimap.PinData;
        }

        // The minimap icon: a gold paw - a big pad and four toes - with a dark outline so it reads at any zoom against
        // the map. Built once and shared by every pin.
        private static Sprite Paw()
        {
            if (paw != null) { return paw; }
            const int sz = 64;
            // For the sampled distance d in pixels, below -2.5 is gold and -2.5 up to 0.8 is the
            // dark outline. Beyond that is clear, so the outline band is about 3.3 pixels wide
            // across the edge.
            const float gap = 0.8f, outline = 2.5f;
            Texture2D tex = new Texture2D(sz, sz, TextureFormat.RGBA32, false);
            Color clear = new Color(0f, 0f, 0f, 0f), gold = new Color(0.96f, 0.8f, 0.38f, 1f), black = new Color(0.1f, 0.07f, 0.03f, 1f);
            Color[] px = new Color[sz * sz];
            for (int y = 0; y < sz; y++)
            {
                for (int x = 0; x < sz; x++)
                {
                    // Sampled at the pixel centre.
                    float d = Shape(x + 0.5f, y + 0.5f);
                    px[y * sz + x] = d < -outline ? gold : (d < gap ? black : clear);
                }
            }
            tex.SetPixels(px);
            tex.Apply();
            // Pivot at the centre, so the icon sits centred on the pin's position.
            paw = Sprite.Create(tex, new Rect(0f, 0f, sz, sz), new Vector2(0.5f, 0.5f), 100f);
            return paw;
        }

        // Distance to the paw: nearest of the big pad and the four toes. Negative inside, in pixels.
        private static float Shape(float x, float y)
        {
            // Texture rows count upward from the bottom, so the toes at y 39 to 50 sit above the
            // pad. The pad spans y 8.5 to 33.5 and x 17 to 47, and the toes mirror about x 32.
            float d = Ell(x, y, 32f, 21f, 15f, 12.5f);                  // big pad
            d = Mathf.Min(d, Ell(x, y, 13f, 39f, 6.5f, 8f));            // the four toes
            d = Mathf.Min(d, Ell(x, y, 24.5f, 50f, 7f, 8.5f));
            d = Mathf.Min(d, Ell(x, y, 39.5f, 50f, 7f, 8.5f));
            d = Mathf.Min(d, Ell(x, y, 51f, 39f, 6.5f, 8f));
            return d;
        }

        private static float Ell(float x, float y, float cx, float cy, float rx, float ry)
        {
            float nx = (x - cx) / rx, ny = (y - cy) / ry;
            // Scaled ellipse distance, exact for a circle and an estimate otherwise. At the pad's
            // centre (32, 21) it gives -12.5, and at (47, 21), on its edge, 0.
            return (Mathf.Sqrt(nx * nx + ny * ny) - 1f) * Mathf.Min(rx, ry);
        }
    }
}
