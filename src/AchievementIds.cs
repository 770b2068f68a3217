/// <summary>
/// Holds a fixed table pairing each achievement name string with two integer ids, ps5 and ps4, for
/// callers to index or scan, since no lookup method is given here. In all 37 entries the two ids
/// are equal and follow array order from 1, so the entry at index i carries the id i + 1 in both
/// columns.
/// </summary>
public static class AchievementIds {
    /// <summary>
    /// Achievement is a struct, so copying an element into a local gives a separate copy, and
    /// setting fields on that copy leaves the table unchanged; writing through achievement[i].ps4
    /// changes the entry in place.
    /// </summary>
    public struct Achievement {
        /// <summary>
        /// Every name in the table is "ach_" followed by a lowercase word, and no name appears
        /// twice, so a name picks out at most one entry.
        /// </summary>
        public string name;
        /// <summary>
        /// Ids start at 1, not 0, so a default Achievement, whose ps5 and ps4 are both 0, matches
        /// no entry in the table.
        /// </summary>
        public int ps5;
        public int ps4;
    }

    /// <summary>
    /// Index 0 is ach_gascan with ids 1, and index 36 is ach_toilets with ids 37; an entry added or
    /// moved must keep both ids in step if callers rely on id = index + 1.
    /// </summary>
    public static Achievement[] achievement = new Achievement[] {
        new Achievement { name = "ach_gascan",          ps5 = 1,  ps4 = 1  },
        new Achievement { name = "ach_chess",           ps5 = 2,  ps4 = 2  },
        new Achievement { name = "ach_twohats",         ps5 = 3,  ps4 = 3  },
        new Achievement { name = "ach_boardinghouse",   ps5 = 4,  ps4 = 4  },
        new Achievement { name = "ach_tentacles",       ps5 = 5,  ps4 = 5  },
        new Achievement { name = "ach_boardwalkgame",   ps5 = 6,  ps4 = 6  },
        new Achievement { name = "ach_watchradio",      ps5 = 7,  ps4 = 7  },
        new Achievement { name = "ach_barrel",          ps5 = 8,  ps4 = 8  },
        new Achievement { name = "ach_sandwich",        ps5 = 9,  ps4 = 9  },
        new Achievement { name = "ach_paradox",         ps5 = 10, ps4 = 10 },
        new Achievement { name = "ach_timeloop",        ps5 = 11, ps4 = 11 },
        new Achievement { name = "ach_stuffedpepper",   ps5 = 12, ps4 = 12 },
        new Achievement { name = "ach_hilbert",         ps5 = 13, ps4 = 13 },
        new Achievement { name = "ach_fishpeace",       ps5 = 14, ps4 = 14 },
        new Achievement { name = "ach_sit",             ps5 = 15, ps4 = 15 },
        new Achievement { name = "ach_shadowskills",    ps5 = 16, ps4 = 16 },
        new Achievement { name = "ach_luke",            ps5 = 17, ps4 = 17 },
        new Achievement { name = "ach_quarry",          ps5 = 18, ps4 = 18 },
        new Achievement { name = "ach_squad",           ps5 = 19, ps4 = 19 },
        new Achievement { name = "ach_bankvault",       ps5 = 20, ps4 = 20 },
        new Achievement { name = "ach_goliath",         ps5 = 21, ps4 = 21 },
        new Achievement { name = "ach_necklace",        ps5 = 22, ps4 = 22 },
        new Achievement { name = "ach_cornmaze",        ps5 = 23, ps4 = 23 },
        new Achievement { name = "ach_heist",           ps5 = 24, ps4 = 24 },
        new Achievement { name = "ach_mob",             ps5 = 25, ps4 = 25 },
        new Achievement { name = "ach_gabby",           ps5 = 26, ps4 = 26 },
        new Achievement { name = "ach_obie",            ps5 = 27, ps4 = 27 },
        new Achievement { name = "ach_molly",           ps5 = 28, ps4 = 28 },
        new Achievement { name = "ach_barker",          ps5 = 29, ps4 = 29 },
        new Achievement { name = "ach_adams",           ps5 = 30, ps4 = 30 },
        new Achievement { name = "ach_simone",          ps5 = 31, ps4 = 31 },
        new Achievement { name = "ach_alphonse",        ps5 = 32, ps4 = 32 },
        new Achievement { name = "ach_yithian",         ps5 = 33, ps4 = 33 },
        new Achievement { name = "ach_pacifist",        ps5 = 34, ps4 = 34 },
        new Achievement { name = "ach_hobo",            ps5 = 35, ps4 = 35 },
        new Achievement { name = "ach_cats",            ps5 = 36, ps4 = 36 },
        new Achievement { name = "ach_toilets",         ps5 = 37, ps4 = 37 }
    };
}
