/*
 * The host's part in the tests: a fresh scene for each test (the engine's scene and the game's
 * singletons are static, so the tests run one at a time), the plugin loaded as the loader loads
 * it, and the player's hands: aim, press the key, let time pass, read the HUD and the screen.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CoverRays.Tests;

internal sealed class Host : IDisposable
{
  private readonly string _folder = Directory.CreateTempSubdirectory().FullName;
  private float _time = 1f;
  public readonly Player Player;
  public readonly MessageHud Hud;
  public readonly Plugin Plugin;

  public Host(string config = "")
  {
    foreach (var component in Object.FindObjectsOfType<Component>()) Object.Destroy(component.gameObject);

    Directory.SetCurrentDirectory(_folder);
    Directory.CreateDirectory("BepInEx/config");
    File.WriteAllText(ConfigPath, config);
    Localization.instance = new Localization { m_words = { ["piece_firepit"] = "Campfire" } };
    ZNet.instance = new ZNet { m_netTime = 1000 };
    EnvMan.instance = new EnvMan();
    Game.instance = new Game();
    Hud = new GameObject("Hud").AddComponent<MessageHud>();
    new GameObject("Camera").AddComponent<Camera>().transform.position = new Vector3(0f, 1.5f, -10f);
    Player = Player.m_localPlayer = new GameObject("Player").AddComponent<Player>();
    Plugin = new GameObject("BepInEx_Manager").AddComponent<Plugin>();
  }

  public static string ConfigPath => "BepInEx/config/" + Plugin.Guid + ".cfg";

  public string LastMessage => Hud.m_messages.LastOrDefault().Text;

  // Every label box of the last frame, one after the other.
  public string Label => string.Join("\n", GUI.Boxes.Select(b => b.Text));

  // The label as the player reads it, without the rich-text tags.
  public string Text => Regex.Replace(Label, "</?(b|color)(=[^>]*)?>", "");

  public LineRenderer[] Lines => Object.FindObjectsOfType<LineRenderer>();

  public int Green => Lines.Count(l => l.startColor.g > l.startColor.r);

  // A networked piece with a component of the mechanism, or none for plain geometry.
  public static GameObject Piece(string name, Vector3 at)
  {
    var go = new GameObject(name) { layer = LayerMask.NameToLayer("piece") };
    go.transform.position = at;
    go.AddComponent<ZNetView>();
    go.AddComponent<Piece>().m_name = name;
    return go;
  }

  // A campfire with flames, so that the cover rays and the weather reach it.
  public static GameObject Fire(Vector3 at, float fuel)
  {
    var fire = Piece("$piece_firepit", at);
    var fireplace = fire.AddComponent<Fireplace>();
    fireplace.m_maxFuel = 10f;
    fireplace.m_coverCheckOffset = 0.5f;
    fireplace.m_enabledObjectLow = new GameObject("low");
    fireplace.m_enabledObjectHigh = new GameObject("high");
    Zdo(fire).Set(ZDOVars.s_fuel, fuel);
    return fire;
  }

  // Terrain of one biome under the whole scene.
  public static Heightmap Ground(Heightmap.Biome biome, float height = 0f)
  {
    var ground = new GameObject("terrain").AddComponent<Heightmap>();
    ground.transform.position = new Vector3(0f, height, 0f);
    ground.m_width = 2000f;
    ground.m_biome = biome;
    return ground;
  }

  public static EffectArea Area(Vector3 at, EffectArea.Type type)
  {
    var area = new GameObject("area").AddComponent<EffectArea>();
    area.transform.position = at;
    area.m_type = type;
    return area;
  }

  public static ZDO Zdo(GameObject piece) => piece.GetComponent<ZNetView>().GetZDO();

  // The one report that the piece gives, as Checks builds it.
  public static Checks.Report Report(GameObject piece) => Checks.Evaluate(piece.GetComponent<ZNetView>()).Single();

  // A point of a piece, such as its roof check point, at an offset from it.
  public static Transform Point(GameObject piece, Vector3 offset)
  {
    var point = new GameObject("point").transform;
    point.parent = piece.transform;
    point.position = piece.transform.position + offset;
    return point;
  }

  public static Collider Box(Vector3 at, Vector3 size, string layer = "piece")
  {
    var go = new GameObject("box") { layer = LayerMask.NameToLayer(layer) };
    go.transform.position = at;
    var box = go.AddComponent<Collider>();
    box.size = size;
    return box;
  }

  // A roof slab over the point, which blocks the upward ray and the eight rising ones, and a post
  // in each of the first walls horizontal directions: 9 + walls of the 17 rays.
  public static void Shelter(Vector3 point, int walls)
  {
    Box(point + new Vector3(0f, 1.5f, 0f), new Vector3(12f, 0.2f, 12f));
    for (var i = 1; i <= walls; i++) Box(point + Checks.Dirs[i] * 2f, new Vector3(0.5f, 0.5f, 0.5f));
  }

  public void Frame(float seconds = 0.1f)
  {
    _time += seconds;
    Engine.RunFrame(_time);
  }

  public void Press(GameObject aim)
  {
    Player.m_hovering = aim;
    ZInput.Press(Plugin.Key.Value);
    Frame();
  }

  public void Dispose()
  {
    Directory.SetCurrentDirectory(Path.GetTempPath());
    Directory.Delete(_folder, true);
  }
}
