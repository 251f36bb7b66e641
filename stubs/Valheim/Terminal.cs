// Stand-in for Valheim's Terminal and the Console: named console commands (cheats only after devcommands) and the console's
// lines, printed where the player reads them.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Terminal : MonoBehaviour
{
    public delegate void ConsoleEvent(ConsoleEventArgs args);

    public class ConsoleEventArgs
    {
        public string[] Args;
        public string FullLine;
        public Terminal Context;
        public ConsoleEventArgs(string line, Terminal context) { FullLine = line; Context = context; Args = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries); }
    }

    public class ConsoleCommand
    {
        public string Command, Description;
        public bool IsCheat;
        readonly ConsoleEvent action;
        public ConsoleCommand(string command, string description, ConsoleEvent action, bool isCheat = false)
        {
            Command = command; Description = description; IsCheat = isCheat; this.action = action;
            commands[command.ToLowerInvariant()] = this;
        }
        public void RunAction(ConsoleEventArgs args) { action(args); }
    }

    public static readonly Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();
    protected static bool m_terminalInitialized;
    public static bool m_cheat;

    protected virtual void Awake() { InitTerminal(); }

    public static void InitTerminal()
    {
        if (m_terminalInitialized) return;
        m_terminalInitialized = true;
        new ConsoleCommand("devcommands", "toggles cheats", args =>
        {
            // Any peer can toggle cheats here; in the game, a client on a server must be on the
            // admin list to do so.
            m_cheat = !m_cheat;
            args.Context.AddString("Dev commands: " + m_cheat);
        });
    }

    /// <summary>
    /// Lines go to Stubs.Inputs.Print; the game's Terminal instead adds them to the console
    /// window's scrolling text.
    /// </summary>
    public void AddString(string text) { Stubs.Inputs.Print(text); }

    public void TryRunCommand(string text, bool silentFail = false, bool skipAllowedCheck = false)
    {
        var args = new ConsoleEventArgs(text, this);
        if (args.Args.Length == 0) return;
        ConsoleCommand cmd;
        if (!commands.TryGetValue(args.Args[0].ToLowerInvariant(), out cmd)) { if (!silentFail) AddString("Unknown command " + args.Args[0]); return; }
        if (cmd.IsCheat && !m_cheat && !skipAllowedCheck) { AddString("Cheats are not enabled (devcommands)"); return; }
        cmd.RunAction(args);
    }
}

public partial class Console : Terminal
{
    protected override void Awake() { instance = this; base.Awake(); }
    void OnDestroy() { if (instance == this) instance = null; }
    /// <summary>The stand-in's way to open or close the console window (F5 in the game).</summary>
    public void SetVisible(bool visible) { m_visible = visible; }
}
