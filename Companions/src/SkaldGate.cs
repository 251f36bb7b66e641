/*
 * Keeps the client's answer on whether companions are allowed, in Known, Allowed and Why. Tick is
 * the driver: it resets when the network session changes, treats a server or host as allowed, and
 * registers the state RPC once. Once a local player exists it asks the server once, and it falls
 * back to off if 15 s pass with no answer. Both the answer handler and the timeout go through Set,
 * which also opens a starter panel that Check deferred. While companions are off, Tick repeats a
 * send-home sweep of the player's companions every 10 s.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Companions {
/// <summary>Client half of the QuareTecGate server companion; a server that does not answer within 15 s counts as companions off.
/// On a switch the player is told, and while companions are off their own companions are sent home.</summary>
internal static class SkaldGate {
  /// <summary>
  /// These RPC names have to match the ones the server registers.
  /// </summary>
  internal const string RpcAsk = "Skald_GateAsk";
  internal const string RpcState = "Skald_GateState";

  /// <summary>
  /// Known stays false until an answer or the timeout; Allowed means something only once Known is
  /// true.
  /// </summary>
  internal static bool Known, Allowed;
  internal static string Why = "";

  private static bool _registered, _asked, _starterWaiting;
  private static float _askedAt;
  /// <summary>
  /// The ZNet the current state belongs to; a different instance means a new session and triggers a
  /// reset.
  /// </summary>
  private static ZNet _znet;
  /// <summary>
  /// Set(false) zeroes this, so the first sweep runs on the next Tick.
  /// </summary>
  private static float _nextSweep;

  internal static void Tick() {
    // Without networking, all state is cleared so the next connection asks again.
    if (!ZNet.instance || ZRoutedRpc.instance == null) {
      Reset();
      return;
    }
    if (_znet != ZNet.instance) {
      Reset();
      _znet = ZNet.instance;
    }
    if (ZNet.instance.IsServer()) {
      // The Known test keeps the host from re-setting and re-logging on every tick.
      if (!Known)
        Set(true, "your own world");
      return;
    }
    if (!_registered) {
      // Reset clears _registered, so each new session registers the handler again.
      ZRoutedRpc.instance.Register<bool, string>(RpcState, OnState);
      _registered = true;
    }
    // The question waits for a local player, so the 15 s timeout counts from then.
    if (!Player.m_localPlayer)
      return;
    if (!_asked) {
      ZNetPeer srv = ZNet.instance.GetServerPeer();
      // No server peer yet; this is tried again on the next tick.
      if (srv == null)
        return;
      ZRoutedRpc.instance.InvokeRoutedRPC(srv.m_uid, RpcAsk);
      _asked = true;
      _askedAt = Time.time;
      CompanionsPlugin.Log.LogInfo("[Gate] asked the server whether companions are allowed here");
    } else if (!Known && Time.time - _askedAt > 15f)
      Set(false, "this server has no companion gate (QuareTecGate) - companions are off here");
    if (Known && !Allowed && Time.time >= _nextSweep) {
      _nextSweep = Time.time + 10f; // late-loading or freshly spawned companions get caught too
      SendOwnHome();
    }
  }

  private static void Reset() {
    _registered = _asked = Known = Allowed = false;
    Why = "";
    _znet = null;
    _starterWaiting = false;
  }

  private static void OnState(long sender, bool on, string msg) {
    // For the first answer, wasOn is the opposite of on, so it always differs and the player is
    // told. After a timeout (Known true, Allowed false), a later "on" also counts as a change.
    bool wasOn = Known ? Allowed : !on; // the first answer is always told; a repeat of the same answer says nothing
    Set(on, msg ?? "");
    // The message is shown only to a player who has a companion.
    if (wasOn != on && Player.m_localPlayer != null && SkaldNewCompanion.HasOne(Player.m_localPlayer))
      Player.m_localPlayer.Message(MessageHud.MessageType.Center,
        SkaldWrap.Wrap(on ? "Companions are switched ON on this server.\nTap J to call your companion."
                       : "Companions are switched OFF on this server.\nYour companion goes home and waits - nothing is lost."));
  }

  private static void Set(bool on, string why) {
    Known = true;
    Allowed = on;
    Why = why;
    CompanionsPlugin.Log.LogInfo("[Gate] companions " + (on ? "ON" : "OFF") + " - " + why);
    // Opens the starter panel that Check deferred while the answer was still unknown.
    if (on && _starterWaiting) {
      _starterWaiting = false;
      StarterCompanionPanel.ShowPanel();
    }
    if (!on)
      _nextSweep = 0f;
  }

  /// <summary>UI entry points ask this first - nothing opens while companions are not allowed here.</summary>
  internal static bool Check(string what, bool tell = true) {
    if (Known && Allowed)
      return true;
    // The starter panel is not refused outright; it is marked to open by itself in Set once an
    // answer says on.
    if (what == "starter" && !Known) {
      // Unknown right now - open the panel on its own once the server answers.
      _starterWaiting = true;
      return false;
    }
    // With tell false the block is only logged.
    if (tell && Player.m_localPlayer != null)
      Player.m_localPlayer.Message(MessageHud.MessageType.Center,
        SkaldWrap.Wrap(Known ? "Companions are switched off on this server." : "Checking whether companions are allowed here..."));
    CompanionsPlugin.Log.LogInfo("[Gate] blocked " + what + " - " + (Known ? Why : "no answer from the server yet"));
    return false;
  }

  private static void SendOwnHome() {
    Player p = Player.m_localPlayer;
    if (p == null)
      return;
    string me = p.GetPlayerID().ToString();
    // Iterates a copy, so changes to AllCompanions during the loop do not disturb it.
    foreach (CompanionSetup c in new List<CompanionSetup>(CompanionSetup.AllCompanions)) {
      ZNetView nv = c ? c.GetComponent<ZNetView>() : null;
      ZDO z = nv ? nv.GetZDO() : null;
      // Only companions whose stored owner is this player's ID are handled. Ones already staying
      // home are skipped, so repeated sweeps leave them alone.
      if (z == null || z.GetString(CompanionSetup.OwnerHash, "") != me || z.GetBool(CompanionSetup.StayHomeHash, false))
        continue;
      try {
        // Ownership is claimed before the companion's networked data is changed.
        if (!nv.IsOwner())
          nv.ClaimOwnership();
        SkaldLife.OwnerTookOver(c, z, "companions switched off on this server");
        c.SetFollow(false);
        // With no home set yet, her current position becomes home with a 10 m radius.
        if (!z.GetBool(CompanionSetup.HomePosSetHash, false)) {
          c.SetHomePosition(c.transform.position);
          c.SetHomeRadius(10f);
        }
        c.SetStayHome(true);
        CompanionsPlugin.Log.LogInfo("[Gate] your companion goes home and waits (companions are off on this server)");
      } catch (System.Exception e) {
        CompanionsPlugin.Log.LogWarning("[Gate] could not send the companion home: " + e.Message);
      }
    }
  }
}
}
