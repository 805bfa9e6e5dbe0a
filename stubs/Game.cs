/*
 * Stand-in for the game's own classes (global namespace), which can't be had here. Components
 * hold the fields that the mod reads, set by the host's side as it builds a scene; the singletons
 * (ZNet, EnvMan, Game, Localization) are set by the host too. The statics work on the live scene:
 * a roof is a collider straight above, areas, shields, wisps, water and comfort pieces are found by
 * distance, and terrain is a flat square tile of one biome.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;

public class Player : MonoBehaviour
{
  public static Player m_localPlayer;

  // What the crosshair is on: the host aims by setting it.
  public GameObject m_hovering;
  // A menu, the chat or the console has the keyboard.
  public bool m_inMenu;
  public bool m_noPlacementCost;
  public bool m_sensed;
  private readonly SEMan m_seman = new();

  public GameObject GetHoverObject() => m_hovering;
  private bool TakeInput() => !m_inMenu;
  public bool NoCostCheat() => m_noPlacementCost;
  public bool IsSensed() => m_sensed;
  public SEMan GetSEMan() => m_seman;
}

public class SEMan
{
  public static readonly int s_statusEffectWet = "Wet".GetHashCode();

  public readonly HashSet<int> m_statusEffects = new();

  public bool HaveStatusEffect(int nameHash) => m_statusEffects.Contains(nameHash);
}

// A key pressed by the host is down during the next frame only.
public static class ZInput
{
  private static KeyCode s_key;
  private static int s_frame;

  public static void Press(KeyCode key)
  {
    s_key = key;
    s_frame = Time.frameCount + 1;
  }

  public static bool GetKeyDown(KeyCode key, bool logUsage = true) => key == s_key && Time.frameCount == s_frame;
}

public class ZNetView : MonoBehaviour
{
  // Null once the object has left the network.
  public ZDO m_zdo = new();

  public bool IsValid() => m_zdo != null;
  public ZDO GetZDO() => m_zdo;
}

// An object's synced values by key; a value of another type than asked for reads as missing.
public class ZDO
{
  private readonly Dictionary<int, object> m_values = new();

  public void Set(int key, object value) => m_values[key] = value;
  private T Get<T>(int key, T defaultValue) => m_values.TryGetValue(key, out var v) && v is T t ? t : defaultValue;
  public int GetInt(int key, int defaultValue) => Get(key, defaultValue);
  public long GetLong(int key, long defaultValue) => Get(key, defaultValue);
  public float GetFloat(int key, float defaultValue) => Get(key, defaultValue);
  public string GetString(int key, string defaultValue) => Get(key, defaultValue);
}

public static class ZDOVars
{
  public static readonly int s_content = 1, s_startTime = 2, s_owner = 3, s_ownerName = 4, s_state = 5,
    s_fuel = 6, s_queued = 7, s_level = 8, s_growStart = 9, s_plantTime = 10;
}

// The network clock, in seconds; times stored as DateTime ticks are read against it.
public class ZNet
{
  public static ZNet instance;

  public double m_netTime;

  public System.DateTime GetTime() => new((long)(m_netTime * System.TimeSpan.TicksPerSecond));
  public double GetTimeSeconds() => m_netTime;
}

public class MessageHud : MonoBehaviour
{
  public enum MessageType
  {
    TopLeft = 1,
    Center = 2
  }

  public static MessageHud instance;

  // Every message shown, for the host to read.
  public readonly List<(MessageType Type, string Text)> m_messages = new();

  private void Awake() => instance = this;

  public void ShowMessage(MessageType type, string text)
  {
    m_messages.Add((type, text));
    System.Console.WriteLine($"[{type}] {text}");
  }
}

// The selected language, and the game's texts by $token; an unknown token reads "[token]".
public class Localization
{
  public static Localization instance;

  public string m_language = "English";
  public readonly Dictionary<string, string> m_words = new();

  public string GetSelectedLanguage() => m_language;

  public string Localize(string text) =>
    Regex.Replace(text, @"\$(\w+)", m => m_words.TryGetValue(m.Groups[1].Value, out var word) ? word : "[" + m.Groups[1].Value + "]");
}

// A flat square tile of terrain at its transform's height, all of one biome.
public class Heightmap : MonoBehaviour
{
  [System.Flags]
  public enum Biome
  {
    None = 0,
    Meadows = 1,
    Swamp = 2,
    Mountain = 4,
    BlackForest = 8,
    Plains = 16,
    AshLands = 32,
    DeepNorth = 64,
    Ocean = 256,
    Mistlands = 512,
    All = Meadows | Swamp | Mountain | BlackForest | Plains | AshLands | DeepNorth | Ocean | Mistlands
  }

  public float m_width = 64f;
  public Biome m_biome = Biome.Meadows;
  public bool m_cultivated;

  public static Heightmap FindHeightmap(Vector3 point) =>
    FindObjectsOfType<Heightmap>().FirstOrDefault(h => System.Math.Abs(point.x - h.transform.position.x) <= h.m_width / 2f &&
                                                       System.Math.Abs(point.z - h.transform.position.z) <= h.m_width / 2f);

  public static Biome FindBiome(Vector3 point) => FindHeightmap(point)?.m_biome ?? Biome.None;

  public static bool GetHeight(Vector3 worldPos, out float height)
  {
    var map = FindHeightmap(worldPos);
    height = map != null ? map.transform.position.y : 0f;
    return map != null;
  }

  public Biome GetBiome(Vector3 point, float oceanLevel, bool waterAlwaysOcean) => m_biome;
  public bool IsCultivated(Vector3 worldPos) => m_cultivated;
}

public class Piece : MonoBehaviour
{
  public enum ComfortGroup
  {
    None,
    Fire,
    Bed,
    Banner,
    Chair,
    Table,
    Carpet,
    Displays,
    Decor,
    Garland,
    Lantern,
    LeisureEquipment
  }

  public string m_name = "";
  public int m_comfort;
  public ComfortGroup m_comfortGroup;
  public bool m_noVines;

  // A fire gives its comfort only while it burns.
  public int GetComfort() => GetComponent<Fireplace>() is Fireplace fire && !fire.IsBurning() ? 0 : m_comfort;

  public static void GetAllComfortPiecesInRadius(Vector3 point, float radius, List<Piece> pieces) =>
    pieces.AddRange(FindObjectsOfType<Piece>().Where(p => p.m_comfort > 0 && Vector3.Distance(point, p.transform.position) < radius));
}

public class Plant : MonoBehaviour
{
  public enum Status
  {
    Healthy,
    Unaviable_NoSun,
    Unaviable_NoSpace,
    Unaviable_WrongBiome,
    Unaviable_NotCultivated,
    Unaviable_NoAttachPiece,
    Unaviable_TooWarm,
    Unaviable_TooCold
  }

  public string m_name = "";
  public Heightmap.Biome m_biome;
  public bool m_needCultivatedGround, m_tolerateHeat, m_tolerateCold;
  public float m_growRadius, m_growRadiusVines, m_attachDistance;
  // The game's own verdict, which it renews every 10 s; the host sets it.
  public Status m_status;

  public Status GetStatus() => m_status;
}

public class Vine : MonoBehaviour
{
}

public class ItemDrop : MonoBehaviour
{
  public ItemData m_itemData = new();

  public class ItemData
  {
    public int m_stack = 1;
    public SharedData m_shared = new();

    public class SharedData
    {
      public string m_name = "";
    }
  }
}

public static class Utils
{
  // Instances of a prefab are named "<prefab>(Clone)".
  public static string GetPrefabName(GameObject gameObject) => gameObject.name.Replace("(Clone)", "");

  public static float LerpStep(float l, float h, float value) => value <= l ? 0f : value >= h ? 1f : (value - l) / (h - l);

  public static Camera GetMainCamera() => Object.FindObjectsOfType<Camera>().FirstOrDefault();
}

public class Fermenter : MonoBehaviour
{
  public Transform m_roofCheckPoint;
  public float m_fermentationDuration = 2400f;
}

public class CraftingStation : MonoBehaviour
{
  public bool m_craftRequireRoof, m_craftRequireFire;
  public Transform m_roofCheckPoint;
}

public class Bed : MonoBehaviour
{
  public Transform m_spawnPoint;

  public Vector3 GetSpawnPoint() => m_spawnPoint.position;

  // The player's own bed, and the one whose spawn point they respawn at.
  public bool IsCurrent()
  {
    var profile = Game.instance.GetPlayerProfile();
    return GetComponentInParent<ZNetView>().GetZDO().GetLong(ZDOVars.s_owner, 0L) == profile.GetPlayerID() &&
           profile.m_customSpawnPoint is Vector3 spawn && Vector3.Distance(spawn, GetSpawnPoint()) < 1f;
  }
}

public class Fireplace : MonoBehaviour
{
  public float m_coverCheckOffset, m_maxFuel, m_checkTerrainOffset;
  public GameObject m_enabledObject, m_enabledObjectLow, m_enabledObjectHigh;
  public bool m_infiniteFuel, m_disableCoverCheck, m_canTurnOff, m_checkWaterLevel;
  public SmokeSpawner m_smokeSpawner;

  // Switched on, with fuel left or needing none.
  public bool IsBurning()
  {
    var zdo = GetComponentInParent<ZNetView>().GetZDO();
    return zdo.GetInt(ZDOVars.s_state, 1) == 1 && (m_infiniteFuel || zdo.GetFloat(ZDOVars.s_fuel, 0f) > 0f);
  }
}

// Smoke is stuck when anything solid is within the test radius of the spawner.
public class SmokeSpawner : MonoBehaviour
{
  private static readonly Collider[] s_hits = new Collider[1];
  private static readonly int s_stopMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece");

  public float m_testRadius = 0.5f;

  public bool IsBlocked() => Physics.OverlapSphereNonAlloc(transform.position, m_testRadius, s_hits, s_stopMask) > 0;
}

public class Smelter : MonoBehaviour
{
  public bool m_requiresRoof;
  public Transform m_roofCheckPoint;
  public int m_maxFuel, m_maxOre;
  public float m_secPerProduct;
  public SmokeSpawner m_smokeSpawner;
  public Windmill m_windmill;
}

public class Windmill : MonoBehaviour
{
  public Transform m_propeller;
  public float m_minWindSpeed;
  // How much of the propeller is covered, which the game measures now and then; the host sets it.
  public float m_cover;

  public float GetPowerOutput() => Utils.LerpStep(m_minWindSpeed, 1f, EnvMan.instance.GetWindIntensity()) * (1f - m_cover);
}

public class Beehive : MonoBehaviour
{
  public Transform m_coverPoint;
  public Heightmap.Biome m_biome;
  public float m_maxCover;
  public bool m_effectOnlyInDaylight;
  public int m_maxHoney;
}

public class EggGrow : MonoBehaviour
{
  public bool m_requireNearbyFire, m_requireUnderRoof;
  public float m_requireCoverPercentige, m_growTime;
}

public class WispSpawner : MonoBehaviour
{
  public Transform m_coverPoint, m_spawnPoint;
  public float m_maxCover, m_maxSpawnedArea;
  public bool m_onlySpawnAtNight;
  public int m_maxSpawned;
}

public class LuredWisp : MonoBehaviour
{
  public static int GetWispsInArea(Vector3 point, float radius) =>
    FindObjectsOfType<LuredWisp>().Count(w => Vector3.Distance(point, w.transform.position) <= radius);
}

public static class Cover
{
  private static readonly int s_roofMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");

  // Anything solid straight above, within 30 m.
  public static bool IsUnderRoof(Vector3 startPos) => Physics.Raycast(startPos, Vector3.up, out _, 30f, s_roofMask);
}

public class ShieldGenerator : MonoBehaviour
{
  public float m_radius = 10f;

  public static bool IsInsideShield(Vector3 point) =>
    FindObjectsOfType<ShieldGenerator>().Any(s => Vector3.Distance(point, s.transform.position) <= s.m_radius);
}

// A round pond, its surface at the transform's height.
public class WaterVolume : MonoBehaviour
{
  public float m_radius = 10f;
}

public class Floating : MonoBehaviour
{
  public static bool IsUnderWater(Vector3 point, ref WaterVolume previousAndOut)
  {
    previousAndOut = FindObjectsOfType<WaterVolume>().FirstOrDefault(w => point.y < w.transform.position.y &&
      Vector3.Distance(point, new Vector3(w.transform.position.x, point.y, w.transform.position.z)) <= w.m_radius);
    return previousAndOut != null;
  }
}

public class EffectArea : MonoBehaviour
{
  [System.Flags]
  public enum Type
  {
    Heat = 1,
    Burning = 2
  }

  public Type m_type;
  public float m_radius = 1f;

  // The first area of the type whose sphere reaches within radius of the point.
  public static EffectArea IsPointInsideArea(Vector3 point, Type type, float radius) =>
    FindObjectsOfType<EffectArea>().FirstOrDefault(a => (a.m_type & type) != 0 && Vector3.Distance(point, a.transform.position) <= a.m_radius + radius);

  // The point raised by 0.25 m.
  public static bool IsPointPlus025InsideBurningArea(Vector3 point) => IsPointInsideArea(point + Vector3.up * 0.25f, Type.Burning, 0f) != null;
}

// The weather and the time of day, set by the host.
public class EnvMan
{
  public static EnvMan instance;

  public float m_windIntensity;
  public bool m_wet, m_daylight = true;

  public float GetWindIntensity() => m_windIntensity;
  public static bool IsWet() => instance.m_wet;
  public static bool IsDaylight() => instance.m_daylight;
  // Beds can be slept in once the day is over.
  public static bool CanSleep() => !IsDaylight();
}

public class Game
{
  public static Game instance;

  public PlayerProfile m_playerProfile = new();

  public PlayerProfile GetPlayerProfile() => m_playerProfile;
}

public class PlayerProfile
{
  public long m_playerID = 1;
  // Where the player respawns: the spawn point of the bed they last claimed, if any.
  public Vector3? m_customSpawnPoint;

  public long GetPlayerID() => m_playerID;
}

public class SE_Rested
{
  private const float ComfortRadius = 10f;

  // The comfort of the pieces within 10 m, with shelter only, each comfort group or piece name
  // counted once: the first of it in PieceComfortSort's order, which is the highest.
  public static int CalculateComfortLevel(bool inShelter, Vector3 position)
  {
    if (!inShelter) return 0;

    var pieces = new List<Piece>();
    Piece.GetAllComfortPiecesInRadius(position, ComfortRadius, pieces);
    pieces.Sort(PieceComfortSort);
    return pieces.Where((p, i) => i == 0 || Kind(p) != Kind(pieces[i - 1])).Sum(p => p.GetComfort());
  }

  // A comfort group's pieces together, or a name's when it has no group, the highest comfort first.
  private static int PieceComfortSort(Piece a, Piece b)
  {
    var order = string.CompareOrdinal(Kind(a), Kind(b));
    return order != 0 ? order : b.GetComfort().CompareTo(a.GetComfort());
  }

  private static string Kind(Piece p) => p.m_comfortGroup != Piece.ComfortGroup.None ? "group " + p.m_comfortGroup : "name " + p.m_name;
}
