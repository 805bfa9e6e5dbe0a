/*
 * Evaluates the game object the player is looking at against each game mechanism it carries, and
 * builds one report per mechanism. Evaluate finds each component on the target's network view and
 * calls the matching report builder. The builder reads synced ZDO values, casts rays or overlap
 * spheres, and adds judged conditions and info lines in order. Each report's Ok and State come
 * from those conditions, mostly from the first one that fails, while Segments, Rings and Rays hold
 * geometry for drawing. The layer masks are shared static state set on the first Evaluate call,
 * and the collider buffers and comfort list are reused across calls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using UnityEngine;

namespace CoverRays;

internal static class Checks
{
  /// <summary>
  /// Total reach of each cover ray from the probed point. A ray starts minDistance along its
  /// direction and travels the remaining RayDistance - minDistance, so axis rays end 30 m out.
  /// </summary>
  internal const float RayDistance = 30f;

  /// <summary>
  /// The masks are filled together on the first Evaluate call. Zero in _coverMask serves as the
  /// not-yet-set marker, so checking it alone covers all five. This mask is used for cover rays and
  /// includes vehicles.
  /// </summary>
  private static int _coverMask;
  /// <summary>
  /// Like the cover mask but without the vehicle layer; used for the 0.5 m ray above a fire.
  /// </summary>
  private static int _fireSolidMask;
  /// <summary>
  /// Only the Default, static_solid and piece layers block a plant's sky ray; terrain and
  /// Default_small are not in this mask.
  /// </summary>
  private static int _plantRoofMask;
  /// <summary>
  /// Adds piece_nonsolid to what can take up a plant's growing space.
  /// </summary>
  private static int _plantSpaceMask;
  /// <summary>
  /// Only the piece layer, for finding walls a climbing plant can attach to.
  /// </summary>
  private static int _plantPieceMask;

  // The game's directions for "under a roof".
  internal static readonly Vector3[] Dirs =
  {
    new(0f, 1f, 0f), new(1f, 0f, 0f), new(-1f, 0f, 0f), new(0f, 0f, 1f), new(0f, 0f, -1f),
    new(-1f, 0f, -1f), new(1f, 0f, -1f), new(-1f, 0f, 1f), new(1f, 0f, 1f),
    new(-1f, 1f, 0f), new(1f, 1f, 0f), new(0f, 1f, 1f), new(0f, 1f, -1f),
    new(-1f, 1f, -1f), new(1f, 1f, -1f), new(-1f, 1f, 1f), new(1f, 1f, 1f),
  };

  /// <summary>
  /// Reads the Fireplace's private m_checkWaterLevel field through Harmony, which FireReport uses
  /// to decide whether the underwater check runs.
  /// </summary>
  private static readonly AccessTools.FieldRef<Fireplace, bool> FireCheckWaterLevel =
    AccessTools.FieldRefAccess<Fireplace, bool>("m_checkWaterLevel");

  /// <summary>
  /// Shared result buffer for plant-space overlaps; OverlapSphereNonAlloc fills at most 30
  /// colliders, and only those are examined.
  /// </summary>
  private static readonly Collider[] Overlap = new Collider[30];
  /// <summary>
  /// Buffer for climbing-wall searches, holding at most 10 piece colliders.
  /// </summary>
  private static readonly Collider[] AttachHits = new Collider[10];

  /// <summary>
  /// One line of a report: a name, the text to show, and an optional Key set by Info callers to a
  /// short tag such as the fermenter's content or "comfort 3".
  /// </summary>
  internal sealed class Cond
  {
    public string Name;
    public string Value;
    public bool? Ok;     // null when there is nothing to judge
    public string Key;
  }

  /// <summary>
  /// Result of one Cast. Hit and Length are indexed like Dirs, Blocked counts the rays that hit,
  /// and Cover is the blocked fraction. BlockedIsGood records whether hits count in favour of the
  /// check; Cast only stores it.
  /// </summary>
  internal sealed class Rays
  {
    public Vector3 Point;
    public float MinDistance;
    public bool BlockedIsGood;
    public readonly bool[] Hit = new bool[Dirs.Length];
    public readonly float[] Length = new float[Dirs.Length];
    public int Blocked;
    public float Cover;
  }

  /// <summary>
  /// Everything one mechanism's check produced. Conditions keep the order they were added, which
  /// matters because FirstFail and the State strings built from it name the earliest failure.
  /// Segments are (from, to, good) lines and Rings are (centre, radius, good) circles.
  /// </summary>
  internal sealed class Report
  {
    public string Kind;
    public Vector3 LabelPoint;
    public Rays Rays; // where to draw the rays, when the check has some
    public readonly List<Cond> Conds = new();
    public readonly List<(Vector3, Vector3, bool)> Segments = new();
    public readonly List<(Vector3, float, bool)> Rings = new();      // ground or space circles

    public string State;
    public bool Ok;

    /// <summary>
    /// Records a judged condition and returns ok, so callers can test or store the result in the
    /// same expression, as the fire weather checks do.
    /// </summary>
    public bool Check(string name, bool ok, string value)
    {
      Conds.Add(new Cond { Name = name, Ok = ok, Value = value });
      return ok;
    }

    /// <summary>
    /// Records an unjudged line; Ok stays null, so it never affects FirstFail.
    /// </summary>
    public void Info(string name, string value, string key = null)
    {
      Conds.Add(new Cond { Name = name, Value = value, Key = key });
    }

    /// <summary>
    /// Returns the Name of the earliest condition judged false, or null when none failed; lines
    /// with a null Ok are passed over.
    /// </summary>
    public string FirstFail()
    {
      foreach (Cond c in Conds)
      {
        if (c.Ok == false)
        {
          return c.Name;
        }
      }
      return null;
    }
  }

  /// <summary>
  /// Climbs from the hovered object to its network view and accepts it only if at least one report
  /// comes back. That means running the full Evaluate, raycasts included, on every call.
  /// </summary>
  internal static ZNetView TargetOf(GameObject hover)
  {
    if (hover == null)
    {
      return null;
    }
    ZNetView nv = hover.GetComponentInParent<ZNetView>();
    return nv != null && Evaluate(nv).Count > 0 ? nv : null;
  }

  /// <summary>
  /// Prefers the localized name of a piece, then of an item, then of a plant, each looked up on the
  /// target itself. It falls back to the prefab name when none of them is there.
  /// </summary>
  internal static string NameOf(ZNetView target)
  {
    Piece piece = target.GetComponent<Piece>();
    if (piece != null)
    {
      return Localization.instance.Localize(piece.m_name);
    }
    ItemDrop item = target.GetComponent<ItemDrop>();
    if (item != null)
    {
      return Localization.instance.Localize(item.m_itemData.m_shared.m_name);
    }
    Plant plant = target.GetComponent<Plant>();
    if (plant != null)
    {
      return Localization.instance.Localize(plant.m_name);
    }
    return Utils.GetPrefabName(target.gameObject);
  }

  // A game object gets its own report for each mechanism that has something to check.
  internal static List<Report> Evaluate(ZNetView target)
  {
    // Reports are added in a fixed order (fermenter, station, bed, fire, smelter, windmill,
    // beehive, egg, wisp lure, plant), so an object with several mechanisms lists them that way.
    List<Report> reports = new();
    // A missing or invalid view yields an empty list, which TargetOf treats as nothing to inspect.
    if (target == null || !target.IsValid())
    {
      return reports;
    }

    ZDO zdo = target.GetZDO();
    // Masks must be set before any builder runs, since every builder's rays and overlaps use them.
    if (_coverMask == 0)
    {
      _coverMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
      _fireSolidMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain");
      _plantRoofMask = LayerMask.GetMask("Default", "static_solid", "piece");
      _plantSpaceMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid");
      _plantPieceMask = LayerMask.GetMask("piece");
    }

    Fermenter fermenter = target.GetComponentInChildren<Fermenter>();
    // Each builder dereferences the transforms named in its guard, such as m_roofCheckPoint here,
    // so the guards and builders must stay in step.
    if (fermenter != null && fermenter.m_roofCheckPoint != null)
    {
      reports.Add(FermenterReport(fermenter, zdo));
    }

    CraftingStation station = target.GetComponentInChildren<CraftingStation>();
    // A station is reported only when it needs a roof and has a roof check point, or needs a fire;
    // a roof requirement without a check point alone is skipped.
    if (station != null && (station.m_craftRequireRoof && station.m_roofCheckPoint != null || station.m_craftRequireFire))
    {
      reports.Add(StationReport(station));
    }

    Bed bed = target.GetComponentInChildren<Bed>();
    if (bed != null && bed.m_spawnPoint != null)
    {
      reports.Add(BedReport(bed, zdo));
    }

    Fireplace fp = target.GetComponentInChildren<Fireplace>();
    if (fp != null)
    {
      reports.Add(FireReport(fp, zdo));
    }

    Smelter smelter = target.GetComponentInChildren<Smelter>();
    if (smelter != null)
    {
      reports.Add(SmelterReport(smelter, zdo));
    }

    Windmill mill = target.GetComponentInChildren<Windmill>();
    if (mill != null && mill.m_propeller != null)
    {
      reports.Add(WindmillReport(mill));
    }

    Beehive hive = target.GetComponentInChildren<Beehive>();
    if (hive != null && hive.m_coverPoint != null)
    {
      reports.Add(BeehiveReport(hive, zdo));
    }

    EggGrow egg = target.GetComponentInChildren<EggGrow>();
    // The ItemDrop must sit on the target itself, not a child, because its stack size is one of
    // the egg's conditions.
    if (egg != null && target.GetComponent<ItemDrop>() != null)
    {
      reports.Add(EggReport(egg, target.GetComponent<ItemDrop>(), zdo));
    }

    WispSpawner wisp = target.GetComponentInChildren<WispSpawner>();
    if (wisp != null && wisp.m_coverPoint != null && wisp.m_spawnPoint != null)
    {
      reports.Add(WispReport(wisp));
    }

    Plant plant = target.GetComponentInChildren<Plant>();
    if (plant != null)
    {
      reports.Add(PlantReport(plant, zdo));
    }

    return reports;
  }

  private static Report FermenterReport(Fermenter fer, ZDO zdo)
  {
    Vector3 p = fer.m_roofCheckPoint.position;
    Report r = new()
    {
      Kind = Lang.T("fermenter", "fermentador"),
      Rays = Cast(p, 0.5f, true),
      LabelPoint = p,
    };

    // Both the roof test and the 70% cover test must pass. With 17 rays that takes at least 12
    // hits, since 12/17 is 71% and 11/17 is 65%.
    bool roof = Cover.IsUnderRoof(p);
    r.Check(Lang.T("under roof", "bajo techo"), roof, YesNo(roof));
    bool cover = r.Check(Lang.T("cover >= 70%", "cobertura >= 70%"), r.Rays.Cover >= 0.7f,
      CoverText(r.Rays));

    string content;
    string progress;
    // A content count of 0 means nothing is inside. Otherwise the start time, stored as DateTime
    // ticks, gives the elapsed seconds.
    if (zdo.GetInt(ZDOVars.s_content, 0) == 0)
    {
      content = progress = "empty";
    }
    else
    {
      long t = zdo.GetLong(ZDOVars.s_startTime, 0L);
      // A start time of 0 gives -1 s, which reads as fermenting at 0%. Example: a 2400 s duration
      // with 600 s elapsed shows "25% of 40 min".
      double elapsed = t == 0 ? -1.0 : (ZNet.instance.GetTime() - new DateTime(t)).TotalSeconds;
      content = elapsed > fer.m_fermentationDuration ? "ready" : "fermenting";
      progress = content == "ready" ? "ready"
        : Percent(Mathf.Clamp01((float)(elapsed / fer.m_fermentationDuration))) + Lang.T(" of ", " de ") +
          Mathf.RoundToInt(fer.m_fermentationDuration / 60f) + " min";
    }
    // content and progress use fixed English tokens for the comparisons; the shown value is
    // translated here, and content itself goes into the Key.
    r.Info(Lang.T("fermentation", "fermentación"), progress == "empty" ? Lang.T("empty", "vacío") :
      progress == "ready" ? Lang.T("ready", "listo") : progress, content);

    r.Ok = roof && cover;
    // Only a fermenting barrel is affected by failed cover, so an empty or ready one shows its
    // content even when Ok is false. A missing roof is named ahead of low cover.
    r.State = content == "fermenting" && !r.Ok
      ? Lang.T("fermentation restarts: ", "la fermentación se reinicia: ") +
        (!roof ? Lang.T("no roof", "sin techo") : Lang.T("exposed", "expuesto"))
      : content == "empty" ? Lang.T("empty", "vacío")
      : content == "ready" ? Lang.T("ready", "listo")
      : Lang.T("fermenting", "fermentando");
    return r;
  }

  private static Report StationReport(CraftingStation cs)
  {
    // The roof point is used only when a roof is required and the point is set; otherwise the
    // label sits at the station itself.
    Vector3 p = cs.m_craftRequireRoof && cs.m_roofCheckPoint != null
      ? cs.m_roofCheckPoint.position
      : cs.transform.position;
    Report r = new()
    {
      Kind = Lang.T("crafting station", "estación de trabajo"),
      LabelPoint = p,
    };

    if (cs.m_craftRequireRoof && cs.m_roofCheckPoint != null)
    {
      r.Rays = Cast(p, 0.5f, true);
      bool roof = Cover.IsUnderRoof(p);
      r.Check(Lang.T("under roof", "bajo techo"), roof, YesNo(roof));
      r.Check(Lang.T("cover >= 70%", "cobertura >= 70%"), r.Rays.Cover >= 0.7f, CoverText(r.Rays));
    }

    if (cs.m_craftRequireFire)
    {
      // The fire test always uses the station's own position, never the roof point.
      bool fire = EffectArea.IsPointPlus025InsideBurningArea(cs.transform.position);
      r.Check(Lang.T("fire nearby", "fuego cerca"), fire,
        fire ? Lang.T("yes", "sí") : Lang.T("no burning area here", "no hay zona con fuego aquí"));
    }

    // The game crafts anywhere when the no-cost cheat is on
    Player me = Player.m_localPlayer;
    // The cheat is shown as info only, so it never changes Ok or State.
    if (me != null && me.NoCostCheat())
    {
      r.Info(Lang.T("no-cost cheat", "truco sin costo"),
        Lang.T("on: the game skips these checks", "activo: el juego omite estas comprobaciones"));
    }

    string fail = r.FirstFail();
    r.Ok = fail == null;
    r.State = r.Ok ? Lang.T("usable", "usable") : Lang.T("not usable: ", "no usable: ") + fail;
    return r;
  }

  private static Report BedReport(Bed bed, ZDO zdo)
  {
    // Everything is measured at the spawn point except the heat test, which uses the bed's
    // transform.
    Vector3 p = bed.GetSpawnPoint();
    Report r = new()
    {
      Kind = Lang.T("bed", "cama"),
      Rays = Cast(p, 0.5f, true),
      LabelPoint = p,
    };

    bool roof = Cover.IsUnderRoof(p);
    r.Check(Lang.T("under roof", "bajo techo"), roof, YesNo(roof));
    // 80% cover needs at least 14 of 17 rays, since 13/17 is 76%.
    r.Check(Lang.T("cover >= 80%", "cobertura >= 80%"), r.Rays.Cover >= 0.8f, CoverText(r.Rays));
    // The roof and cover checks are the only ones so far, so this captures shelter alone; it feeds
    // the comfort level and the State.
    bool shelter = r.FirstFail() == null;

    long owner = zdo.GetLong(ZDOVars.s_owner, 0L);
    PlayerProfile me = Game.instance != null ? Game.instance.GetPlayerProfile() : null;
    // An owner of 0 means unclaimed. Without a game profile the bed never counts as the player's.
    bool mine = me != null && owner == me.GetPlayerID();
    string sleep = Lang.T("sleep: ", "dormir: ");
    // The value gives the first reason the check fails: unclaimed, another owner with their stored
    // name, or the player's bed but not the current one.
    r.Check(sleep + Lang.T("your current spawn bed", "tu cama de reaparición actual"), mine && bed.IsCurrent(),
      owner == 0L ? Lang.T("unclaimed", "sin dueño") : !mine ? Lang.T("owned by ", "de ") + zdo.GetString(ZDOVars.s_ownerName, "")
      : bed.IsCurrent() ? Lang.T("yes", "sí") : Lang.T("yours, not the current spawn point", "tuya, pero no es tu punto de reaparición actual"));

    r.Check(sleep + Lang.T("sleeping time", "hora de dormir"), EnvMan.CanSleep(),
      EnvMan.CanSleep() ? Lang.T("yes", "sí") : Lang.T("not yet", "aún no"));
    Player player = Player.m_localPlayer;
    if (player != null)
    {
      // The sensing and wetness checks are added only when there is a local player; otherwise they
      // are simply absent.
      bool sensed = player.IsSensed();
      r.Check(sleep + Lang.T("no enemies sensing you", "sin enemigos que te detecten"), !sensed, sensed ? Lang.T("sensed", "detectado") : Lang.T("none", "ninguno"));
    }
    bool heat = EffectArea.IsPointInsideArea(bed.transform.position, EffectArea.Type.Heat, 0f) != null;
    r.Check(sleep + Lang.T("fire heat at the bed", "calor de fuego en la cama"), heat, heat ? Lang.T("yes", "sí") : Lang.T("no heat area", "sin zona de calor"));
    if (player != null)
    {
      bool wet = player.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectWet);
      r.Check(sleep + Lang.T("you are dry", "estás seco"), !wet, wet ? Lang.T("wet", "mojado") : Lang.T("dry", "seco"));
    }

    // Comfort adds only info lines, so it can't change which check fails first.
    Comfort(r, p, shelter);

    string fail = r.FirstFail();
    r.Ok = fail == null;
    // When shelter passed, the first failure must be a sleep check, and all of those start with
    // the sleep prefix, which Substring strips. When shelter failed with the roof present, the
    // cover check was the one that failed.
    r.State = !shelter
      ? (roof ? Lang.T("too exposed", "demasiado expuesta") : Lang.T("no roof", "sin techo"))
      : fail == null ? Lang.T("can sleep", "puedes dormir")
      : Lang.T("spawn ok, can't sleep: ", "reaparición ok, no puedes dormir: ") + fail.Substring(sleep.Length);
    return r;
  }

  /// <summary>
  /// Pieces closer than 10 m are listed as counting or not; the band out to 14 m is shown only as
  /// out of range.
  /// </summary>
  private const float ComfortRadius = 10f;
  private const float ComfortNear = 14f;

  // Comfort pieces out to ComfortNear; the ones past ComfortRadius are shown as out of range.
  private static readonly List<Piece> ComfortPieces = new();
  /// <summary>
  /// The game's private SE_Rested.PieceComfortSort, bound as a delegate through Harmony so pieces
  /// are ordered by that comparison.
  /// </summary>
  private static readonly Comparison<Piece> ComfortSort =
    AccessTools.MethodDelegate<Comparison<Piece>>(AccessTools.Method(typeof(SE_Rested), "PieceComfortSort"));

  private static void Comfort(Report r, Vector3 p, bool shelter)
  {
    // The level comes from SE_Rested given shelter; the 10 m ring is drawn as good only with
    // shelter.
    int level = SE_Rested.CalculateComfortLevel(shelter, p);
    r.Info(Lang.T("comfort", "confort"), level + (shelter ? "" : Lang.T(" (no shelter: pieces don't count)", " (sin refugio: las piezas no cuentan)")), key: $"comfort {level}");
    r.Rings.Add((p, ComfortRadius, shelter));

    // The static list is reused, so it is cleared before each fill.
    ComfortPieces.Clear();
    Piece.GetAllComfortPiecesInRadius(p, ComfortNear, ComfortPieces);
    List<Piece> within = new();
    foreach (Piece piece in ComfortPieces)
    {
      // Strictly closer than ComfortRadius; a piece at exactly 10 m goes to the out-of-range rows
      // below.
      if (Vector3.Distance(p, piece.transform.position) < ComfortRadius)
      {
        within.Add(piece);
      }
    }
    within.Sort(ComfortSort);

    // One line per group counted, and one per piece of any other kind, nearest first,
    // so that a hundred torches in a hall say so once.
    var rows = new Dictionary<(int, string, string), (int N, float Near)>();
    // Adds one piece to its row, or raises the count and keeps the smaller distance when the row
    // already exists.
    static void Add(int order, string name, string status, float d, Dictionary<(int, string, string), (int N, float Near)> rows)
    {
      var key = (order, name, status);
      rows[key] = rows.TryGetValue(key, out var v) ? (v.N + 1, Mathf.Min(v.Near, d)) : (1, d);
    }
    Piece representative = null;
    for (int i = 0; i < within.Count; i++)
    {
      Piece t = within[i];
      float dist = Vector3.Distance(p, t.transform.position);
      string name = Label(t);
      Piece prev = i > 0 ? within[i - 1] : null;
      // A piece is a duplicate when the piece just before it in sorted order shares its non-None
      // comfort group or has the same m_name; only sorted neighbours are compared.
      bool dup = prev != null && (t.m_comfortGroup != Piece.ComfortGroup.None && t.m_comfortGroup == prev.m_comfortGroup || t.m_name == prev.m_name);
      if (!dup)
      {
        // representative tracks the last non-duplicate, the piece that a run of duplicates is
        // credited to.
        representative = t;
      }
      // Segments are good only for pieces that actually add comfort: with shelter, not a
      // duplicate, and a comfort value above 0.
      bool counts = shelter && !dup && t.GetComfort() > 0;
      r.Segments.Add((p, t.transform.position, counts));

      if (dup)
      {
        // A piece with the representative's name reads as a duplicate; a different piece in the
        // same group reads as covered by it. Example: three same-named pieces at 3, 5 and 8 m give
        // one counting row at 3 m and one duplicate row x2 at 5 m.
        Add(1, name, t.m_name == representative.m_name ? Lang.T("duplicate, counts once", "repetida, cuenta una vez") : Lang.T("covered by ", "cubierta por ") + Label(representative), dist, rows);
      }
      else if (t.GetComfort() == 0)
      {
        Add(2, name, Lang.T("off: gives 0 until lit or active", "apagada: da 0 hasta encenderse o activarse"), dist, rows);
      }
      else
      {
        Add(0, "+" + t.GetComfort() + " " + name, shelter ? Lang.T("counts", "cuenta") : Lang.T("would count with shelter", "contaría con refugio"), dist, rows);
      }
    }
    foreach (Piece t in ComfortPieces)
    {
      float dist = Vector3.Distance(p, t.transform.position);
      if (dist < ComfortRadius) continue;
      r.Segments.Add((p, t.transform.position, false));
      // Out-of-range rows show the m_comfort field and how far past 10 m the piece is; a piece at
      // 12.5 m gives 2.5 m.
      Add(3, "+" + t.m_comfort + " " + Label(t), Lang.T("out of range by ", "fuera de alcance por ") + N(dist - ComfortRadius) + " m", dist, rows);
    }

    var sorted = new List<KeyValuePair<(int, string, string), (int N, float Near)>>(rows);
    // Rows sort by order first and, within an order, by nearest distance.
    sorted.Sort((a, b) => a.Key.Item1 == b.Key.Item1 ? a.Value.Near.CompareTo(b.Value.Near) : a.Key.Item1.CompareTo(b.Key.Item1));
    foreach (var row in sorted)
    {
      // A count of 1 gets no suffix; larger counts add x and the number.
      r.Info("  " + row.Key.Item2 + (row.Value.N <= 1 ? "" : " x" + row.Value.N), row.Key.Item3 + ", " + N(row.Value.Near) + " m");
    }

    // ComfortPieces holds everything within 14 m, so this line appears only when nothing at all is
    // in that range.
    if (ComfortPieces.Count == 0)
    {
      r.Info(Lang.T("  comfort pieces", "  piezas de confort"), Lang.T("none within ", "ninguna en ") + N(ComfortNear) + " m");
    }
  }

  /// <summary>
  /// Localized name, plus the comfort group in parentheses when the piece belongs to one.
  /// </summary>
  private static string Label(Piece piece)
  {
    string name = Localization.instance.Localize(piece.m_name);
    return piece.m_comfortGroup == Piece.ComfortGroup.None ? name : name + " (" + Lang.ComfortGroup(piece.m_comfortGroup) + ")";
  }

  private static Report FireReport(Fireplace fp, ZDO zdo)
  {
    Vector3 p = fp.transform.position;
    // The check point is raised by m_coverCheckOffset; the rays, the label and the 0.5 m ray all
    // start there.
    Vector3 check = p + Vector3.up * fp.m_coverCheckOffset;
    // Only fires with both a low and a high flame object get cover rays and weather checks; for
    // the rest r.Rays stays null.
    bool hasFlameLevels = fp.m_enabledObjectLow != null && fp.m_enabledObjectHigh != null;
    Report r = new()
    {
      Kind = Lang.T("fire", "fuego"),
      LabelPoint = check,
      Rays = hasFlameLevels ? Cast(check, 0.5f, true) : null,
    };

    // A missing state value defaults to 1, so a fire that never stored one counts as switched on.
    bool switched = zdo.GetInt(ZDOVars.s_state, 1) == 1;
    r.Check(Lang.T("switched on", "encendido"), switched, switched ? Lang.T("on", "prendido") : Lang.T("off", "apagado"));

    float fuel = zdo.GetFloat(ZDOVars.s_fuel, 0f);
    if (fp.m_infiniteFuel)
    {
      r.Info(Lang.T("fuel", "combustible"), Lang.T("infinite", "infinito"));
    }
    else
    {
      // Fuel is shown rounded up, so 0.2 of 10 reads "1/10".
      r.Check(Lang.T("fuel > 0", "combustible > 0"), fuel > 0f, Mathf.Ceil(fuel) + "/" + (int)fp.m_maxFuel);
    }

    if (!fp.m_disableCoverCheck)
    {
      // Terrain counts as burying the fire only when the height lookup succeeds and the ground is
      // above the fire's base plus m_checkTerrainOffset. buried holds true in exactly that
      // case, and the check passes when it is false.
      bool buried = Heightmap.GetHeight(p, out float y) && y > p.y + fp.m_checkTerrainOffset;
      r.Check(Lang.T("not buried in terrain", "no enterrado en el terreno"), !buried, buried ? Lang.T("terrain ", "terreno ") + N(y - p.y) + Lang.T(" m above", " m por encima") : Lang.T("clear", "libre"));
      // The segment drawn for this 0.5 m upward ray is good when nothing solid is hit.
      bool blocked = Physics.Raycast(check, Vector3.up, out RaycastHit above, 0.5f, _fireSolidMask);
      r.Check(Lang.T("nothing solid 0.5 m above", "nada sólido 0.5 m arriba"), !blocked, blocked ? What(above.collider) : Lang.T("clear", "libre"));
      r.Segments.Add((check, check + Vector3.up * 0.5f, !blocked));
      if (fp.m_smokeSpawner != null)
      {
        bool stuck = fp.m_smokeSpawner.IsBlocked();
        r.Check(Lang.T("smoke can escape", "el humo puede salir"), !stuck, stuck ? Lang.T("blocked", "bloqueado") : Lang.T("yes", "sí"));
      }
    }

    if (FireCheckWaterLevel(fp))
    {
      WaterVolume volume = null;
      // Water is tested at the enabled flame object when there is one, else at the fire's base.
      bool underwater = Floating.IsUnderWater(fp.m_enabledObject ? fp.m_enabledObject.transform.position : p, ref volume);
      r.Check(Lang.T("not under water", "no está bajo el agua"), !underwater, underwater ? Lang.T("under water", "bajo el agua") : Lang.T("dry", "seco"));
    }

    // Weather is only checked for fires with a low and a high flame
    string why = r.FirstFail();
    string weather = null;
    if (hasFlameLevels)
    {
      EnvMan env = EnvMan.instance;
      float wind = env != null ? env.GetWindIntensity() : 0f;
      // Wind of 0.8 or more counts as storm wind and is harmless only with at least 70% cover.
      // Example: wind 0.85 with 10/17 rays blocked (59%) fails and sets weather to storm wind.
      bool windy = wind >= 0.8f;
      bool roof = Cover.IsUnderRoof(check);
      bool wet = EnvMan.IsWet();
      if (!r.Check(Lang.T("wind < 0.8 or cover >= 70%", "viento < 0.8 o cobertura >= 70%"), !windy || r.Rays.Cover >= 0.7f, Lang.T("wind ", "viento ") + N(wind) + ", " + CoverText(r.Rays))) weather = weather ?? Lang.T("storm wind", "viento fuerte");
      // weather keeps the first weather failure, so wind is named before rain when both fail.
      if (!r.Check(Lang.T("dry weather or under roof", "clima seco o bajo techo"), !wet || roof, (wet ? Lang.T("wet", "mojado") : Lang.T("dry", "seco")) + Lang.T(", roof ", ", techo ") + YesNo(roof))) weather = weather ?? Lang.T("rain, no roof", "lluvia sin techo");
    }
    else
    {
      r.Info(Lang.T("weather", "clima"), Lang.T("no effect on this fire", "no afecta a este fuego"));
    }

    if (!fp.IsBurning())
    {
      r.State = !switched ? Lang.T("off", "apagado") : Lang.T("out: ", "apagado: ") + (why ?? Lang.T("not burning", "no arde"));
    }
    else
    {
      // A burning fire with a weather failure reads as going out when it can be turned off,
      // otherwise as burning low.
      r.State = weather == null ? "OK"
        : (fp.m_canTurnOff ? Lang.T("going out in ", "se apaga por ") : Lang.T("low in ", "llama baja por ")) + weather;
    }
    // Ok ignores FirstFail and depends only on IsBurning and the weather checks.
    r.Ok = fp.IsBurning() && weather == null;
    return r;
  }

  private static Report SmelterReport(Smelter sm, ZDO zdo)
  {
    Vector3 p = sm.m_requiresRoof && sm.m_roofCheckPoint != null ? sm.m_roofCheckPoint.position : sm.transform.position;
    Report r = new() { Kind = Lang.T("smelter", "fundición"), LabelPoint = p };

    // Fuel and ore checks appear only when the smelter has a nonzero capacity for them.
    if (sm.m_maxFuel != 0)
    {
      float fuel = zdo.GetFloat(ZDOVars.s_fuel, 0f);
      r.Check(Lang.T("fuel > 0", "combustible > 0"), fuel > 0f, Mathf.Ceil(fuel) + "/" + sm.m_maxFuel);
    }
    if (sm.m_maxOre != 0)
    {
      int queued = zdo.GetInt(ZDOVars.s_queued, 0);
      r.Check(Lang.T("something queued", "algo en cola"), queued > 0, queued + "/" + sm.m_maxOre);
    }
    // A product time of zero or less is always listed as a failure.
    if (sm.m_secPerProduct <= 0f)
    {
      r.Check(Lang.T("has a product time", "tiene tiempo de producción"), false, N(sm.m_secPerProduct));
    }

    if (sm.m_requiresRoof && sm.m_roofCheckPoint != null)
    {
      bool roof = Cover.IsUnderRoof(p);
      r.Check(Lang.T("under roof", "bajo techo"), roof, YesNo(roof));
      // A 2 m marker above the roof point, good when a roof is found.
      r.Segments.Add((p, p + Vector3.up * 2f, roof));
    }

    bool stuck = sm.m_smokeSpawner != null && sm.m_smokeSpawner.IsBlocked();
    if (sm.m_smokeSpawner != null)
    {
      r.Check(Lang.T("smoke can escape", "el humo puede salir"), !stuck, stuck ? Lang.T("blocked", "bloqueado") : Lang.T("yes", "sí"));
    }
    if (sm.m_windmill != null)
    {
      // Any power above 0 passes; Percent shows it, e.g. 0.35 as 35%.
      float power = sm.m_windmill.GetPowerOutput();
      r.Check(Lang.T("windmill turning", "molino girando"), power > 0f, Lang.T("speed ", "velocidad ") + Percent(power));
    }

    string fail = r.FirstFail();
    r.Ok = fail == null;
    r.State = fail == null ? Lang.T("working", "funcionando") : Lang.T("idle: ", "parada: ") + fail;
    return r;
  }

  private static Report WindmillReport(Windmill mill)
  {
    // Here hits count against the mill, so Cast gets blockedIsGood false.
    Vector3 p = mill.m_propeller.position;
    Report r = new()
    {
      Kind = Lang.T("windmill", "molino"),
      Rays = Cast(p, 0.5f, false),
      LabelPoint = p,
    };

    EnvMan env = EnvMan.instance;
    float wind = env != null ? env.GetWindIntensity() : 0f;
    // windFactor comes from Utils.LerpStep between m_minWindSpeed and 1 on the current wind; the
    // check passes while it is above 0.
    float windFactor = Utils.LerpStep(mill.m_minWindSpeed, 1f, wind);
    r.Check(Lang.T("wind above ", "viento sobre ") + N(mill.m_minWindSpeed), windFactor > 0f, Lang.T("wind ", "viento ") + N(wind) + " -> " + Percent(windFactor));
    r.Check(Lang.T("propeller not fully covered", "hélice no cubierta del todo"), r.Rays.Cover < 1f, CoverText(r.Rays) + " -> " + Percent(1f - r.Rays.Cover));

    // Power is the open fraction times windFactor. Example: 5 of 17 rays blocked (29% cover) with
    // windFactor 0.5 gives 0.71 × 0.5 ≈ 35%.
    float power = (1f - r.Rays.Cover) * windFactor;
    r.Info(Lang.T("power", "potencia"), Percent(power));

    // Power is above 0 only when both checks passed, so a stopped mill always has a failure to
    // name.
    r.Ok = power > 0f;
    r.State = r.Ok ? Lang.T("turning", "girando") : Lang.T("stopped: ", "detenido: ") + r.FirstFail();
    return r;
  }

  private static Report BeehiveReport(Beehive hive, ZDO zdo)
  {
    Vector3 p = hive.m_coverPoint.position;
    Report r = new()
    {
      Kind = Lang.T("beehive", "colmena"),
      LabelPoint = p,
    };

    Heightmap.Biome biome = Heightmap.FindBiome(hive.transform.position);
    // Biomes are bit flags, so any overlap between the current biome and m_biome passes.
    r.Check(Lang.T("biome", "bioma"), (biome & hive.m_biome) != 0, Lang.Biome(biome) + ((biome & hive.m_biome) != 0 ? "" : Lang.T(", needs ", ", requiere ") + Lang.Biome(hive.m_biome)));

    // Cover is checked only when m_maxCover is positive; it must then stay below that limit, with
    // hits counting against the hive.
    if (hive.m_maxCover > 0f)
    {
      r.Rays = Cast(p, 0.5f, false);
      r.Check(Lang.T("free space: cover < ", "espacio libre: cobertura < ") + Percent(hive.m_maxCover), r.Rays.Cover < hive.m_maxCover, CoverText(r.Rays));
    }

    // ok is fixed before the daylight check, which is listed but never changes Ok or State. When
    // ok is false, the first failure is still the biome or cover one.
    bool ok = r.FirstFail() == null;
    if (hive.m_effectOnlyInDaylight)
    {
      r.Check(Lang.T("daylight (bees awake; honey accrues anyway)", "luz de día (las abejas despiertan; la miel se acumula igual)"), EnvMan.IsDaylight(), EnvMan.IsDaylight() ? Lang.T("day", "día") : Lang.T("night", "noche"));
    }

    r.Info(Lang.T("honey", "miel"), zdo.GetInt(ZDOVars.s_level, 0) + "/" + hive.m_maxHoney);
    r.Ok = ok;
    r.State = ok ? Lang.T("making honey", "haciendo miel") : Lang.T("no honey: ", "sin miel: ") + r.FirstFail();
    return r;
  }

  private static Report EggReport(EggGrow egg, ItemDrop item, ZDO zdo)
  {
    Vector3 p = egg.transform.position;
    Report r = new()
    {
      Kind = Lang.T("egg", "huevo"),
      LabelPoint = p,
    };

    int stack = item.m_itemData.m_stack;
    // More than one egg in the stack fails.
    r.Check(Lang.T("alone (stack of 1)", "solo (pila de 1)"), stack <= 1, Lang.T("stack ", "pila ") + stack);

    if (egg.m_requireNearbyFire)
    {
      bool fire = EffectArea.IsPointInsideArea(p, EffectArea.Type.Heat, 0.5f) != null;
      r.Check(Lang.T("fire heat within 0.5 m", "calor de fuego a menos de 0.5 m"), fire, fire ? Lang.T("yes", "sí") : Lang.T("no heat area", "sin zona de calor"));
      r.Rings.Add((p, 0.5f, fire));
    }
    if (egg.m_requireUnderRoof)
    {
      // Egg rays start 0.1 m out, closer than the 0.5 m used elsewhere.
      r.Rays = Cast(p, 0.1f, true);
      bool roof = Cover.IsUnderRoof(p);
      r.Check(Lang.T("under roof", "bajo techo"), roof, YesNo(roof));
      r.Check(Lang.T("cover >= ", "cobertura >= ") + Percent(egg.m_requireCoverPercentige), r.Rays.Cover >= egg.m_requireCoverPercentige, CoverText(r.Rays));
    }
    // A stored start above 0 means warming. The time left is start plus m_growTime minus now,
    // rounded up and never below 0. Example: start 1000, grow time 1800 and now 2500 give 300 s.
    float start = zdo.GetFloat(ZDOVars.s_growStart, 0f);
    if (start > 0f)
    {
      r.Info(Lang.T("warming", "calentamiento"), Lang.T("hatches in ", "eclosiona en ") + Mathf.Max(0, Mathf.CeilToInt((float)(start + egg.m_growTime - ZNet.instance.GetTimeSeconds()))) + " s", key: "warm");
    }
    else
    {
      r.Info(Lang.T("warming", "calentamiento"), Lang.T("cold", "frío"), key: "cold");
    }

    string fail = r.FirstFail();
    r.Ok = fail == null;
    r.State = fail == null ? Lang.T("warm", "tibio") : Lang.T("cold: ", "frío: ") + fail;
    return r;
  }

  // Night, a free space, and fewer than the maximum wisps around the spawn point.
  private static Report WispReport(WispSpawner wisp)
  {
    Vector3 p = wisp.m_coverPoint.position;
    Report r = new()
    {
      Kind = Lang.T("wisp lure", "señuelo de wisps"),
      LabelPoint = p,
    };

    // The cover limit is checked only when positive, with hits counting against the lure.
    if (wisp.m_maxCover > 0f)
    {
      r.Rays = Cast(p, 0.5f, false);
      r.Check(Lang.T("free space: cover < ", "espacio libre: cobertura < ") + Percent(wisp.m_maxCover), r.Rays.Cover < wisp.m_maxCover, CoverText(r.Rays));
    }
    if (wisp.m_onlySpawnAtNight)
    {
      r.Check(Lang.T("night", "noche"), !EnvMan.IsDaylight(), EnvMan.IsDaylight() ? Lang.T("day", "día") : Lang.T("night", "noche"));
    }
    // Wisps are counted around the spawn point within m_maxSpawnedArea; the ring drawn there is
    // good while fewer than m_maxSpawned are present.
    int near = LuredWisp.GetWispsInArea(wisp.m_spawnPoint.position, wisp.m_maxSpawnedArea);
    r.Check(Lang.T("room for wisps", "espacio para wisps"), near < wisp.m_maxSpawned, near + "/" + wisp.m_maxSpawned + Lang.T(" within ", " en ") + N(wisp.m_maxSpawnedArea) + " m");
    r.Rings.Add((wisp.m_spawnPoint.position, wisp.m_maxSpawnedArea, near < wisp.m_maxSpawned));

    string fail = r.FirstFail();
    r.Ok = fail == null;
    r.State = fail == null ? Lang.T("wisps are coming", "vienen wisps") : Lang.T("no wisps: ", "sin wisps: ") + fail;
    return r;
  }

  // The game reports a plant as healthy for its first 10 s, so failures count only after that.
  private static Report PlantReport(Plant plant, ZDO zdo)
  {
    Vector3 p = plant.transform.position;
    Report r = new()
    {
      Kind = Lang.T("plant", "planta"),
      LabelPoint = p + Vector3.up * 0.5f,
    };

    // Biome, tilled-ground and temperature checks need the heightmap under the plant; without one
    // they are left out.
    Heightmap map = Heightmap.FindHeightmap(p);
    if (map != null)
    {
      Heightmap.Biome biome = map.GetBiome(p, 0.02f, false);
      r.Check(Lang.T("biome", "bioma"), (biome & plant.m_biome) != 0, Lang.Biome(biome) + ((biome & plant.m_biome) != 0 ? "" : Lang.T(", needs ", ", requiere ") + Lang.Biome(plant.m_biome)));
      if (plant.m_needCultivatedGround)
      {
        bool tilled = map.IsCultivated(p);
        r.Check(Lang.T("cultivated ground", "suelo cultivado"), tilled, YesNo(tilled));
      }
      bool shielded = ShieldGenerator.IsInsideShield(p);
      // Heat and cold need a shield only on exact biome matches: AshLands for plants without
      // m_tolerateHeat, DeepNorth or Mountain for plants without m_tolerateCold.
      if (!plant.m_tolerateHeat && biome == Heightmap.Biome.AshLands)
      {
        r.Check(Lang.T("not too hot (", "sin demasiado calor (") + Lang.Biome(Heightmap.Biome.AshLands) + Lang.T(" needs a shield)", " necesita un escudo)"), shielded, shielded ? Lang.T("inside shield", "dentro del escudo") : Lang.T("no shield", "sin escudo"));
      }
      if (!plant.m_tolerateCold && (biome == Heightmap.Biome.DeepNorth || biome == Heightmap.Biome.Mountain))
      {
        r.Check(Lang.T("not too cold (needs a shield)", "sin demasiado frío (necesita un escudo)"), shielded, shielded ? Lang.T("inside shield", "dentro del escudo") : Lang.T("no shield", "sin escudo"));
      }
    }

    // The sky ray runs 100 m up on the roof mask, and its segment stops at the hit or reaches the
    // full 100 m.
    bool up = Physics.Raycast(p, Vector3.up, out RaycastHit sky, 100f, _plantRoofMask);
    r.Check(Lang.T("open sky above", "cielo abierto arriba"), !up, up ? What(sky.collider) + Lang.T(" at +", " a +") + N(sky.distance) + " m" : Lang.T("yes", "sí"));
    r.Segments.Add((p, p + Vector3.up * (up ? sky.distance : 100f), !up));

    string space = null;
    // Any non-plant collider in the grow radius blocks, as does another plant whose status is
    // Healthy; the plant itself and unhealthy plants don't. The loop stops at the first blocker.
    int n = Physics.OverlapSphereNonAlloc(p, plant.m_growRadius, Overlap, _plantSpaceMask);
    for (int i = 0; i < n && space == null; i++)
    {
      Plant other = Overlap[i].GetComponent<Plant>();
      if (other == null || other != plant && other.GetStatus() == Plant.Status.Healthy)
      {
        space = other != null ? Healthy(Localization.instance.Localize(other.m_name))
          : What(Overlap[i]);
      }
    }
    // Vines are searched only when nothing else blocked and the plant has a vine radius; any
    // collider under a Vine blocks.
    if (space == null && plant.m_growRadiusVines > 0f)
    {
      n = Physics.OverlapSphereNonAlloc(p, plant.m_growRadiusVines, Overlap, _plantSpaceMask);
      for (int i = 0; i < n && space == null; i++)
      {
        if (Overlap[i].GetComponentInParent<Vine>() != null)
        {
          space = Lang.T("vine", "enredadera");
        }
      }
    }
    r.Check(Lang.T("free space (", "espacio libre (") + N(plant.m_growRadius) + " m)", space == null, space ?? Lang.T("yes", "sí"));
    r.Rings.Add((p, plant.m_growRadius, space == null));

    if (plant.m_attachDistance > 0f)
    {
      bool attach = HasAttachPoint(plant, p);
      r.Check(Lang.T("wall to climb within ", "pared para trepar a menos de ") + N(plant.m_attachDistance) + " m", attach, YesNo(attach));
    }

    // A missing plant time defaults to now, which gives an age of 0 and so counts as just planted.
    double age = (ZNet.instance.GetTime() - new DateTime(zdo.GetLong(ZDOVars.s_plantTime, ZNet.instance.GetTime().Ticks))).TotalSeconds;
    if (age < 10d)
    {
      r.Info(Lang.T("just planted", "recién plantada"), Lang.T("healthy for the first 10 s", "sana los primeros 10 s"));
    }
    r.Info(Lang.T("game status (updated every 10 s)", "estado del juego (se actualiza cada 10 s)"), Lang.PlantStatus(plant.GetStatus()));

    // Under 10 s the failures are still listed, but Ok and State report healthy.
    string fail = age < 10d ? null : r.FirstFail();
    r.Ok = fail == null;
    r.State = fail == null ? Lang.T("healthy", "sana") : Lang.T("not growing: ", "no crece: ") + fail;
    return r;
  }

  // The nearest piece in range that allows vines, then a ray towards its closest point.
  private static bool HasAttachPoint(Plant plant, Vector3 from)
  {
    // The nearest collider by bounds centre whose Piece allows vines wins.
    int n = Physics.OverlapSphereNonAlloc(from, plant.m_attachDistance, AttachHits, _plantPieceMask);
    Collider best = null;
    float bestDist = float.MaxValue;
    for (int i = 0; i < n; i++)
    {
      Collider hit = AttachHits[i];
      float dist = Vector3.Distance(from, hit.bounds.center);
      if (dist >= bestDist)
      {
        continue;
      }
      Piece piece = hit.GetComponentInParent<Piece>();
      if (piece != null && !piece.m_noVines)
      {
        best = hit;
        bestDist = dist;
      }
    }
    if (best == null)
    {
      return false;
    }
    // The start height is moved inside the chosen collider's vertical bounds, 0.01 m from its
    // bottom or top, so the ray aims sideways at it. Example: bounds from 2 to 5 m and a plant at
    // 0.3 m start the ray at 2.01 m.
    if (from.y < best.bounds.min.y)
    {
      from.y = best.bounds.min.y + 0.01f;
    }
    if (from.y > best.bounds.max.y)
    {
      from.y = best.bounds.max.y - 0.01f;
    }
    Vector3 target = best.ClosestPoint(from);
    // The 50 m ray passes if it hits any piece collider without an attached rigidbody, which need
    // not be the chosen one.
    return Physics.Raycast(from, target - from, out RaycastHit cling, 50f, _plantPieceMask) &&
      cling.collider && !cling.collider.attachedRigidbody;
  }

  /// <summary>
  /// Casts one ray per Dirs entry; none points downward, so a floor never adds cover. Each ray
  /// starts minDistance along its unnormalized direction, so diagonals start farther out (0.5 × √3
  /// ≈ 0.87 m for (1,1,1)), and lengths are measured from that start. Cover is hits over 17, e.g.
  /// 12 hits give 0.71.
  /// </summary>
  private static Rays Cast(Vector3 point, float minDistance, bool blockedIsGood)
  {
    Rays rays = new() { Point = point, MinDistance = minDistance, BlockedIsGood = blockedIsGood };
    for (int i = 0; i < Dirs.Length; i++)
    {
      Vector3 dir = Dirs[i];
      bool hit = Physics.Raycast(point + dir * minDistance, dir, out RaycastHit h, RayDistance - minDistance, _coverMask);
      rays.Hit[i] = hit;
      rays.Length[i] = hit ? h.distance : RayDistance - minDistance;
      if (hit)
      {
        rays.Blocked++;
      }
    }
    rays.Cover = (float)rays.Blocked / Dirs.Length;
    return rays;
  }

  /// <summary>
  /// Names a collider by its piece, else as terrain when it sits under a Heightmap, else by its
  /// root object's prefab name.
  /// </summary>
  private static string What(Collider c)
  {
    Piece piece = c.GetComponentInParent<Piece>();
    if (piece != null)
    {
      return Localization.instance.Localize(piece.m_name);
    }
    return c.GetComponentInParent<Heightmap>() != null ? Lang.T("terrain", "terreno") : Utils.GetPrefabName(c.transform.root.gameObject);
  }

  /// <summary>
  /// Rounds to a whole percent: 0.706 gives 71%.
  /// </summary>
  internal static string Percent(float v) => Mathf.RoundToInt(v * 100f) + "%";
  /// <summary>
  /// Shows the percentage with the raw count, e.g. 71% (12/17).
  /// </summary>
  private static string CoverText(Rays r) => Percent(r.Cover) + " (" + r.Blocked + "/" + Dirs.Length + ")";
  private static string YesNo(bool b) => b ? Lang.T("yes", "sí") : Lang.T("no", "no");
  /// <summary>
  /// Each text pair has one empty side, which puts the word before the plant's name in English and
  /// after it in Spanish.
  /// </summary>
  private static string Healthy(string plant) => Lang.T("healthy ", "") + plant + Lang.T("", " sana");
  /// <summary>
  /// Up to two decimals with a dot whatever the locale: 0.8 stays 0.8 and 3.456 gives 3.46.
  /// </summary>
  private static string N(float v) => v.ToString("0.##", CultureInfo.InvariantCulture);
}
