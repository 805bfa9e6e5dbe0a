/*
 * Registers the add-on with BepInEx, binds its four settings from the config file, and attaches
 * the overlay component to the plugin's own GameObject. The settings are static entries that the
 * overlay reads afresh each frame, so edits to the values take effect without a restart. Awake
 * assigns them all before adding the component, which the null! initialisers rely on.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace CoverRays;

[BepInPlugin(Guid, Name, Version)]
public class Plugin : BaseUnityPlugin
{
  public const string Guid = "zenmeria.coverrays";
  public const string Name = "CoverRays";
  public const string Version = "1.0.0";

  internal static ConfigEntry<KeyCode> Key = null!;
  internal static ConfigEntry<float> RayDuration = null!;
  internal static ConfigEntry<float> PollInterval = null!;
  internal static ConfigEntry<MessageHud.MessageType> MessageType = null!;

  private void Awake()
  {
    Key = Config.Bind("General", "Key", KeyCode.F8,
      "Press while aiming at a fire, fermenter, bed, crafting station, smelter/kiln or beehive to show its " +
      "cover rays and watch it. Press again on a watched piece to stop watching it.");
    // Values are kept within 0–600 seconds; 0 disables expiry in CoverOverlay.Update.
    RayDuration = Config.Bind("General", "RayDuration", 20f,
      new ConfigDescription(
        "Seconds the rays and the label stay visible. 0 keeps them until you press the key again.",
        new AcceptableValueRange<float>(0f, 600f)));
    // The 0.5 s lower bound limits how often every watched piece and the shown drawing are
    // re-evaluated.
    PollInterval = Config.Bind("General", "PollInterval", 2f,
      new ConfigDescription(
        "Seconds between checks of watched pieces (and refreshes of the visible rays).",
        new AcceptableValueRange<float>(0.5f, 10f)));
    MessageType = Config.Bind("General", "MessageType", MessageHud.MessageType.TopLeft,
      "Where state-change messages appear: TopLeft or Center.");

    // Added last so the overlay's first Update already finds every entry bound.
    gameObject.AddComponent<CoverOverlay>();
  }
}
