/*
 * Jobs 2-7: the overlay as the player meets it, through the loaded plugin, key presses and frames.
 */
using System.Linq;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace CoverRays.Tests;

public class OverlayTests
{
  /// <summary>
  /// Every mill and fire in these tests sits at the origin or a few metres from it, so the cover
  /// rays of the mill and of any other piece start from fixed, known points.
  /// </summary>
  private static readonly Vector3 Origin = new(0f, 0f, 0f);

  // A fermenter brewing with a windmill on the same piece, under a roof with 3 posts: 12 of 17
  // rays blocked, which is good for the fermenter and bad for the windmill.
  private static GameObject Mill()
  {
    // Wind 0.6 is above the windmill's 0.5 minimum set below, so the windmill starts out turning
    // and the first press reports it as turning.
    EnvMan.instance.m_windIntensity = 0.6f;
    var mill = Host.Piece("mill", Origin);
    var fermenter = mill.AddComponent<Fermenter>();
    // The roof check point is 1 m above the piece and is reused as the propeller, so both
    // mechanisms cast their 17 rays from the same spot and see the same shelter.
    fermenter.m_roofCheckPoint = Host.Point(mill, Vector3.up);
    Host.Zdo(mill).Set(ZDOVars.s_content, 1);
    // A start time equal to the current network time means the brew has just begun, so the
    // fermenter reads fermenting rather than ready.
    Host.Zdo(mill).Set(ZDOVars.s_startTime, ZNet.instance.GetTime().Ticks);
    var windmill = mill.AddComponent<Windmill>();
    windmill.m_propeller = fermenter.m_roofCheckPoint;
    windmill.m_minWindSpeed = 0.5f;
    // The roof plus three posts block 9 + 3 = 12 of the 17 rays. That is 71% cover, which passes
    // the fermenter's 70% and leaves 5 open rays for the windmill.
    Host.Shelter(fermenter.m_roofCheckPoint.position, 3);
    return mill;
  }

  [Fact]
  public void KeyOnNothingToCheckGivesTheHintOrClosesTheDrawing()
  {
    using var host = new Host();
    var wall = Host.Piece("wall", Origin);

    host.Press(wall);
    Assert.StartsWith("CoverRays: aim at a fire, fermenter, bed", host.LastMessage);

    // Once the mill is watched and drawn, a press on the wall clears all lines and label boxes but
    // adds no message. Comparing the message count catches any extra hint.
    host.Press(Mill());
    var messages = host.Hud.m_messages.Count;
    host.Press(wall);
    Assert.Empty(host.Lines);
    Assert.Empty(GUI.Boxes);
    Assert.Equal(messages, host.Hud.m_messages.Count);
  }

  [Fact]
  public void KeyOnACheckablePieceWatchesItAndDrawsItsChecks()
  {
    using var host = new Host();
    host.Press(Mill());

    Assert.Equal("mill: watching (fermenting; turning)", host.LastMessage);
    // Two checks of 17 rays each give 34 lines. The 17 green ones match the 12 blocked rays that
    // are good for the fermenter plus the 5 open rays that are good for the windmill.
    Assert.Equal(34, host.Lines.Length);
    Assert.Equal(17, host.Green);
    Assert.Contains("<b>mill</b> (fermenter)\nState: <color=#55ff66>fermenting</color>", host.Label);
    Assert.Contains("cover >= 70%: 71% (12/17)", host.Label);
    Assert.Contains("<b>mill</b> (windmill)", host.Label);

    // A plant's checks are a segment to the sky and a ring around its growing space.
    var plant = Host.Piece("plant", new Vector3(20f, 0f, 0f));
    plant.AddComponent<Plant>().m_growRadius = 0.5f;
    host.Press(plant);
    // Ordered by point count, there is a 2-point open segment to the sky and a 32-point closed
    // ring for the grow radius. Both are green.
    Assert.Equal(new[] { (false, 2), (true, 32) }, host.Lines.Select(l => (l.loop, l.positionCount)).OrderBy(l => l.Item2));
    Assert.Equal(2, host.Green);
  }

  [Fact]
  public void KeyAgainOnAWatchedPieceStopsWatchingIt()
  {
    using var host = new Host();
    var mill = Mill();
    host.Press(mill);
    host.Press(mill);

    Assert.Equal("mill: no longer watched", host.LastMessage);
    Assert.Empty(host.Lines);
    // After the second press stops watching the mill, a wind drop and a frame past the poll
    // interval must not bring a stopped message.
    EnvMan.instance.m_windIntensity = 0f;
    host.Frame(3f);
    Assert.Equal("mill: no longer watched", host.LastMessage);
  }

