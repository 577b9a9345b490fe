/*
 * Holds fixed per-map texts as static Entry values: a target name, a briefing of speech lines each
 * paired with a gesture, a list of milestone names and a one-line epitaph. Get maps a MapId to its
 * entry with a switch over City, Pond, Factory and Farm, and throws ArgumentOutOfRangeException
 * for any other value. Count reads the number of declared MapId values through Enum.GetValues on
 * each access.
 */
using System;
using GALMETO.Briefing;

namespace GALMETO.Level
{
    /// <summary>
    /// The pure, Unity-free text catalog behind the per-map presentation:
    /// the soldier briefing at the truck, the in-level milestone names, and
    /// the death epitaph.
    /// </summary>
    public static class MapTexts
    {
        /// <summary>Number of MapId values.</summary>
        public static int Count => Enum.GetValues(typeof(MapId)).Length;

        /// <summary>
        /// Returns the stored struct by value, but the three arrays inside are the same instances
        /// on every call, so writing into one changes the text for every later caller.
        /// </summary>
        public static Entry Get(MapId id) => id switch
        {
            MapId.City => City,
            MapId.Pond => Pond,
            MapId.Factory => Factory,
            MapId.Farm => Farm,
            _ => throw new ArgumentOutOfRangeException(nameof(id), id, null)
        };

        /// <param name="targetName">what the platoon is retaking (sentence end)</param>
        /// <param name="justification">satirical soldier lines</param>
        /// <param name="milestoneNames">one in-story name per milestone, in order</param>
        /// <param name="deathEpitaph">one line, ends with punctuation</param>
        public readonly struct Entry
        {
            /// <summary>
            /// Used as given, so each entry carries its own article or quotation marks: City,
            /// Factory and Farm start with "the", and Pond has none.
            /// </summary>
            public readonly string TargetName;
            /// <summary>
            /// Each of the four entries has three lines, gestured Point, Fist, then Sweep, and the
            /// first line names the target.
            /// </summary>
            public readonly SpeechLine[] Justification;
            /// <summary>
            /// Every entry holds eight names, so a milestone index from 0 to 7 is in range for all
            /// four maps.
            /// </summary>
            public readonly string[] MilestoneNames;
            public readonly string DeathEpitaph;

            /// <summary>
            /// Only references are stored, so the arrays passed in are kept as they are, not
            /// cloned.
            /// </summary>
            public Entry(string targetName, SpeechLine[] justification,
                string[] milestoneNames, string deathEpitaph)
            {
                TargetName = targetName;
                Justification = justification;
                MilestoneNames = milestoneNames;
                DeathEpitaph = deathEpitaph;
            }
        }

        // Voice: a conscript's briefing, satire punching at the chain of
        // command rather than the citizens.
        private static readonly Entry City = new Entry(
            "the city of Krasnoruinsk",
            new[]
            {
                new SpeechLine("Our target: the city of Krasnoruinsk. Our great-great-grandfather's cousin once bought bread there. It is ancestrally ours.", Gesture.Point),
                new SpeechLine("Its people suffer under terrible oppression. Running water. Elections. Cafés with little chairs outside.", Gesture.Fist),
                new SpeechLine("We have already liberated most of the buildings. You will see them smoking on the horizon. That is gratitude.", Gesture.Sweep),
            },
            new[]
            {
                "Tram Stop 14", "Lenin Avenue", "Block 7B", "The Bakery",
                "Pushkin Square", "Parking Lot C", "Apartment 12", "The Bus Shelter",
            },
            "Krasnoruinsk thanks you. It could not say so in person.");

        /// <summary>
        /// Unlike the other three, this target name has no leading article.
        /// </summary>
        private static readonly Entry Pond = new Entry(
            "Strategic Pond No. 4",
            new[]
            {
                new SpeechLine("Our target: Strategic Pond Number Four. Do not laugh. Laughing is sabotage.", Gesture.Point),
                new SpeechLine("This pond holds forty thousand litres of water. Whoever controls the pond controls the ducks. Whoever controls the ducks... controls the sky!", Gesture.Fist),
                new SpeechLine("The enemy has been feeding them bread. Western bread. We will not allow our ducks to be corrupted.", Gesture.Sweep),
            },
            new[]
            {
                "The Reeds", "Frog Rock", "Jetty Two", "The Shallow End",
                "Duck Island", "The Rowing Boat", "Puddle Heights", "The Other Jetty",
            },
            "The ducks did not notice. The Motherland did.");

        /// <summary>
        /// The target name contains escaped double quotes, so the plant's name shows in quotation
        /// marks wherever TargetName is printed.
        /// </summary>
        private static readonly Entry Factory = new Entry(
            "the Tractor Plant \"Glorious Bolt\"",
            new[]
            {
                new SpeechLine("Our target: the tractor plant \"Glorious Bolt\".", Gesture.Point),
                new SpeechLine("Their factory builds tractors. Tractors can pull tanks. Therefore every tractor is a stolen tank. We are only recovering our property.", Gesture.Fist),
                new SpeechLine("Our artillery has kindly prepared the site. Everything is already in pieces. You simply have to stand in the middle and say \"mine\".", Gesture.Sweep),
            },
            new[]
            {
                "Warehouse 7", "Loading Bay", "The Canteen", "Container 404",
                "Chimney Two", "The Forklift", "Accounting", "The Break Room",
            },
            "Production of tractors has been halted. So have you.");

        /// <summary>
        /// These are declared after Get, but static readonly fields are set when the class is first
        /// used, so Get never returns an unset entry.
        /// </summary>
        private static readonly Entry Farm = new Entry(
            "the village of Kartoshkino",
            new[]
            {
                new SpeechLine("Our target: the village of Kartoshkino.", Gesture.Point),
                new SpeechLine("The potatoes of Kartoshkino speak our language. We have intercepted their conversations. They are waiting for us.", Gesture.Fist),
                new SpeechLine("The farmers will greet you with bread and salt. If they greet you with something else, that is a misunderstanding. Keep running.", Gesture.Sweep),
            },
            new[]
            {
                "Outer Kartoshkino", "The Haystack", "Cabbage Row", "Grandma's Well",
                "The Barn", "Beet Field 3", "The Scarecrow", "The Cowshed",
            },
            "The potatoes will remember you. Briefly.");
    }
}
