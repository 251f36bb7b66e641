/*
 * Shows a centred IMGUI window for one companion with its counts, its newest entries, and either
 * sorted columns of materials, recipes grouped by station and stations seen, or a command
 * reference. One window exists at a time through the static Instance: Open replaces any open one,
 * and Close clears Instance and destroys the GameObject. Update reads keyboard and gamepad input
 * to close, teach, switch views and scroll, and OnGUI draws the window and offers the same actions
 * as buttons. Teaching needs two presses by the owner within 5 seconds before SkaldKnow.TeachAll
 * runs. While the window is open, two Harmony postfixes make PlayerController and Player TakeInput
 * return false.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
namespace Companions
{
    /// <summary>What your companion knows + the full command + control reference.</summary>
    internal sealed class SkaldKnowPanel : MonoBehaviour
    {
        internal static SkaldKnowPanel Instance;
        /// <summary>
        /// Open state is simply whether Instance is set.
        /// </summary>
        internal static bool IsOpen { get{ return Instance!=null; } }
        private CompanionSetup _c; private ZDO _z; private Vector2 _scroll; private bool _cmds; private GUIStyle _box, _heading, _text, _credit;

        internal static void Open(CompanionSetup c)
        {
            // Closing the old window first keeps a single instance.
            if(Instance!=null) Instance.Close();
            Instance = new GameObject("Skald_KnowPanel").AddComponent<SkaldKnowPanel>();
            // _z stays null when there is no ZNetView; Update then closes the window on its first
            // frame.
            Instance._c=c; Instance._z=c.GetComponent<ZNetView>()?.GetZDO();
            CompanionsPlugin.Log.LogInfo("[Know] window opened");
        }
        internal void Close() { Instance=null; UnityEngine.Object.Destroy(gameObject); }
        /// <summary>
        /// Returns null when reading the current gamepad throws.
        /// </summary>
        private static UnityEngine.InputSystem.Gamepad Pad() { try { return UnityEngine.InputSystem.Gamepad.current; } catch(Exception) { return null; } }
        /// <summary>
        /// True if either the game's named button or the chosen gamepad control was pressed this
        /// frame; an exception from either source counts as not pressed.
        /// </summary>
        private static bool Btn(string zin, Func<UnityEngine.InputSystem.Gamepad, UnityEngine.InputSystem.Controls.ButtonControl> pick)
        {
            try { if(ZInput.GetButtonDown(zin)) return true; } catch(Exception) {}
            var g = Pad(); try { return g!=null && pick(g).wasPressedThisFrame; } catch(Exception) { return false; }
        }
        private void Update()
        {
            // Also closes when the companion object is destroyed, since Unity's null check then
            // succeeds.
            if(_c==null || _z==null || SkaldUi.EscapePressed() || SkaldUi.RightClicked() || Btn("JoyButtonB", g=>g.buttonEast) || Btn("JoyBack", g=>g.selectButton)) { Close(); return; }
            if(Btn("JoyButtonY", g=>g.buttonNorth)) Teach();
            // Switching views resets the scroll so the new view starts at the top.
            if(Btn("JoyButtonX", g=>g.buttonWest)) { _cmds=!_cmds; _scroll=Vector2.zero; }
            float dir=0f;                                                  // manual scroll
            try { dir = -ZInput.GetJoyRightStickY(); } catch(Exception) {}
            var pad = Pad();
            if(pad!=null)
            {
                // Stick Y is negated so that pushing down gives a positive value that scrolls
                // down; the stick with the largest magnitude wins, and the d-pad overrides both at
                // full speed.
                try { float rs=-pad.rightStick.ReadValue().y, ls=-pad.leftStick.ReadValue().y;
                      if(Mathf.Abs(rs)>Mathf.Abs(dir)) dir=rs;
                      if(Mathf.Abs(ls)>Mathf.Abs(dir)) dir=ls;
                      if(pad.dpad.down.isPressed) dir=1f; else if(pad.dpad.up.isPressed) dir=-1f; } catch(Exception) {}
            }
            // A 0.3 dead zone, then 600 pixels per second in unscaled time so scrolling also works
            // while the game is paused; only the top is clamped here.
            if(Mathf.Abs(dir)>0.3f) _scroll.y = Mathf.Max(0f, _scroll.y + dir*600f*Time.unscaledDeltaTime);
        }
        /// <summary>
        /// Starting at -10 makes the first press always just arm.
        /// </summary>
        private float _teachArmed=-10f; private string _msg="";
        private void Teach()
        {
            Player me=Player.m_localPlayer;
            if(me==null || !SkaldPerms.IsOwner(_z, me)) { _msg="Only the owner can teach everything at once."; return; }
            // Arm on the first press: armed at t=12, a press at t=15 (3 s later) teaches, while a
            // press at t=18.5 (6.5 s) only arms again.
            if(Time.unscaledTime-_teachArmed>5f) { _teachArmed=Time.unscaledTime; _msg="Press again within 5 s to teach EVERYTHING you know (cannot be undone)."; return; }
            // Disarm so that a further teach again needs two presses.
            _teachArmed=-10f;
            _msg = SkaldKnow.TeachAll(_z, me);
        }
        private void OnGUI()
        {
            if(_z==null) return;
            // Styles are built lazily here because GUI.skin can only be read inside OnGUI.
            if(_box==null) { _box=new GUIStyle(GUI.skin.box); _heading=new GUIStyle(GUI.skin.label){fontSize=20,fontStyle=FontStyle.Bold,wordWrap=true};
                _heading.normal.textColor=new Color(1,0.85f,0.4f); _text=new GUIStyle(GUI.skin.label){fontSize=16,wordWrap=true,richText=true}; _text.normal.textColor=Color.white; }
            // A negative depth draws this window above other OnGUI content.
            GUI.depth = -900;
            SkaldKnow.Data d=SkaldKnow.Get(_z);
            // Up to 1100 by 760, shrinking to leave a margin on small screens.
            float w=Mathf.Min(1100, Screen.width-60), h=Mathf.Min(760, Screen.height-80);
            var r=new Rect((Screen.width-w)/2f,(Screen.height-h)/2f,w,h);
            // A slightly larger gold rectangle drawn behind the dark panel forms a 2-pixel border.
            var prev=GUI.color; GUI.color=new Color(0.85f,0.65f,0.25f,1f); GUI.DrawTexture(new Rect(r.x-2,r.y-2,r.width+4,r.height+4), Texture2D.whiteTexture);
            GUI.color=new Color(0.06f,0.07f,0.09f,0.97f); GUI.DrawTexture(r, Texture2D.whiteTexture); GUI.color=prev;
            string name=_z.GetString(CompanionSetup.NameHash,"Your companion");
            GUI.Label(new Rect(r.x+20,r.y+12,w-40,30), "What "+name+" knows", _heading);
            if(_credit==null) { _credit=new GUIStyle(GUI.skin.label){fontSize=13,fontStyle=FontStyle.Italic,alignment=TextAnchor.UpperRight}; _credit.normal.textColor=new Color(0.85f,0.65f,0.25f,0.9f); }
            GUI.Label(new Rect(r.xMax-420, r.y+16, 400, 22), "QuareTec · crafted by Example Author", _credit);
            GUI.Label(new Rect(r.x+20,r.y+44,w-40,26), string.Format("Knows {0} materials, {1} stations, {2} of {3} recipes.", d.Mat.Count, d.Sta.Count, d.Rec.Count, SkaldKnow.TotalRecipes()), _text);
            string news = d.New.Count>0 ? string.Join("\n", d.New.ToArray()) : "(nothing learned yet - your companion learns from what they carry, what you hand them, stations they see and what you find nearby)";
            GUI.Label(new Rect(r.x+20,r.y+74,w-40,22), "<b>Newest</b>", _text);
            GUI.Label(new Rect(r.x+20,r.y+96,w-40,150), news, _text);
            // The list area sits between the newest entries and the buttons; h-330 leaves room for
            // both.
            Rect box=new Rect(r.x+20, r.y+252, w-40, h-330);
            if(_cmds)
            {
                string txt =
"<b>Talk to " + name + " - chat or voice, start with the name</b>  (\""+name+", ...\")\n\n" +
"<b>Memory</b>\n" +
"  remember <anything>  -  saves a note (owner only, 200 characters)\n" +
"  what do you remember  -  lists your notes\n" +
"  forget <words>  -  removes the closest note\n" +
"  do you remember when ...?  (or any question with ?)  -  answers from the diary (needs the AI)\n" +
"  call me <name>  /  my name is <name>  -  the name you are called\n" +
"  Careful: \"remember when ...\" or a line with ? is a QUESTION - nothing is saved.\n\n" +
"<b>Orders</b> (work without the AI)\n" +
"  follow | stay | home | come here | wood | stone | ore | forage | hunt | fish | farm | cook | smelt\n" +
"  live your life | life off | balanced | passive | ranged | melee | status | help\n\n" +
"<b>Learning</b>\n" +
"  learning on | learning off | what have you learned | forget session | reset learning\n\n" +
"<b>Keys</b>\n" +
"  Tap J / LT + View = HELP (wake, come, fight 2 min)  |  Hold J / hold LT + View = Ops panel (status, teleport, settings, release)\n" +
"  ; = point an order (controller: A at nothing)  |  F9 = settings\n" +
"  Voice app: hold Z or RB and speak  |  say '"+name+", help me' = HELP\n\n" +
"Full guide: Control\\Valheim\\docs\\QuareTec\\HANDBOOK.md";
                // The measured text height sets the scroll view's content size so it can scroll
                // the full text.
                float hh=_text.CalcHeight(new GUIContent(txt), box.width-30)+20;
                _scroll = GUI.BeginScrollView(box, _scroll, new Rect(0,0,box.width-20,hh));
                GUI.Label(new Rect(0,0,box.width-30,hh), txt, _text); GUI.EndScrollView();
            }
            else
            {
                var mats=new List<string>(); foreach(string m in d.Mat) mats.Add(SkaldKnow.Localize(m)); mats.Sort();
                var stas=new List<string>(); foreach(var kv in d.Sta) stas.Add(SkaldKnow.Localize(kv.Key)+(kv.Value>1?" (level "+kv.Value+")":"")); stas.Sort();
                // Known recipes are grouped by localized station name, with "By hand" when there
                // is no station; a product listed twice in a group is kept once.
                var byStation=new Dictionary<string,List<string>>();
                if(ObjectDB.instance!=null) foreach(Recipe rc in ObjectDB.instance.m_recipes)
                    if(rc!=null && rc.m_item!=null && d.Rec.Contains(rc.m_item.m_itemData.m_shared.m_name))
                    { string st = rc.m_craftingStation!=null ? SkaldKnow.Localize(rc.m_craftingStation.m_name) : "By hand";
                      if(!byStation.TryGetValue(st, out var l)) byStation[st]=l=new List<string>();
                      string nm=SkaldKnow.Localize(rc.m_item.m_itemData.m_shared.m_name); if(!l.Contains(nm)) l.Add(nm); }
                // Groups appear in dictionary order, and names are sorted within each group.
                var rec=new System.Text.StringBuilder(); foreach(var kv in byStation) { kv.Value.Sort(); rec.Append("<b>").Append(kv.Key).Append("</b>\n").Append(string.Join(", ", kv.Value.ToArray())).Append("\n\n"); }
                float col=(box.width-40)/3f;
                string matText=mats.Count>0?string.Join("\n",mats.ToArray()):"-", staText=stas.Count>0?string.Join("\n",stas.ToArray()):"-", recText=rec.Length>0?rec.ToString():"-";
                // The content height is the tallest of the three columns plus 40.
                float hh=Mathf.Max(_text.CalcHeight(new GUIContent(matText),col), Mathf.Max(_text.CalcHeight(new GUIContent(staText),col), _text.CalcHeight(new GUIContent(recText),col)))+40;
                _scroll=GUI.BeginScrollView(box,_scroll,new Rect(0,0,box.width-20,hh));
                GUI.Label(new Rect(0,0,col,24),"<b>Materials</b>",_text); GUI.Label(new Rect(0,26,col,hh),matText,_text);
                GUI.Label(new Rect(col+20,0,col,24),"<b>Recipes</b>",_text); GUI.Label(new Rect(col+20,26,col,hh),recText,_text);
                GUI.Label(new Rect(2*col+40,0,col,24),"<b>Stations seen</b>",_text); GUI.Label(new Rect(2*col+40,26,col,hh),staText,_text);
                GUI.EndScrollView();
            }
            // The buttons call the same Teach and view toggle as the gamepad buttons in Update.
            if(GUI.Button(new Rect(r.x+20,r.yMax-64,300,44), "Teach what I know (Y)")) Teach();
            if(GUI.Button(new Rect(r.xMax-400,r.yMax-64,200,44), _cmds?"Knowledge (X)":"Commands (X)")) { _cmds=!_cmds; _scroll=Vector2.zero; }
            if(GUI.Button(new Rect(r.xMax-180,r.yMax-64,160,44), "Close (B)")) Close();
            // The message area between the buttons shows the teach prompt or its result.
            GUI.Label(new Rect(r.x+340,r.yMax-64,w-760,50), _msg, _text);
        }
    }
    /// <summary>
    /// The postfix forces TakeInput to false so the player ignores movement and actions while the
    /// window is open.
    /// </summary>
    [HarmonyPatch(typeof(PlayerController), "TakeInput")]
    internal static class SkaldKnowBlockControllerInput { private static void Postfix(ref bool __result) { if(SkaldKnowPanel.IsOpen) __result=false; } }
    [HarmonyPatch(typeof(Player), "TakeInput")]
    internal static class SkaldKnowBlockPlayerInput { private static void Postfix(ref bool __result) { if(SkaldKnowPanel.IsOpen) __result=false; } }
}
