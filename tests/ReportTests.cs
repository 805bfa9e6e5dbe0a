/*
 * Jobs 8-18: each mechanism's report, read in the label after a key press on the loaded plugin,
 * then the rules it rests on, on more pieces of the same kind, each far enough from the others
 * (100 m) that their rays don't meet.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace CoverRays.Tests;

public class ReportTests
{
  /// <summary>
  /// Pieces stand 100 m apart along x, so one piece's rays, shelter boxes and effect areas never
  /// reach another.
  /// </summary>
  private static Vector3 At(int i) => new(100f * i, 0f, 0f);

  // A fermenter whose roof check point is 1 m up, sheltered by a roof and walls posts, or in the
  // open when walls is negative; something went in ten minutes ago.
  private static GameObject Barrel(int i, int walls, int content = 1)
  {
    var piece = Host.Piece("barrel", At(i));
    var point = piece.AddComponent<Fermenter>().m_roofCheckPoint = Host.Point(piece, Vector3.up);
    // A negative walls count leaves the barrel without any shelter, which gives the no-roof state.
    if (walls >= 0) Host.Shelter(point.position, walls);
    Host.Zdo(piece).Set(ZDOVars.s_content, content);
    // The brew started 600 s before the network time. Against the 40 min duration the report
    // shows, that is 10 / 40 = 25%.
    Host.Zdo(piece).Set(ZDOVars.s_startTime, ZNet.instance.GetTime().Ticks - 600 * System.TimeSpan.TicksPerSecond);
    return piece;
  }

  [Fact]
  public void FermenterReport()
  {
    using var host = new Host();
    host.Press(Barrel(0, 3));
    Assert.Contains("State: fermenting\nOK    under roof: yes\nOK    cover >= 70%: 71% (12/17)\ninfo  fermentation: 25% of 40 min", host.Text);
  }

  [Fact]
  public void FermenterRestartsWhenExposedWhileFermentingOnly()
  {
    using var host = new Host();
    // Two posts block 11/17 = 65%, under 70%, so the state is exposed. No shelter at all gives no
    // roof.
    Assert.Equal("fermentation restarts: exposed", Host.Report(Barrel(0, 2)).State);
    Assert.Equal("fermentation restarts: no roof", Host.Report(Barrel(1, -1)).State);
    // With content 0 the state is empty even in the open, so a restart is reported only while
    // something ferments.
    Assert.Equal("empty", Host.Report(Barrel(2, -1, 0)).State);
    var ready = Barrel(3, -1);
    // A 60 s duration is shorter than the 600 s elapsed, so the barrel reads ready even though it
    // stands in the open.
    ready.GetComponent<Fermenter>().m_fermentationDuration = 60f;
    Assert.Equal("ready", Host.Report(ready).State);
  }

  private static GameObject Station(int i, bool fire)
  {
    var piece = Host.Piece("workbench", At(i));
    var station = piece.AddComponent<CraftingStation>();
    station.m_craftRequireRoof = station.m_craftRequireFire = true;
    station.m_roofCheckPoint = Host.Point(piece, Vector3.up);
    Host.Shelter(station.m_roofCheckPoint.position, 3);
    // A burning area of radius 3 at the piece's own position provides the fire the station
    // requires. Passing false leaves the area out, so that check fails.
    if (fire) Host.Area(At(i), EffectArea.Type.Burning).m_radius = 3f;
    return piece;
  }

  [Fact]
  public void CraftingStationReport()
  {
    using var host = new Host();
    // The no-cost cheat only adds an info row; the roof, cover and fire checks are still evaluated
    // and shown as OK.
    host.Player.m_noPlacementCost = true;
    host.Press(Station(0, true));
    Assert.Contains("State: usable\nOK    under roof: yes\nOK    cover >= 70%: 71% (12/17)\nOK    fire nearby: yes\n" +
                    "info  no-cost cheat: on: the game skips these checks", host.Text);
    Assert.Equal("not usable: fire nearby", Host.Report(Station(1, false)).State);
  }

  // A bed whose spawn point is 0.5 m up, the player's current one, at night, by a fire's heat.
  private static GameObject Bed(int i, int walls)
  {
    var piece = Host.Piece("bed", At(i));
    var spawn = piece.AddComponent<Bed>().m_spawnPoint = Host.Point(piece, new Vector3(0f, 0.5f, 0f));
    Host.Shelter(spawn.position, walls);
    // The bed's owner is set to the local profile's ID, and the profile's spawn point to this
    // bed's spawn point, so the current spawn bed check passes until the owner is replaced.
    Host.Zdo(piece).Set(ZDOVars.s_owner, Game.instance.GetPlayerProfile().GetPlayerID());
    Game.instance.m_playerProfile.m_customSpawnPoint = spawn.position;
    // A heat area at the bed and night time make the fire-heat and sleeping-time checks pass.
    Host.Area(At(i), EffectArea.Type.Heat);
    EnvMan.instance.m_daylight = false;
    return piece;
  }

  private static Piece Comfort(string name, Piece.ComfortGroup group, int comfort, Vector3 at, float fuel = -1f)
  {
    // Fuel of zero or more builds a campfire holding that much fuel, so the piece can be lit or
    // out. The default of -1 builds a plain piece.
    var piece = (fuel >= 0f ? Host.Fire(at, fuel) : Host.Piece(name, at)).GetComponent<Piece>();
    piece.m_name = name;
    piece.m_comfortGroup = group;
    piece.m_comfort = comfort;
    return piece;
  }

  [Fact]
  public void BedReportWithItsComfortRows()
  {
    using var host = new Host();
    // The roof and five posts block 14/17 = 82%, just above the bed's 80%.
    var bed = Bed(0, 5);
    var p = bed.GetComponent<Bed>().GetSpawnPoint();
    // The expected comfort is 3. The 2-point campfire at 3 m and the chair at 4 m count. The torch
    // at 5 m is in the same Fire group and is covered by the campfire. The chairs at 6 and 8 m are
    // duplicates. The unlit brazier gives 0, and the table at 12.5 m is out of range.
    Comfort("campfire", Piece.ComfortGroup.Fire, 2, p + new Vector3(3f, 0f, 0f), 3f);
    Comfort("torch", Piece.ComfortGroup.Fire, 1, p + new Vector3(0f, 0f, 5f), 0f);
    Comfort("brazier", Piece.ComfortGroup.None, 1, p + new Vector3(-5f, 0f, 0f), 0f);
    foreach (var d in new[] { 4f, 6f, 8f }) Comfort("chair", Piece.ComfortGroup.Chair, 1, p + new Vector3(0f, 0f, -d));
    Comfort("table", Piece.ComfortGroup.Table, 1, p + new Vector3(12.5f, 0f, 0f));

    host.Press(bed);
    Assert.Contains("State: can sleep\nOK    under roof: yes\nOK    cover >= 80%: 82% (14/17)\n" +
                    "OK    sleep: your current spawn bed: yes\nOK    sleep: sleeping time: yes\n" +
                    "OK    sleep: no enemies sensing you: none\nOK    sleep: fire heat at the bed: yes\n" +
                    "OK    sleep: you are dry: dry\ninfo  comfort: 3\n" +
                    "info    +2 campfire (Fire): counts, 3 m\ninfo    +1 chair (Chair): counts, 4 m\n" +
                    "info    torch (Fire): covered by campfire (Fire), 5 m\ninfo    chair (Chair) x2: duplicate, counts once, 6 m\n" +
                    "info    brazier: off: gives 0 until lit or active, 5 m\ninfo    +1 table (Table): out of range by 2.5 m, 12.5 m", host.Text);
    Assert.Equal(17, host.Green);
  }

  [Fact]
  public void BedStateNamesShelterFirstThenTheFirstSleepCheck()
  {
    using var host = new Host();
    // Four posts block 13/17 = 76%, under 80%, so the state is too exposed and comfort reads 0 no
    // matter which pieces are near.
    var exposed = Host.Report(Bed(0, 4));
    Assert.Equal("too exposed", exposed.State);
    Assert.Equal("comfort: 0 (no shelter: pieces don't count)", exposed.Conds.Select(c => c.Name + ": " + c.Value).First(c => c.StartsWith("comfort")));
    Assert.Equal("  comfort pieces: none within 14 m", exposed.Conds.Select(c => c.Name + ": " + c.Value).Last());

    var sheltered = Bed(1, 5);
    // The wet effect makes the dry check the first failing sleep check. Turning daylight on then
    // makes the sleeping-time check fail, and as the earlier check it names the state instead.
    host.Player.GetSEMan().m_statusEffects.Add(SEMan.s_statusEffectWet);
    Assert.Equal("spawn ok, can't sleep: you are dry", Host.Report(sheltered).State);
    EnvMan.instance.m_daylight = true;
    Assert.Equal("spawn ok, can't sleep: sleeping time", Host.Report(sheltered).State);
    Host.Zdo(sheltered).Set(ZDOVars.s_owner, 7L);
    Host.Zdo(sheltered).Set(ZDOVars.s_ownerName, "Astrid");
    // Conds[2] is the spawn bed row. Once the owner ID differs from the player's, it shows the
    // stored owner name.
    Assert.Equal("owned by Astrid", Host.Report(sheltered).Conds[2].Value);
  }

  [Fact]
  public void FireReport()
  {
    using var host = new Host();
    var fire = Host.Fire(At(0), 3f);
    // The check point is 0.5 m above the fire, matching the cover check offset that Host.Fire
    // sets.
    var check = At(0) + new Vector3(0f, 0.5f, 0f);
    Host.Shelter(check, 3);
    var smoke = fire.GetComponent<Fireplace>().m_smokeSpawner = new GameObject("smoke").AddComponent<SmokeSpawner>();
    smoke.transform.position = check;
    fire.GetComponent<Fireplace>().m_checkWaterLevel = true;
    // Wind 0.9 is at or above 0.8, so the wind check passes only on the 12/17 cover. Wet weather
    // passes because of the roof.
    EnvMan.instance.m_windIntensity = 0.9f;
    EnvMan.instance.m_wet = true;

    host.Press(fire);
    Assert.Contains("State: OK\nOK    switched on: on\nOK    fuel > 0: 3/10\nOK    not buried in terrain: clear\n" +
                    "OK    nothing solid 0.5 m above: clear\nOK    smoke can escape: yes\nOK    not under water: dry\n" +
                    "OK    wind < 0.8 or cover >= 70%: wind 0.9, 71% (12/17)\nOK    dry weather or under roof: wet, roof yes", host.Text);

    // Smoke, something solid, terrain and water around the same fire.
    Host.Box(check + new Vector3(0f, 0.3f, 0f), new Vector3(0.2f, 0.2f, 0.2f));
    // Raising the terrain to 1 m buries the fire's base.
    Host.Ground(Heightmap.Biome.Meadows, 1f);
    new GameObject("pond").AddComponent<WaterVolume>().transform.position = new Vector3(0f, 2f, 0f);
    // The small box 0.3 m above the check point fails both the solid and the smoke checks, and the
    // water volume at 2 m fails the water check. With the raised terrain these are the only four
    // failing rows.
    Assert.Equal(new[] { "not buried in terrain: terrain 1 m above", "nothing solid 0.5 m above: box", "smoke can escape: blocked", "not under water: under water" },
      Host.Report(fire).Conds.Where(c => c.Ok == false).Select(c => c.Name + ": " + c.Value));
  }

  [Fact]
  public void FireStatesFromSwitchFuelAndWeather()
  {
    using var host = new Host();
    var off = Host.Fire(At(0), 3f);
    // A state of 0 reads off even though the fire still has fuel.
    Host.Zdo(off).Set(ZDOVars.s_state, 0);
    Assert.Equal("off", Host.Report(off).State);
    Assert.Equal("out: fuel > 0", Host.Report(Host.Fire(At(1), 0f)).State);

    // Storm wind in the open, then rain with wind calm: the first weather failure names the state.
    EnvMan.instance.m_windIntensity = 0.8f;
    EnvMan.instance.m_wet = true;
    var open = Host.Fire(At(2), 3f);
    open.GetComponent<Fireplace>().m_canTurnOff = true;
    // Wind 0.8 fails wind < 0.8 in the open, and this fire, which can turn off, reports going out
    // and is not OK.
    Assert.Equal(("going out in storm wind", false), (Host.Report(open).State, Host.Report(open).Ok));
    EnvMan.instance.m_windIntensity = 0.5f;
    open.GetComponent<Fireplace>().m_canTurnOff = false;
    // With the wind at 0.5 the wind check passes, so rain with no roof is the first weather
    // failure and names the state.
    Assert.Equal("low in rain, no roof", Host.Report(open).State);

    var torch = Host.Fire(At(3), 3f);
    // Without a low-flame object the fire gets no weather checks. Its last row says so, and the
    // report carries no rays.
    torch.GetComponent<Fireplace>().m_enabledObjectLow = null;
    var calm = Host.Report(torch);
    Assert.Equal(("OK", "weather: no effect on this fire"), (calm.State, calm.Conds.Select(c => c.Name + ": " + c.Value).Last()));
    Assert.Null(calm.Rays);
  }

  private static GameObject Smelter(int i, float wind)
  {
    // The wind is set for the whole scene, so each later call overrides it for every smelter built
    // before.
    EnvMan.instance.m_windIntensity = wind;
    var piece = Host.Piece("smelter", At(i));
    var smelter = piece.AddComponent<Smelter>();
    smelter.m_maxFuel = smelter.m_maxOre = 10;
    smelter.m_secPerProduct = 30f;
    smelter.m_requiresRoof = true;
    smelter.m_roofCheckPoint = Host.Point(piece, Vector3.up);
    // With zero walls the shelter is only the roof slab, which is enough for the under-roof check.
    Host.Shelter(smelter.m_roofCheckPoint.position, 0);
    smelter.m_smokeSpawner = piece.AddComponent<SmokeSpawner>();
    smelter.m_windmill = piece.AddComponent<Windmill>();
    smelter.m_windmill.m_minWindSpeed = 0.5f;
    // Fuel 4.5 appears as 5/10 in the report.
    Host.Zdo(piece).Set(ZDOVars.s_fuel, 4.5f);
    Host.Zdo(piece).Set(ZDOVars.s_queued, 3);
    return piece;
  }

  [Fact]
  public void SmelterAndKilnReports()
  {
    using var host = new Host();
    host.Press(Smelter(0, 1f));
    Assert.Contains("State: working\nOK    fuel > 0: 5/10\nOK    something queued: 3/10\nOK    under roof: yes\n" +
                    "OK    smoke can escape: yes\nOK    windmill turning: speed 100%", host.Text);

    // Wind 0.2 is below the windmill's 0.5 minimum, so the smelter is idle and the windmill check
    // names the state.
    Assert.Equal("idle: windmill turning", Host.Report(Smelter(1, 0.2f)).State);
    // This bare smelter has only an ore capacity. It idles on the empty queue, and its second row
    // is the product-time check.
    var kiln = Host.Piece("kiln", At(2)).AddComponent<Smelter>();
    kiln.m_maxOre = 10;
    Assert.Equal("idle: something queued", Host.Report(kiln.gameObject).State);
    Assert.Equal("has a product time", Host.Report(kiln.gameObject).Conds[1].Name);
  }

  private static GameObject Windmill(int i, int walls)
  {
    var piece = Host.Piece("windmill", At(i));
    var mill = piece.AddComponent<Windmill>();
    // The propeller is 3 m above the piece, and the shelter is built around it.
    mill.m_propeller = Host.Point(piece, new Vector3(0f, 3f, 0f));
    mill.m_minWindSpeed = 0.5f;
    if (walls >= 0) Host.Shelter(mill.m_propeller.position, walls);
    return piece;
  }

  [Fact]
  public void WindmillReport()
  {
    using var host = new Host();
    EnvMan.instance.m_windIntensity = 0.75f;
    host.Press(Windmill(0, 0));
    // Wind 0.75 gives 50%, which fits (0.75 - 0.5) / (1 - 0.5). The bare roof covers 9/17 = 53%,
    // leaving 8/17 = 47%, and 0.5 × 8/17 ≈ 23.5% shows as 24%.
    Assert.Contains("State: turning\nOK    wind above 0.5: wind 0.75 -> 50%\nOK    propeller not fully covered: 53% (9/17) -> 47%\n" +
                    "info  power: 24%", host.Text);
    // The 8 green lines are the 8 open rays.
    Assert.Equal(8, host.Green);

    // The roof and eight posts block all 17 rays, so the propeller is fully covered.
    Assert.Equal("stopped: propeller not fully covered", Host.Report(Windmill(1, 8)).State);
    EnvMan.instance.m_windIntensity = 0.5f;
    // At exactly 0.5 the wind check fails.
    Assert.Equal("stopped: wind above 0.5", Host.Report(Windmill(2, -1)).State);
  }

  private static GameObject Hive(int i, Heightmap.Biome needs)
  {
    var piece = Host.Piece("beehive", At(i));
    var hive = piece.AddComponent<Beehive>();
    hive.m_coverPoint = Host.Point(piece, Vector3.up);
    hive.m_biome = needs;
    // The hive wants cover under 25% at its cover point, 1 m up.
    hive.m_maxCover = 0.25f;
    hive.m_effectOnlyInDaylight = true;
    hive.m_maxHoney = 4;
    Host.Zdo(piece).Set(ZDOVars.s_level, 3);
    return piece;
  }

  [Fact]
  public void BeehiveReport()
  {
    using var host = new Host();
    Host.Ground(Heightmap.Biome.Meadows);
    // The hive needs Meadows or Plains and stands on Meadows. With no shelter the cover is 0/17.
    host.Press(Hive(0, Heightmap.Biome.Meadows | Heightmap.Biome.Plains));
    Assert.Contains("State: making honey\nOK    biome: Meadows\nOK    free space: cover < 25%: 0% (0/17)\n" +
                    "OK    daylight (bees awake; honey accrues anyway): day\ninfo  honey: 3/4", host.Text);

    var elsewhere = Host.Report(Hive(1, Heightmap.Biome.Swamp | Heightmap.Biome.Plains));
    // The biome row lists the biome found, then the biomes needed.
    Assert.Equal(("no honey: biome", "Meadows, needs Swamp, Plains"), (elsewhere.State, elsewhere.Conds[0].Value));
    var roofed = Hive(2, Heightmap.Biome.Meadows);
    // The roof alone covers 9/17 = 53%, which is not under 25%.
    Host.Shelter(roofed.GetComponent<Beehive>().m_coverPoint.position, 0);
    Assert.Equal("no honey: free space: cover < 25%", Host.Report(roofed).State);
    EnvMan.instance.m_daylight = false;
    // At night the hive still reads making honey, as the daylight row says honey accrues anyway.
    Assert.Equal("making honey", Host.Report(Hive(3, Heightmap.Biome.Meadows)).State);
  }

  private static GameObject Egg(int i, int stack)
  {
    var egg = new GameObject("egg");
    egg.transform.position = At(i);
    egg.AddComponent<ZNetView>();
    var item = egg.AddComponent<ItemDrop>().m_itemData;
    item.m_stack = stack;
    item.m_shared.m_name = "egg";
    var grow = egg.AddComponent<EggGrow>();
    grow.m_requireNearbyFire = grow.m_requireUnderRoof = true;
    // The egg needs 70% cover, so the roof and three posts (12/17 = 71%) pass.
    grow.m_requireCoverPercentige = 0.7f;
    grow.m_growTime = 1800f;
    Host.Shelter(At(i), 3);
    Host.Area(At(i) + new Vector3(1.2f, 0f, 0f), EffectArea.Type.Heat);
    return egg;
  }

  [Fact]
  public void EggReport()
  {
    using var host = new Host();
    var egg = Egg(0, 1);
    // The egg has been growing since net time 500 of the current 1000. Those 500 s of the 1800 s
    // grow time leave 1300 s.
    Host.Zdo(egg).Set(ZDOVars.s_growStart, 500f);
    host.Press(egg);
    Assert.Equal("egg: watching (warm)", host.LastMessage);
    Assert.Contains("State: warm\nOK    alone (stack of 1): stack 1\nOK    fire heat within 0.5 m: yes\nOK    under roof: yes\n" +
                    "OK    cover >= 70%: 71% (12/17)\ninfo  warming: hatches in 1300 s", host.Text);

    var pile = Host.Report(Egg(1, 2));
    // A stack of 2 fails the alone check, which names the cold state and makes the last row read
    // cold.
    Assert.Equal(("cold: alone (stack of 1)", "cold"), (pile.State, pile.Conds.Last().Value));
  }

  private static GameObject Lure(int i, int wisps)
  {
    var piece = Host.Piece("lure", At(i));
    var lure = piece.AddComponent<WispSpawner>();
    lure.m_coverPoint = lure.m_spawnPoint = Host.Point(piece, Vector3.up);
    lure.m_maxCover = 0.6f;
    lure.m_onlySpawnAtNight = true;
    lure.m_maxSpawned = 3;
    lure.m_maxSpawnedArea = 10f;
    // Wisps are 1 m apart along x and 2 m up, all inside the 10 m count radius.
    for (var w = 0; w < wisps; w++) new GameObject("wisp").AddComponent<LuredWisp>().transform.position = At(i) + new Vector3(w, 2f, 0f);
    return piece;
  }

  [Fact]
  public void WispLureReport()
  {
    using var host = new Host();
    EnvMan.instance.m_daylight = false;
    host.Press(Lure(0, 1));
    Assert.Contains("State: wisps are coming\nOK    free space: cover < 60%: 0% (0/17)\nOK    night: night\n" +
                    "OK    room for wisps: 1/3 within 10 m", host.Text);

    // Three wisps reach the limit of 3, so there is no room.
    Assert.Equal("no wisps: room for wisps", Host.Report(Lure(1, 3)).State);
    EnvMan.instance.m_daylight = true;
    // In daylight the night check fails.
    Assert.Equal("no wisps: night", Host.Report(Lure(2, 0)).State);
  }

  private static GameObject Plant(int i, string name = "carrot", float planted = 100f, Plant.Status status = global::Plant.Status.Healthy)
  {
    // Plants are non-solid pieces with a small collider, which other plants can detect as
    // neighbours.
    var piece = new GameObject(name) { layer = LayerMask.NameToLayer("piece_nonsolid") };
    piece.transform.position = At(i);
    piece.AddComponent<Collider>().size = new Vector3(0.2f, 0.2f, 0.2f);
    var plant = piece.AddComponent<Plant>();
    plant.m_name = name;
    // AshLands and Mountain are allowed biomes so that the heat and cold checks, not the biome
    // check, decide those cases.
    plant.m_biome = Heightmap.Biome.Meadows | Heightmap.Biome.AshLands | Heightmap.Biome.Mountain;
    plant.m_needCultivatedGround = true;
    plant.m_growRadius = 0.5f;
    plant.m_status = status;
    piece.AddComponent<ZNetView>();
    // The planting time is placed the given number of seconds before the current network time.
    Host.Zdo(piece).Set(ZDOVars.s_plantTime, ZNet.instance.GetTime().Ticks - (long)(planted * System.TimeSpan.TicksPerSecond));
    return piece;
  }

  [Fact]
  public void PlantReport()
  {
    using var host = new Host();
    // Cultivated Meadows ground makes the biome and ground checks pass.
    Host.Ground(Heightmap.Biome.Meadows).m_cultivated = true;
    host.Press(Plant(0));
    Assert.Contains("State: healthy\nOK    biome: Meadows\nOK    cultivated ground: yes\nOK    open sky above: yes\n" +
                    "OK    free space (0.5 m): yes\ninfo  game status (updated every 10 s): Healthy", host.Text);

    // Healthy neighbours and vines take the space; a withered neighbour doesn't.
    var crowded = Plant(1);
    // A healthy turnip 0.4 m away, inside the 0.5 m grow radius, fails free space and is named in
    // row 3.
    Plant(1, "turnip").transform.position = At(1) + new Vector3(0.4f, 0f, 0f);
    Assert.Equal(("not growing: free space (0.5 m)", "healthy turnip"), (Host.Report(crowded).State, Host.Report(crowded).Conds[3].Value));
    var spared = Plant(2);
    // A turnip that is not healthy at the same distance leaves the space free.
    Plant(2, "turnip", 100f, global::Plant.Status.Unaviable_NoSun).transform.position = At(2) + new Vector3(0.4f, 0f, 0f);
    Assert.Equal("healthy", Host.Report(spared).State);
    var vined = Plant(3);
    // A vine radius of 2 m reaches the vine's box 1.5 m away, so the vine fills the free-space
    // row.
    vined.GetComponent<Plant>().m_growRadiusVines = 2f;
    var vine = new GameObject("vine").AddComponent<Vine>();
    Host.Box(At(3) + new Vector3(1.5f, 0f, 0f), new Vector3(0.2f, 0.2f, 0.2f), "piece_nonsolid").transform.parent = vine.transform;
    Assert.Equal("vine", Host.Report(vined).Conds[3].Value);

    // A roof over a plant that was planted 5 s ago: listed, but it counts only after 10 s.
    var young = Plant(4, "carrot", 5f);
    // The box is centred 2 m up and is 0.2 m tall, so its underside is at +1.9 m. The plant is
    // only 5 s old, so the state stays healthy and the second-to-last row is just planted.
    Host.Box(At(4) + new Vector3(0f, 2f, 0f), new Vector3(1f, 0.2f, 1f));
    var report = Host.Report(young);
    Assert.Equal(("healthy", "open sky above: box at +1.9 m", "just planted"),
      (report.State, report.Conds.Where(c => c.Ok == false).Select(c => c.Name + ": " + c.Value).Single(), report.Conds[^2].Name));
  }

  [Fact]
  public void PlantNeedsAShieldInTheHeatAndTheColdAndAWallToClimb()
  {
    using var host = new Host();
    var ground = Host.Ground(Heightmap.Biome.AshLands);
    ground.m_cultivated = true;
    // AshLands ground fails the heat check without a shield.
    Assert.Equal("not growing: not too hot (AshLands needs a shield)", Host.Report(Plant(0)).State);
    ground.m_biome = Heightmap.Biome.Mountain;
    Assert.Equal("not growing: not too cold (needs a shield)", Host.Report(Plant(1)).State);
    // A shield generator at the plant's position clears the Mountain cold check.
    new GameObject("shield").AddComponent<ShieldGenerator>().transform.position = At(2);
    var climber = Plant(2);
    Assert.Equal("healthy", Host.Report(climber).State);

    // An attach distance of 2 m adds a climb check. The wall piece 1.5 m away satisfies it, and
    // m_noVines makes it fail again.
    climber.GetComponent<Plant>().m_attachDistance = 2f;
    Assert.Equal("not growing: wall to climb within 2 m", Host.Report(climber).State);
    var wall = Host.Piece("wall", At(2) + new Vector3(1.5f, 2f, 0f)).AddComponent<Collider>();
    wall.size = new Vector3(0.2f, 2f, 2f);
    Assert.Equal("healthy", Host.Report(climber).State);
    wall.GetComponent<Piece>().m_noVines = true;
    Assert.Equal("not growing: wall to climb within 2 m", Host.Report(climber).State);
  }

  [Fact]
  public void SpanishTextsAndTheGamesBiomeNames()
  {
    using var host = new Host();
    // With Spanish selected the texts come out in Spanish. Biome names use the game's words where
    // an entry exists, so Meadows becomes Prado, while Swamp and Plains stay as they are.
    Localization.instance.m_language = "Spanish";
    Localization.instance.m_words["biome_meadows"] = "Prado";
    Host.Ground(Heightmap.Biome.Swamp);
    host.Press(Hive(0, Heightmap.Biome.Meadows | Heightmap.Biome.Plains));

    Assert.Equal("beehive: vigilando (sin miel: bioma)", host.LastMessage);
    Assert.Contains("beehive (colmena)\nEstado: sin miel: bioma\nFAIL  bioma: Swamp, requiere Prado, Plains\n" +
                    "OK    espacio libre: cobertura < 25%: 0% (0/17)\nOK    luz de día (las abejas despiertan; la miel se acumula igual): día\n" +
                    "info  miel: 3/4", host.Text);
  }
}
