/*
 * Lets the player inspect and keep track of pieces. A key press on the hovered piece evaluates it
 * through Checks, starts watching it, and draws its reports as world-space lines and rings plus an
 * on-screen label. Update drives everything each frame: it handles the key, expires the drawing,
 * and every PollInterval seconds redraws the shown piece and polls all watches. Watching and
 * showing are separate states, so the rays can vanish while watching goes on, and only the most
 * recently pressed piece is drawn. Changes are found by comparing compact signatures of each
 * report, so changing live readouts alone never trigger a message.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace CoverRays;

internal class CoverOverlay : MonoBehaviour
{
  private const float RayWidth = 0.035f;
  private const int RingSegments = 32;

  /// <summary>
  /// Colours for a passing (green) or failing (red) ray or ring, both slightly translucent.
  /// </summary>
  private static readonly Color Good = new(0.2f, 1f, 0.3f, 0.9f);
  private static readonly Color Bad = new(1f, 0.2f, 0.2f, 0.9f);

  /// <summary>
  /// Bound once through AccessTools to the Player method named TakeInput, whatever its access
  /// level, so a key press is only acted on when that method returns true.
  /// </summary>
  private static readonly Func<Player, bool> TakeInput =
    AccessTools.MethodDelegate<Func<Player, bool>>(AccessTools.Method(typeof(Player), "TakeInput"));

  // Watched pieces — any number of them: pressing the rays key on one watches it.
  private sealed class Watch
  {
    public ZNetView Target;
    public string Name;
    /// <summary>
    /// Signatures[j] and Last[j] line up with the j-th report that Checks.Evaluate returns for
    /// Target. Name is captured when watching starts, so messages can still name the piece after it
    /// is destroyed.
    /// </summary>
    public List<string> Signatures;
    public List<Checks.Report> Last;
  }
  private readonly List<Watch> _watched = new();

  // The one piece whose report is currently drawn on screen
  private ZNetView _shown;
  private string _shownName;
  private List<Checks.Report> _shownReports;
  /// <summary>
  /// Time.time at which the drawing expires; ignored when RayDuration is 0.
  /// </summary>
  private float _showUntil;
  /// <summary>
  /// One shared throttle for both the redraw and the poll.
  /// </summary>
  private float _nextPoll;

  /// <summary>
  /// Pooled lines reused by position: entry i is always the i-th ray, segment or ring that Draw
  /// emits.
  /// </summary>
  private readonly List<LineRenderer> _lines = new();
  private Material _material;

  private GUIStyle _style;

  private void Update()
  {
    var player = Player.m_localPlayer;
    // Unity's bool conversion also treats a destroyed player as absent; the drawing and every
    // watch are dropped along with it.
    if (!player)
    {
      if (_shownReports != null) Hide();

      _watched.Clear();
      return;
    }

    var key = Plugin.Key.Value;
    // KeyCode.None disables the key entirely, and a press is also ignored while TakeInput refuses
    // input.
    if (key != KeyCode.None && ZInput.GetKeyDown(key, false) && TakeInput(player))
      OnPress(Checks.TargetOf(player.GetHoverObject()));

    // The shown rays expire, but the watches keep working anyway
    if (_shownReports != null)
    {
      // Hides when the shown piece was destroyed, or when a positive duration has run out. Hide
      // clears _shown, so redrawing stops while the polling of watches continues.
      if (!_shown || (Plugin.RayDuration.Value > 0f && Time.time >= _showUntil)) Hide();
    }

    // Reads as (nothing shown and nothing watched) or (poll time not yet reached), because &&
    // binds tighter than ||.
    if (!_shown && _watched.Count == 0 || Time.time < _nextPoll) return;

    _nextPoll = Time.time + Plugin.PollInterval.Value;
    // Redraw may itself hide the drawing when the piece no longer yields any reports.
    if (_shown) Redraw();

    Poll();
  }

  // Show the rays of the hovered piece and watch it; pressing the key again on it stops it
  private void OnPress(ZNetView target)
  {
    var reports = Checks.Evaluate(target);
    // A piece with no reports makes the press close any open drawing, or else explain what can be
    // aimed at.
    if (reports.Count == 0)
    {
      if (_shownReports != null) Hide();
      else
        Message(Lang.T(
          "CoverRays: aim at a fire, fermenter, bed, station, smelter, windmill, beehive, wisp lure, plant or egg",
          "CoverRays: apunta a un fuego, fermentador, cama, estación de trabajo, fundición, molino, colmena, " +
          "señuelo de wisps, planta o huevo"));

      return;
    }

    var name = Checks.NameOf(target);
    // A second press on a watched piece toggles it off; the match is by ZNetView reference.
    var index = _watched.FindIndex(w => w.Target == target);
    if (index >= 0)
    {
      _watched.RemoveAt(index);
      if (_shown == target) Hide();

      Message(name + Lang.T(": no longer watched", ": ya no se vigila"));
      return;
    }

    // Signatures start from the press-time reports, so Poll only reports changes made after this
    // moment. Reports with states A and B give the message "watching (A; B)".
    var signatures = new List<string>();
    var states = new System.Text.StringBuilder();
    foreach (var r in reports)
    {
      signatures.Add(Signature(r));

      if (states.Length > 0) states.Append("; ");

      states.Append(r.State);
    }

    _watched.Add(new Watch { Target = target, Name = name, Signatures = signatures, Last = reports });
    Message(name + Lang.T(": watching (", ": vigilando (") + states + ")");

    // The newly pressed piece replaces whatever was shown; Draw reuses the existing lines.
    _shown = target;
    _shownName = name;
    _showUntil = Time.time + Plugin.RayDuration.Value;
    Draw(reports);
  }

  // Re-evaluate every watched piece and report only what changed; forget the ones that are gone
  private void Poll()
  {
    // Walks backwards so that RemoveAt never shifts entries that have not been visited yet.
    for (var i = _watched.Count - 1; i >= 0; i--)
    {
      var watch = _watched[i];
      // True once the ZNetView has been destroyed.
      if (!watch.Target)
      {
        _watched.RemoveAt(i);
        Message(watch.Name + Lang.T(": gone or unloaded, no longer watched",
          ": ya no está o se descargó, ya no se vigila"));
        continue;
      }

      var reports = Checks.Evaluate(watch.Target);
      // The comparison is index by index, so a different number of reports is skipped; the stored
      // Signatures and Last stay unchanged until the count matches again.
      if (reports.Count != watch.Signatures.Count) continue;

      for (var j = 0; j < reports.Count; j++)
      {
        var signature = Signature(reports[j]);
        if (signature == watch.Signatures[j]) continue;

        // Several covers on one piece? Say which one the news is about
        Message(watch.Name + (reports.Count > 1 ? " (" + reports[j].Kind + ")" : "") + ": " + reports[j].State +
                Changes(watch.Last[j], reports[j]));
        // Only the changed index is updated. Last is replaced as a whole below, so the next
        // Changes call compares against this poll.
        watch.Signatures[j] = signature;
      }

      watch.Last = reports;
    }
  }

  // The state words plus every checked condition (key + pass/fail), but not the live readouts
  private static string Signature(Checks.Report report)
  {
    // A state S with a passing condition, a failing one and an info condition whose Key is k gives
    // "S|1|0|k". Conditions with neither Ok nor Key add nothing, and Value never enters the
    // signature.
    var sb = new System.Text.StringBuilder(report.State);
    foreach (var c in report.Conds)
      if (c.Ok != null || c.Key != null)
        sb.Append('|').Append(c.Ok != null ? c.Ok.Value ? "1" : "0" : c.Key);

    return sb.ToString();
  }

  // Which conditions flipped or otherwise changed between two reports
  private static string Changes(Checks.Report before, Checks.Report now)
  {
    var sb = new System.Text.StringBuilder();
    // Walks only the length the two lists share, so conditions present in just one report are not
    // described.
    for (var i = 0; i < now.Conds.Count && i < before.Conds.Count; i++)
    {
      var old = before.Conds[i];
      var current = now.Conds[i];
      if (current.Ok == old.Ok && current.Key == old.Key) continue;

      // A pass becomes "ok", a failure "FAILING", and an info condition whose Key changed "now";
      // for example "; N FAILING (v)".
      sb.Append("; ").Append(current.Name).Append(' ')
        .Append(current.Ok != null ? current.Ok.Value ? "ok" : Lang.T("FAILING", "FALLA") : Lang.T("now", "ahora"));
      if (!string.IsNullOrEmpty(current.Value)) sb.Append(" (").Append(current.Value).Append(')');
    }

    return sb.ToString();
  }

  // Recompute the shown piece and move the lines to where the player went
  private void Redraw()
  {
    var reports = Checks.Evaluate(_shown);
    if (reports.Count == 0)
    {
      Hide();
      return;
    }

    Draw(reports);
  }

  // Draw every report; reused lines keep the same order between redraws
  private void Draw(List<Checks.Report> reports)
  {
    // Stored before drawing so that OnGUI labels the same reports the lines show.
    _shownReports = reports;
    var count = 0;
    foreach (var report in reports)
    {
      if (report.Rays != null)
        for (var i = 0; i < Checks.Dirs.Length; i++)
        {
          var dir = Checks.Dirs[i];
          // The ray starts MinDistance out along dir (scaled by dir's own length) and extends
          // Length[i] along the unit direction.
          var start = report.Rays.Point + dir * report.Rays.MinDistance;
          // Green when whether the ray hit matches BlockedIsGood: a hit is good where blocking is
          // wanted, and a miss is good where an open path is wanted.
          Segment(count++, start, start + dir.normalized * report.Rays.Length[i], report.Rays.Hit[i] == report.Rays.BlockedIsGood);
        }

      foreach (var (a, b, good) in report.Segments) Segment(count++, a, b, good);

      foreach (var (center, radius, good) in report.Rings) Ring(count++, center, radius, good);
    }

    // Lines beyond this draw's count are left over from an earlier, larger report and are
    // destroyed from the end.
    while (_lines.Count > count)
    {
      Destroy(_lines[_lines.Count - 1].gameObject);
      _lines.RemoveAt(_lines.Count - 1);
    }
  }

  private void Segment(int index, Vector3 a, Vector3 b, bool good)
  {
    var line = LineAt(index, false, 2);
    line.SetPosition(0, a);
    line.SetPosition(1, b);
    Paint(line, good);
  }

  // A circle around a point, drawn slightly above it
  private void Ring(int index, Vector3 center, float radius, bool good)
  {
    // 32 points give an angle step of 2π/32 ≈ 0.196 rad, and the loop flag joins the last point
    // back to the first.
    var line = LineAt(index, true, RingSegments);
    for (var i = 0; i < RingSegments; i++)
    {
      var angle = i * Mathf.PI * 2f / RingSegments;
      line.SetPosition(i, center + new Vector3(Mathf.Cos(angle) * radius, 0.05f, Mathf.Sin(angle) * radius));
    }

    Paint(line, good);
  }

  private static void Paint(LineRenderer line, bool good)
  {
    var color = good ? Good : Bad;
    line.startColor = color;
    line.endColor = color;
  }

  private LineRenderer LineAt(int index, bool loop, int points)
  {
    while (_lines.Count <= index) _lines.Add(NewLine());

    var line = _lines[index];
    line.loop = loop;
    line.positionCount = points;
    return line;
  }

  /// <summary>
  /// Destroys the lines rather than hiding them, so Draw rebuilds from an empty pool; watches are
  /// untouched.
  /// </summary>
  private void Hide()
  {
    foreach (var line in _lines)
      if (line)
        Destroy(line.gameObject);

    _lines.Clear();
    _shown = null;
    _shownReports = null;
  }

  private void OnGUI()
  {
    if (!_shown || _shownReports == null) return;

    var cam = Utils.GetMainCamera();
    if (!cam) return;

    // Built lazily here because GUI.skin is only usable inside OnGUI.
    _style ??= new GUIStyle(GUI.skin.box)
    {
      richText = true,
      alignment = TextAnchor.UpperLeft,
      fontSize = 14,
      wordWrap = false
    };

    foreach (var report in _shownReports)
    {
      var screen = cam.WorldToScreenPoint(report.LabelPoint + Vector3.up * 0.4f);
      // A non-positive z means the label point is behind the camera.
      if (screen.z <= 0f) continue;

      var text = $"<b>{_shownName}</b> ({report.Kind})\n{Lang.T("State: ", "Estado: ")}" + Colored(report.Ok, report.State);
      foreach (var c in report.Conds)
        text += "\n" + (c.Ok == null ? "<color=#aaaaaa>info</color>" : Colored(c.Ok.Value, c.Ok.Value ? "OK  " : "FAIL")) +
                "  " + c.Name + (string.IsNullOrEmpty(c.Value) ? "" : ": " + c.Value);

      GUIContent content = new(text);
      var size = _style.CalcSize(content);
      // Screen y grows upward while GUI y grows downward, hence Screen.height - screen.y. The box
      // is centred horizontally with its bottom edge at the projected point.
      GUI.Box(new Rect(screen.x - size.x / 2f, Screen.height - screen.y - size.y, size.x, size.y), content, _style);
    }
  }

  private static string Colored(bool ok, string text) => "<color=" + (ok ? "#55ff66" : "#ff5555") + ">" + text + "</color>";

  private LineRenderer NewLine()
  {
    // One material is shared by all lines, created on first need and destroyed in OnDestroy.
    // Always-pass depth test, no depth writes, no culling and the overlay queue make lines visible
    // through walls; each property is set only if the shader has it.
    if (!_material)
    {
      var shader = Shader.Find("Sprites/Default") ?? Shader.Find("UI/Default");
      _material = new Material(shader);
      if (_material.HasProperty("_ZTest")) _material.SetInt("_ZTest", (int)UnityEngine.Rendering.CompareFunction.Always);

      if (_material.HasProperty("_ZWrite")) _material.SetInt("_ZWrite", 0);

      if (_material.HasProperty("_Cull")) _material.SetInt("_Cull", (int)UnityEngine.Rendering.CullMode.Off);

      _material.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Overlay;
    }

    var obj = new GameObject("CoverRays_Line");
    var line = obj.AddComponent<LineRenderer>();
    line.sharedMaterial = _material;
    line.useWorldSpace = true;
    line.widthMultiplier = RayWidth;
    line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
    line.receiveShadows = false;
    return line;
  }

  // Local on-screen message (nobody else sees it)
  private static void Message(string text)
  {
    // Skipped when there is no HUD instance.
    if (MessageHud.instance)
      MessageHud.instance.ShowMessage(Plugin.MessageType.Value, text);
  }

  private void OnDestroy()
  {
    // Lines and material are created at runtime and are not part of any scene, so they are
    // destroyed here explicitly.
    Hide();
    if (_material) Destroy(_material);
  }
}
