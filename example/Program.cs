/*
 * The host's part, and no more: lays out the game as a listen server with the local player and a second
 * player, loads the plugin through the BepInEx stand-in, and plays one PvP fight frame by frame.
 */
using System.IO;
using System.Linq;
using BepInEx;
using PvPRespawnTimer;
using TMPro;
using UnityEngine;

// Wiping the run folder first means the combat logs listed at the end come only from this run, and
// no old config overrides the one written next.
string root = Path.Combine(Directory.GetCurrentDirectory(), "run", "BepInEx");
if (Directory.Exists(root))
{
    Directory.Delete(root, true);
}
Directory.CreateDirectory(Path.Combine(root, "config"));
// This is set before the plugin component is added further down, so its paths point into this run
// folder.
Paths.BepInExRootPath = root;
// The server admin has turned kill announcements on.
File.WriteAllText(Path.Combine(root, "config", Plugin.PluginGuid + ".cfg"), "[3 - Server]\nAnnounceKills = true\n");

var znet = new GameObject("ZNet").AddComponent<ZNet>();
znet.m_uid = 1;
// With uid 1 and no dedicated flag, this machine is a listen server that also hosts the local
// player.
znet.m_isServer = true;
var game = new GameObject("Game", typeof(Game), typeof(Chat), typeof(MessageHud), typeof(Console));
var canvas = new GameObject("GuiRoot", typeof(Canvas), typeof(Hud));
canvas.GetComponent<Canvas>().sortingOrder = 10;
var loading = new GameObject("LoadingScreen", typeof(CanvasGroup));
loading.transform.SetParent(canvas.transform, false);
var tip = new GameObject("Tip", typeof(TextMeshProUGUI));
tip.transform.SetParent(loading.transform, false);
tip.GetComponent<TextMeshProUGUI>().font = new TMP_FontAsset { name = "AveriaSerifLibre-Bold SDF" };
Hud.instance.m_loadingScreen = loading.GetComponent<CanvasGroup>();
// Starting at alpha 0 makes any fade the plugin holds or releases show in the printed alpha.
Hud.instance.m_loadingScreen.alpha = 0f;

Player local = new GameObject("Player", typeof(ZNetView), typeof(Player), typeof(Collider)).GetComponent<Player>();
local.SetPlayerID(1001, "Ragnar");
Player.m_localPlayer = local;
Player other = new GameObject("Player(Clone)", typeof(ZNetView), typeof(Player)).GetComponent<Player>();
other.SetPlayerID(1002, "Bjorn");
other.GetComponent<ZNetView>().GetZDO().SetOwner(2);
// Peer 2 owns the second character's ZDO, and this record ties that peer to the ZDO's id and name.
znet.m_peers.Add(new ZNetPeer { m_uid = 2, m_characterID = other.GetComponent<ZNetView>().GetZDO().m_uid, m_playerName = "Bjorn" });

new GameObject("BepInEx_Manager").AddComponent<Plugin>();

System.Console.WriteLine("--- Bjorn attacks Ragnar");
float diedAt = -1f;
string shown = null;
// 400 frames of 0.5 s allow at most 200 s; the loop ends early once Ragnar has died and is alive
// again.
for (int frame = 0; frame < 400 && !(diedAt >= 0f && !local.IsDead()); frame++)
{
    // A 35-damage hit lands on every even frame until Ragnar dies, each one credited to Bjorn.
    if (!local.IsDead() && frame % 2 == 0)
    {
        var hit = new HitData { m_damage = new HitData.DamageTypes { m_damage = 35f } };
        hit.SetAttacker(other);
        local.Damage(hit);
        if (local.IsDead())
        {
            diedAt = Time.time;
            System.Console.WriteLine($"--- Ragnar died at t={Time.time:0.0}s");
        }
    }

    Time.StepFrame(0.5f);
    // The loading-screen tip is left out, and a line is printed only when the joined overlay text
    // is non-empty and differs from the last one.
    TextMeshProUGUI[] lines = Resources.FindObjectsOfTypeAll<TextMeshProUGUI>().Where(t => t.gameObject.activeInHierarchy && t != tip.GetComponent<TextMeshProUGUI>()).ToArray();
    string overlay = string.Join(" | ", lines.Select(t => t.text));
    if (overlay != shown && overlay.Length > 0)
    {
        System.Console.WriteLine($"overlay t={Time.time:0.0}s: {overlay} (loading screen alpha {Hud.instance.m_loadingScreen.alpha:0.00})");
    }
    shown = overlay;
}

System.Console.WriteLine($"--- Ragnar respawned {Time.time - diedAt:0.0}s after death");
System.Console.WriteLine("--- chat:");
Chat.instance.m_lines.ForEach(line => System.Console.WriteLine("  " + line));
System.Console.WriteLine("--- combat log:");
foreach (string file in Directory.GetFiles(Path.Combine(root, "PvPRespawnTimer")))
{
    System.Console.WriteLine("  " + Path.GetFileName(file));
    System.Console.Write(File.ReadAllText(file));
}
