/*
 * Holds shared literals: the spatial reference id for GPS coordinates, three folder names, and a
 * fixed list of default theme phrases. The list is built once when the class is first used. It is
 * handed out only through a read-only interface.
 */
namespace SyreTo.Core.Utils
{
    using System.Collections.Generic;

    public static class Constants
    {
        /// <summary>
        /// 4326 is the EPSG spatial reference identifier for WGS 84 latitude and longitude.
        /// Geometry that stores GPS positions should carry this SRID so distance and containment
        /// queries interpret coordinates consistently.
        /// </summary>
        public static          int SRID_GPS_WGS84         => 4326;
                             /// <summary>
                             /// These folder names are plain static fields rather than read-only
                             /// properties. Any code can assign them, and every later reader sees
                             /// the new value.
                             /// </summary>
                             public static string FolderName_Assets           = "_Assets";
        public static string FolderName_TrainedModels  = "TrainedModels";
        public static string FolderName_BinDeploy       = "BinDeploy";

        /// <summary>
        /// Returns the same list instance on every call. Typing it as IReadOnlyList keeps callers
        /// from adding or removing entries through the returned reference.
        /// </summary>
        public static IReadOnlyList<string>                  GetDefaultThemes()    => _defaultThemes;
        /// <summary>
        /// Entries are plain English phrases grouped by the inline category comments. Entries after
        /// the mood group carry no category label and mix emotions, sports, animals, places and
        /// holidays. Several entries use a typographic apostrophe (’) rather than a straight one,
        /// so an ordinal comparison against text typed with a straight apostrophe will not match
        /// them. Order follows declaration.
        /// </summary>
        private static readonly List<string> _defaultThemes = new()  {
                                                                                         // Event-based themes
                                                                                         "birthday party",
                                                                                         "wedding ceremony",
                                                                                         "graduation day",
                                                                                         "family gathering",
                                                                                         "holiday celebration",
                                                                                         "sporting event",
                                                                                         "concert performance",
                                                                                         "hiking trip",
                                                                                         "road trip",
                                                                                         "beach vacation",
                                                                                         "camping in the woods",
                                                                                         "school play",
                                                                                         "baby shower",
                                                                                         "retirement party",
                                                                                         "anniversary celebration",
                                                                                         "first day of school",
                                                                                         "Halloween party",
                                                                                         "Christmas morning",
                                                                                         "Easter egg hunt",
                                                                                         "New Year’s Eve",

                                                                                         // Location-based themes
                                                                                         "beach",
                                                                                         "mountains",
                                                                                         "forest trail",
                                                                                         "desert landscape",
                                                                                         "countryside",
                                                                                         "city skyline",
                                                                                         "village street",
                                                                                         "airport",
                                                                                         "train station",
                                                                                         "theme park",
                                                                                         "historical site",
                                                                                         "castle",
                                                                                         "harbor",
                                                                                         "urban street",
                                                                                         "tropical island",
                                                                                         "snowy town",
                                                                                         "vineyard",
                                                                                         "cruise ship",
                                                                                         "campsite",

                                                                                         // Activity-based themes
                                                                                         "cooking in kitchen",
                                                                                         "eating dinner",
                                                                                         "gardening",
                                                                                         "relaxing at home",
                                                                                         "playing with pets",
                                                                                         "reading a book",
                                                                                         "watching TV",
                                                                                         "playing video games",
                                                                                         "painting or drawing",
                                                                                         "building with Lego",

                                                                                         // Mood or visual-style themes
                                                                                         "morning light",
                                                                                         "sunset over water",
                                                                                         "night sky",
                                                                                         "snowy winter day",
                                                                                         "autumn leaves",
                                                                                         "summer picnic",
                                                                                         "spring flowers",
                                                                                         "rainy day",
                                                                                         "foggy morning",
                                                                                         "sunbathing",

                                                                                         "thunderstorm",
                                                                                         "people laughing",
                                                                                         "hugging friends",
                                                                                         "kissing couple",
                                                                                         "crying child",
                                                                                         "group selfie",
                                                                                         "people clapping",
                                                                                         "surprise reaction",
                                                                                         "child’s joy",
                                                                                         "family love",
                                                                                         "soccer game",
                                                                                         "basketball court",
                                                                                         "swimming competition",
                                                                                         "running race",
                                                                                         "cycling",
                                                                                         "gymnastics",
                                                                                         "snowboarding",
                                                                                         "fishing",
                                                                                         "boating",
                                                                                         "horseback riding",
                                                                                         "yoga",
                                                                                         "dog in garden",
                                                                                         "cat on sofa",
                                                                                         "bird in tree",
                                                                                         "deer in forest",
                                                                                         "butterfly on flower",
                                                                                         "aquarium",
                                                                                         "zoo animals",
                                                                                         "underwater scene",
                                                                                         "whale in ocean",
                                                                                         "horse in field",
                                                                                         "vintage car",
                                                                                         "train tracks",
                                                                                         "airplane window",
                                                                                         "fireworks",
                                                                                         "rainbow",
                                                                                         "sandcastle",
                                                                                         "Christmas tree",
                                                                                         "library",
                                                                                         "classroom",
                                                                                         "museum exhibit",
                                                                                         "art gallery",
                                                                                         "coffee shop",
                                                                                         "Halloween costumes",
                                                                                         "Christmas decorations",
                                                                                         "Hanukkah celebration",
                                                                                         "Diwali lights",
                                                                                         "Eid gathering",
                                                                                         "Lunar New Year",
                                                                                         "Thanksgiving dinner",
                                                                                         "Valentine’s Day",
                                                                                         "Independence Day",
                                                                                         "painting on easel",
                                                                                         "music concert",
                                                                                         "street performer",
                                                                                         "movie theater",
                                                                                         "parade",
                                                                                         "protest march",
                                                                                         "religious ceremony",
                                                                                         "traditional clothing",
                                                                                         "fireworks show",
                                                                                         "candlelight vigil"
                                                                                     };
    }
}
