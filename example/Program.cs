/*
 * The start. A plugin has none of its own: the loader and the game call it. This plays their part
 * and no more: it loads the plugin as the loader does, builds a small scene through the stand-ins
 * (the player, a camera, the HUD, the clock, the weather, a burning campfire under a roof and a
 * fermenter fermenting in the open), aims at each piece and presses the key, lets time pass, and
 * prints what the player would see. The HUD prints each message as it shows it.
 */
using System;
using System.Linq;
using CoverRays;
using UnityEngine;
using Object = UnityEngine.Object;

new GameObject("BepInEx_Manager").AddComponent<Plugin>();
Localization.instance = new Localization();
Localization.instance.m_words["piece_firepit"] = "Campfire";
Localization.instance.m_words["piece_fermenter"] = "Fermenter";
ZNet.instance = new ZNet { m_netTime = 5000 };
EnvMan.instance = new EnvMan { m_windIntensity = 0.3f };
Game.instance = new Game();
new GameObject("Hud").AddComponent<MessageHud>();
new GameObject("Camera").AddComponent<Camera>().transform.position = new Vector3(0f, 1.5f, -8f);
var player = Player.m_localPlayer = new GameObject("Player").AddComponent<Player>();
var time = 0f;

// A campfire with a little fuel under a roof; its flames make it a fire that the weather reaches.
var fire = Piece("firepit", "$piece_firepit", new Vector3(-2f, 0f, 0f));
var fireplace = fire.AddComponent<Fireplace>();
fireplace.m_maxFuel = 10f;
fireplace.m_coverCheckOffset = 0.5f;
fireplace.m_enabledObjectLow = new GameObject("flames low");
fireplace.m_enabledObjectHigh = new GameObject("flames high");
fire.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_fuel, 2f);
var roof = new GameObject("roof") { layer = LayerMask.NameToLayer("piece") };
roof.transform.position = new Vector3(-2f, 3f, 0f);
roof.AddComponent<Collider>().size = new Vector3(5f, 0.2f, 5f);

// A fermenter out in the open, ten minutes into its brew.
var fermenter = Piece("fermenter", "$piece_fermenter", new Vector3(3f, 0f, 2f));
var barrel = fermenter.AddComponent<Fermenter>();
barrel.m_roofCheckPoint = new GameObject("roof check").transform;
barrel.m_roofCheckPoint.position = new Vector3(3f, 1f, 2f);
fermenter.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_content, 1);
fermenter.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_startTime, ZNet.instance.GetTime().Ticks - TimeSpan.FromMinutes(10).Ticks);

Press(fire);
Press(fermenter);
Wait(3f);
Console.WriteLine("> the campfire's fuel runs out");
fire.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_fuel, 0f);
Wait(3f);
Wait(20f);
Press(new GameObject("ground"));

GameObject Piece(string prefab, string name, Vector3 at)
{
  var go = new GameObject(prefab);
  go.transform.position = at;
  go.AddComponent<ZNetView>();
  go.AddComponent<Piece>().m_name = name;
  return go;
}

void Wait(float seconds)
{
  Console.WriteLine($"> {seconds} s pass");
  for (var end = time + seconds; time < end;) Frame();
}

void Frame()
{
  time += 0.5f;
  Engine.RunFrame(time);
}

void Press(GameObject aim)
{
  Console.WriteLine($"> aim at {aim.name} and press F8");
  player.m_hovering = aim;
  ZInput.Press(KeyCode.F8);
  Frame();
  foreach (var box in GUI.Boxes) Console.WriteLine("  | " + box.Text.Replace("\n", "\n  | "));
  var lines = Object.FindObjectsOfType<LineRenderer>();
  var green = lines.Count(l => l.startColor.g > l.startColor.r);
  Console.WriteLine($"  lines: {green} green, {lines.Length - green} red");
}
