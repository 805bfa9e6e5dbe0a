/*
 * Job 1: the loader creates the plugin, which binds its four settings from the config file and
 * adds the overlay.
 */
using System.IO;
using UnityEngine;
using Xunit;

namespace CoverRays.Tests;

public class LoadingTests
{
  [Fact]
  public void LoadingBindsTheSettingsFromTheFileAndAddsTheOverlay()
  {
    using var host = new Host("[General]\nKey = F9\nRayDuration = 900\n");

    Assert.Equal(KeyCode.F9, Plugin.Key.Value);
    Assert.Equal(600f, Plugin.RayDuration.Value);
    Assert.Equal(2f, Plugin.PollInterval.Value);
    Assert.Equal(MessageHud.MessageType.TopLeft, Plugin.MessageType.Value);
    var file = File.ReadAllText(Host.ConfigPath);
    foreach (var entry in new[] { "Key = F9", "RayDuration = 600", "PollInterval = 2", "MessageType = TopLeft", "## Seconds between checks" })
      Assert.Contains(entry, file);
    Assert.NotNull(host.Plugin.GetComponent<CoverOverlay>());
  }
}
