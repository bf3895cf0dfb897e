/*
 * Turns raw enemy object names into display titles and hover-box text. Both Title and Describe
 * strip a leading "Enemy " or "Enemy - " and any "(Clone)". Title then trims the result and
 * renames two monsters. Describe goes further: it removes spaces, underscores and hyphens,
 * lowercases the name, and returns the text of the first Lines entry whose keyword appears
 * anywhere in it, so the order of the table decides which entry wins.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace LobbyWarden
{
    /// <summary>
    /// A friendly name and a short description for the monsters we can spot in the
    /// level, both vanilla enemies and ones added by other mods.
    /// </summary>
    internal static class Bestiary
    {
        // keyword (matched against the lowercased, stripped enemy name) -> tooltip line
        private static readonly KeyValuePair<string, string>[] Lines = new[]
        {
            // -- big head enemies
            P("headgrab",       "Big head that runs and flies to kill you, and picks up dead players' heads."),
            P("headman",        "Big head that runs and flies to kill you."),
            P("bombthrow",      "Throws exploding heads from a distance and backs away when you get close."),
            P("birthday",       "Puts up angry balloons, then dives at you from above or below."),
            P("beamer",         "Fires a beam at you from range and hits hard up close."),
            P("ceilingeye",     "Hangs on the ceiling, locks onto you and follows you with its stare."),
            P("hearthug",       "Swells up when it spots you, gasses you and chomps."),
            P("slowmouth",      "Slow, sticks onto you and pukes on you."),
            P("slowwalk",       "Slow heavy walker that checks under things and hits hard."),
            P("valuablethrow",  "Picks up loot and throws it at players."),
            P("thinman",        "Tall and thin: hurts you while you look at it, long tentacles."),
            P("tricycle",       "Rides at you and dives in for a fast attack."),
            P("upscream",       "Screams the moment it notices you and stuns you."),
            P("snatcher",       "Jumps from the ceiling, kicks backwards and snatches players."),

            // -- vanilla enemies
            P("shadow",         "Follows you around, slaps you and is hard to hit."),
            P("oogly",          "Clings to the ceiling, teleports and drops on players."),
            P("floater",        "Floats around, charges up and blasts a strong attack."),
            P("gnome",          "Small and quick, comes in groups and hits from all sides."),
            P("hidden",         "Hidden grabber that picks you up and carries you away."),
            P("hunter",         "Armed hunter that aims and shoots you from a distance."),
            P("bowtie",         "Spots you and yells loudly to call other monsters."),
            P("spinny",         "Spins a roulette that puts a random effect on you."),
            P("gambler",        "Spins a roulette that puts a random effect on you."),

            // -- other mod monsters
            P("tumbler",        "Rolls into players to knock them over."),
            P("runner",         "Fast runner that charges straight at you."),
            P("animal",         "Fast predator that roams, then hunts you down."),
            P("robe",           "Robed monster that attacks when you stay in its sight and looks under cover."),
            P("duck",           "Waddles after you, then takes off and flies at you."),
            P("elsa",           "Comes in a big and a small form, both jump over obstacles to reach you."),
            P("virus",          "Pops up near you, sneaks around and attacks."),
            P("tick",           "Latches onto you, bites, and heals other monsters near it."),
            P("bang",           "Walking bomb: lights its fuse near you and explodes."),
        };

        /// <summary>
        /// Shorthand that keeps each table row to one keyword and its text.
        /// </summary>
        private static KeyValuePair<string, string> P(string k, string v)
        {
            return new KeyValuePair<string, string>(k, v);
        }

        /// <summary>Friendlier display name for a monster.</summary>
        internal static string Title(string raw)
        {
            // The regex is anchored at the start, so only one leading prefix is removed. For
            // example "Enemy - Spinny(Clone)" becomes "Spinny", and a null name becomes an empty
            // string.
            string t = Regex.Replace(raw ?? "", @"^Enemy (- )?", "").Replace("(Clone)", "").Trim();
            // Both checks ignore case. Any other name is returned as it stands after trimming.
            if (string.Equals(t, "Spinny", StringComparison.OrdinalIgnoreCase)) return "Gambler";
            if (string.Equals(t, "Snatcher", StringComparison.OrdinalIgnoreCase)) return "Pony (Snatcher)";
            return t;
        }

        /// <summary>What to show in the hover box for this enemy, or empty if unknown.</summary>
        internal static string Describe(string name)
        {
            // Null or empty input returns empty, the same as an unknown enemy.
            if (string.IsNullOrEmpty(name)) return "";
            // This is the same prefix and clone stripping as Title. No trim is needed here because
            // spaces are removed on the next line.
            string n = Regex.Replace(name, @"^Enemy (- )?", "").Replace("(Clone)", "");
            // "Enemy - Head Grab(Clone)" becomes "Head Grab" and then "headgrab", which matches
            // the keys. The keys are all lowercase, so the ordinal Contains below matches without
            // regard to case.
            n = n.Replace(" ", "").Replace("_", "").Replace("-", "").ToLowerInvariant();
            // This is a substring scan in table order. A name holding two keywords gets the
            // earlier one. Short keys such as "tick", "duck" or "bang" match any name that
            // contains them.
            foreach (KeyValuePair<string, string> e in Lines)
            {
                if (n.Contains(e.Key)) return e.Value;
            }
            // When no keyword matches, the empty string tells the caller there is nothing to show.
            return "";
        }
    }
}