  [Fact]
  public void EachPollSaysWhatChangedOnEveryWatchedPiece()
  {
    using var host = new Host();
    var fire = Host.Fire(new Vector3(10f, 0f, 0f), 3f);
    host.Press(fire);
    host.Press(Mill());
    var messages = host.Hud.m_messages.Count;

    // The brew's percentage alone is a readout.
    ZNet.instance.m_netTime += 60;
    // Network time moves on 60 s, which changes only the brew's progress. One poll later the
    // message count is unchanged.
    host.Frame(3f);
    Assert.Equal(messages, host.Hud.m_messages.Count);

    Host.Zdo(fire).Set(ZDOVars.s_fuel, 0f);
    EnvMan.instance.m_windIntensity = 0.4f;
    host.Frame(3f);
    // Both changes show up in the same poll as one message per changed piece, each naming the new
    // state and its failing check.
    Assert.Equal(new[]
    {
      "mill (windmill): stopped: wind above 0.5; wind above 0.5 FAILING (wind 0.4 -> 0%)",
      "Campfire: out: fuel > 0; fuel > 0 FAILING (0/10)"
    }, host.Hud.m_messages.Skip(messages).Select(m => m.Text));
  }

  [Fact]
  public void ADestroyedWatchedPieceIsDropped()
  {
    using var host = new Host();
    var mill = Mill();
    host.Press(mill);

    Object.Destroy(mill);
    host.Frame(3f);
    Assert.Equal("mill: gone or unloaded, no longer watched", host.LastMessage);
    Assert.Empty(host.Lines);
    Assert.Empty(GUI.Boxes);
  }

  [Fact]
  public void TheDrawingExpiresAndFollowsThePiece()
  {
    using var host = new Host();
    var fire = Host.Fire(Origin, 3f);
    host.Press(fire);

    // At the next poll the rays start from where the piece is now.
    fire.transform.position = new Vector3(5f, 0f, 0f);
    // 2.5 s passes the 2 s poll interval that loading binds by default, so the lines are rebuilt
    // from the moved fire at x = 5.
    host.Frame(2.5f);
    Assert.Equal(5f, host.Lines[0].GetPosition(0).x);

    // Counting the press frame's 0.1 s, the lines are still there 19.6 s after the press and gone
    // by 20.6 s. The fire stays watched, because the later fuel drop is still reported.
    host.Frame(17f);
    Assert.NotEmpty(host.Lines);
    host.Frame(1f);
    Assert.Empty(host.Lines);
    Assert.Empty(GUI.Boxes);
    Host.Zdo(fire).Set(ZDOVars.s_fuel, 0f);
    host.Frame(3f);
    Assert.StartsWith("Campfire: out", host.LastMessage);
  }

  [Fact]
  public void ARayDurationOfZeroKeepsTheDrawing()
  {
    using var host = new Host("[General]\nRayDuration = 0\n");
    host.Press(Host.Fire(Origin, 3f));
    // 700 s is past the 600 s cap that loading enforces, yet with a duration of 0 the lines stay.
    host.Frame(700f);
    Assert.NotEmpty(host.Lines);
  }

  [Fact]
  public void WithoutAPlayerEverythingIsDropped()
  {
    using var host = new Host();
    var fire = Host.Fire(Origin, 3f);
    host.Press(fire);

    // With the player gone, one frame clears the drawing and the watch list. After a new player
    // appears, the fuel drop brings no message, so the last message is still the one from the
    // press.
    Object.Destroy(host.Player.gameObject);
    host.Frame();
    Assert.Empty(host.Lines);
    Player.m_localPlayer = new GameObject("Player").AddComponent<Player>();
    Host.Zdo(fire).Set(ZDOVars.s_fuel, 0f);
    host.Frame(3f);
    Assert.Equal("Campfire: watching (OK)", host.LastMessage);
  }

  [Theory]
  [InlineData("", true)]
  [InlineData("Key = None", false)]
  public void TheKeyIsIgnoredWhileInputIsRefusedOrWhenItIsNone(string key, bool inMenu)
  {
    // The first case keeps the default key while the player is in a menu. The second sets the key
    // to None while input is allowed. In both the press must produce no message at all.
    using var host = new Host("[General]\n" + key + "\n");
    host.Player.m_inMenu = inMenu;
    host.Press(Host.Fire(Origin, 3f));
    Assert.Empty(host.Hud.m_messages);
  }

  [Fact]
  public void MessageTypePicksWhereMessagesGo()
  {
    using var host = new Host("[General]\nMessageType = Center\n");
    host.Press(Host.Fire(Origin, 3f));
    Assert.Equal(MessageHud.MessageType.Center, host.Hud.m_messages.Single().Type);
  }
}
