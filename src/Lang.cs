/*
 * Supplies the mod's texts in English or Spanish and turns game enums into display names. Own
 * strings are chosen by comparing the selected language with "Spanish", so English is used
 * whenever Localization is absent. Biome names go through the game's localization, while comfort
 * groups and plant statuses use fixed text pairs, with the enum name as the fallback for any value
 * not listed.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CoverRays;

// The mod's texts in English or Spanish, following the game's selected language
// Our own texts have to be told twice: the game only knows the $keys of the texts that come from the game
internal static class Lang
{
  // The text of our own, for the language that is currently used
  internal static string T(string en, string es) => Localization.instance?.GetSelectedLanguage() == "Spanish" ? es : en;

  // A biome readout in the game's own words, one localized name per flag
  internal static string Biome(Heightmap.Biome biomes)
  {
    // One entry per single biome flag that is set, in enum order.
    List<string> names = new();
    foreach (Heightmap.Biome biome in Enum.GetValues(typeof(Heightmap.Biome)))
      switch (biome)
      {
        // none and the combinations of several biomes have no text of their own
        case Heightmap.Biome.None:
        case Heightmap.Biome.All:
        case Heightmap.Biome.All & ~Heightmap.Biome.Ocean:
          break;

        default:
          // The flag must be wholly contained in biomes to be listed.
          if ((biomes & biome) != biome)
            break;

          // A biome the game has no text for is shown with its own name
          var name = Localization.instance?.Localize("$biome_" + biome.ToString().ToLower());
          // A null or empty result, or one beginning with '[', counts as having no text.
          names.Add(string.IsNullOrEmpty(name) || name[0] == '[' ? biome.ToString() : name);
          break;
      }

    // With no matching single flag, as for None, the raw enum text is returned instead of an empty
    // string.
    return names.Count == 0 ? biomes.ToString() : string.Join(", ", names);
  }

  // A decoration's comfort group, in the selected language
  internal static string ComfortGroup(Piece.ComfortGroup group) => group switch
  {
    Piece.ComfortGroup.Fire => T("Fire", "Fuego"),
    Piece.ComfortGroup.Bed => T("Bed", "Cama"),
    Piece.ComfortGroup.Banner => T("Banner", "Estandarte"),
    Piece.ComfortGroup.Chair => T("Chair", "Silla"),
    Piece.ComfortGroup.Table => T("Table", "Mesa"),
    Piece.ComfortGroup.Carpet => T("Carpet", "Alfombra"),
    Piece.ComfortGroup.Displays => T("Display", "Exhibidor"),
    Piece.ComfortGroup.Decor => T("Decor", "Decoración"),
    Piece.ComfortGroup.Garland => T("Garland", "Guirnalda"),
    Piece.ComfortGroup.Lantern => T("Lantern", "Farol"),
    Piece.ComfortGroup.LeisureEquipment => T("Leisure", "Ocio"),
    _ => group.ToString()
  };

  // A plant's status, in the selected language
  internal static string PlantStatus(Plant.Status status) => status switch
  {
    Plant.Status.Healthy => T("Healthy", "Sana"),
    Plant.Status.Unaviable_NoSun => T("NoSun", "Sin sol"),
    Plant.Status.Unaviable_NoSpace => T("NoSpace", "Sin espacio"),
    Plant.Status.Unaviable_WrongBiome => T("WrongBiome", "Bioma incorrecto"),
    Plant.Status.Unaviable_NotCultivated => T("NotCultivated", "Sin cultivar"),
    Plant.Status.Unaviable_NoAttachPiece => T("NoAttachPiece", "Sin dónde trepar"),
    Plant.Status.Unaviable_TooWarm => T("TooHot", "Demasiado calor"),
    Plant.Status.Unaviable_TooCold => T("TooCold", "Demasiado frío"),
    _ => status.ToString()
  };
}
