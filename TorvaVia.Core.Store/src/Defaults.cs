/*
 * Supplies the built-in value profile templates and live screen layouts as in-memory lists, with
 * every threshold written as a plain dB number. Each method declares its numbers as locals first
 * and then builds the list from them. Several entries share one local, so changing a local moves
 * every entry that uses it, including entries under a different standard's name. The two methods
 * share no state, so they can be called in any order and as often as needed. The template values
 * and the screen values are declared separately, so editing one set never changes the other, even
 * where the numbers match.
 */
using PelroLix;
using TorvaVia.Core.LiveScreens;

namespace TorvaVia.Core.Store;

/// <summary>
/// Static with no fields, so it holds nothing between calls. Every template passes true as its
/// third constructor argument, and every screen sets IsBuiltIn, so anything returned from here
/// carries the built-in marker.
/// </summary>
internal static class Defaults
{
    /// <summary>
    /// Builds a fresh list on every call, so callers may modify the result without touching the
    /// built-in set.
    /// </summary>
    public static List<ValueProfileTemplate> ValueProfileTemplates()
    {
        // Each limit set steps down by one dB: max, then target one below, then critical one below
        // that, e.g. 100, 99, 98.
        int vnissg100_max = 100;
        // Besides the 100 dBA template, this 99 is also the first limit on both DIN template rows
        // (Leq_A_30 and Leq_A_5). Editing it changes the DIN template as well.
        int vnissg100_target = 99;
        // Only the Leq_A_60 row uses this. The Leq_A_5 rows in every VNISSG template pass null in
        // the last slot, so they carry two limits, not three.
        int vnissg100_critical = 98;
        // This peak limit is 125, shared by all three VNISSG templates.
        int max125 = 125;

        // Used only by the two rows of the VNISSG 96dBA template, Leq_A_60 and Leq_A_5.
        int vnissg96_max = 96;
        // This 95 is also the second limit on both DIN template rows. Together with the 99 above,
        // the DIN template's A-weighted rows read 99 then 95, with no third limit.
        int vnissg96_target = 95;
        // The 96 set ends at 94, above the 93 set's max. So no two of the three VNISSG templates
        // share a value: 100 to 98, 96 to 94, 93 to 91.
        int vnissg96_critical = 94;

        // The 93 dBA template's max equals the number in its own name, as in the 100 and 96 sets.
        // The two lower limits are then 92 and 91.
        int vnissg93_max = 93;
        // Used only by the Leq_A_60 and Leq_A_5 rows of the VNISSG 93dBA template.
        int vnissg93_target = 92;
        // At 91, this is the lowest value in any template. Like the other critical values, it
        // appears only on the Leq_A_60 row.
        int vnissg93_critical = 91;
        // This peak limit is 135, used only by the DIN template.
        int max135_c = 135;

        // Guids are fixed so stored data can refer to a built-in template across restarts;
        // changing one orphans those references.
        return new List<ValueProfileTemplate> {
            // Must be one of the defaults
            new(
                Guid.Parse("cafeaffe-5ffb-4d86-9fd9-f85a1ef83aa0"),
                "Default Value Profile Template",
                true,
                new ValueProfile(
                    new List<ValueWithLimit>
                    {
                        new("Leq_A_1", null, null, null),
                        new("Leq_A_60", null, null, null),
                        new("Leq_Z_1", null, null, null),
                    }
                )
            ),
            new(
                Guid.Parse("FF206DA9-5DCF-42C3-A37D-605C60DF7D61"),
                "VNISSG 100dBA",
                true,
                new ValueProfile(
                    new List<ValueWithLimit>
                    {
                        new("Leq_A_60", vnissg100_max, vnissg100_target, vnissg100_critical),
                        new("Leq_A_5", vnissg100_max, vnissg100_target, null),
                        new("MaxF_A_1", max125, null, null),
                    }
                )
            ),
            new(
                Guid.Parse("3C42F028-28AC-49E7-BCE3-30A3454348D0"),
                "VNISSG 96dBA",
                true,
                new ValueProfile(
                    new List<ValueWithLimit>
                    {
                        new("Leq_A_60", vnissg96_max, vnissg96_target, vnissg96_critical),
                        new("Leq_A_5", vnissg96_max, vnissg96_target, null),
                        new("MaxF_A_1", max125, null, null),
                    }
                )
            ),
            new(
                Guid.Parse("7DBE90B6-13F5-4404-A2DA-04AB5528DCB0"),
                "VNISSG 93dBA",
                true,
                new ValueProfile(
                    new List<ValueWithLimit>
                    {
                        new("Leq_A_60", vnissg93_max, vnissg93_target, vnissg93_critical),
                        new("Leq_A_5", vnissg93_max, vnissg93_target, null),
                        new("MaxF_A_1", max125, null, null),
                    }
                )
            ),
            new(
                Guid.Parse("c770be36-9abf-456f-90dd-babd41489739"),
                "DIN 15905-5",
                true,
                new ValueProfile(
                    new List<ValueWithLimit>
                    {
                        new("Leq_A_30", vnissg100_target, vnissg96_target, null),
                        new("Leq_A_5", vnissg100_target, vnissg96_target, null),
                        new("MaxF_C_1", max135_c, null, null),
                    }
                )
            )
        };
    }

    /// <summary>
    /// Built-in live screens, each with a fixed Guid and a sort order that keeps them grouped: 80
    /// to 85 for VNISSG, 90 to 91 for DIN, 96 to 97 for DJ.
    /// </summary>
    public static List<LiveScreenConfiguration> LiveScreens()
    {
        // Unlike the template values, these three rise: 90, 92, 93, and the same ordering holds
        // for every screen built from them.
        int vnissg93_a_max = 90;
        // 92 lies between the 90 before it and the 93 after it. The two numbers after 90 are used
        // by the VNISSG 93dBA screen and its Leveler twin, the only screens that begin at 90.
        int vnissg93_a_target = 92;
        // Besides ending the 93 dBA screens, this 93 is the first threshold on the 96 dBA, 100 dBA
        // and DJ screens. Raising it changes the starting point of six other screens, and no other
        // screen keeps 90 to 92 to stay below it.
        int vnissg93_a_critical = 93;

        // The current MaxF widgets use 120 and 125 as their second and third thresholds, with the
        // first left null.
        int maxf_lz_max = 120;
        // Every Numeric_Current_MaxF_A widget passes null first, then 120 from the line above,
        // then this 125. The DIN screens also reuse this 125 as the second threshold of their
        // C-weighted peak widget, so changing it affects the A and C peak widgets together.
        int maxf_lz_target = 125;

        // Screens reuse these values across standards; the 96 dBA screen starts at 93, the 93 dBA
        // critical, then 94 and 96.
        int vnissg96_a_target = 94;
        // This 96 plays two roles: it is the third threshold on the 96 dBA screens and the second
        // threshold on the 100 dBA and DJ screens. For example, the VNISSG 100dBA screen's Leq
        // widgets read 93, 96, 100.
        int vnissg96_a_critical = 96;
        // Used only as the third threshold. It appears on the two VNISSG 100dBA screens and on the
        // Numeric_3_Leq_A widget of both DJ screens, which take the same 93, 96, 100 set.
        int vnissg100_a_critical = 100;
        // The DIN screens leave the first threshold null and use 95 then 99. These are the same
        // numbers the DIN template lists as 99 and 95, but they come from separate locals, so the
        // two have to be kept in step by hand.
        int din_a_target = 95;
        // Used on the Numeric_5_Leq_A and Numeric_300_Leq_A widgets of both DIN screens. Their
        // Numeric_1800_Leq_A widget passes null in all three threshold slots.
        int din_a_critical = 99;
        // DIN screens pair 125 with this 135 on the C-weighted peak widget.
        int din_lc_critical = 135;

        // The target-typed new() builds a List<LiveScreenConfiguration> from the initializer.
        // SortOrder values are written by hand, and nothing here checks that they are unique, so a
        // new built-in screen needs its own unused number inside its group's range. Each Leveler
        // screen repeats its base screen's widgets, with identical arguments, and then appends
        // Leveler_GainReduction and Leveler_Correlation. A change to a base screen's widgets must
        // therefore be made in its Leveler twin too. The sixth widget argument is true only on the
        // DIN Numeric_300 and Numeric_1800 widgets and on the DJ Numeric_300 widget. The seventh
        // argument is false on every widget.
        return new()
        {
            new(Guid.Parse("B3B9A665-5702-4AF6-99F2-E6D296446295"), "VNISSG 93dBA")
            {
                // Every entry here is flagged built-in; screens created at runtime are set apart
                // by this flag rather than by their Guid.
                IsBuiltIn = true,
                SortOrder = 80,
                Widgets = new()
                {
                    new(
                        "Numeric_3_Leq_A",
                        3,
                        vnissg93_a_max,
                        vnissg93_a_target,
                        vnissg93_a_critical,
                        false,
                        false
                    ),
                    new(
                        "Numeric_300_Leq_A",
                        3,
                        vnissg93_a_max,
                        vnissg93_a_target,
                        vnissg93_a_critical,
                        false,
                        false
                    ),
                    new(
                        "Numeric_3600_Leq_A",
                        1,
                        vnissg93_a_max,
                        vnissg93_a_target,
                        vnissg93_a_critical,
                        false,
                        false
                    ),
                    new(
                        "Numeric_Current_MaxF_A",
                        1,
                        null,
                        maxf_lz_max,
                        maxf_lz_target,
                        false,
                        false
                    ),
                    new("Graph_History_LastHour", 3, null, null, null, false, false),
                },
            },
            new(Guid.Parse("4B4CD81C-5002-4E85-8DB4-2EC2D501E072"), "VNISSG 96dBA")
            {
                IsBuiltIn = true,
                SortOrder = 81,
                Widgets = new()
                {
                    new(
                        "Numeric_3_Leq_A",
                        3,
                        vnissg93_a_critical,
                        vnissg96_a_target,
                        vnissg96_a_critical,
                        false,
                        false
                    ),
                    new(
                        "Numeric_300_Leq_A",
                        3,
                        vnissg93_a_critical,
                        vnissg96_a_target,
                        vnissg96_a_critical,
                        false,
                        false
                    ),
                    new(
                        "Numeric_3600_Leq_A",
                        1,
                        vnissg93_a_critical,
                        vnissg96_a_target,
                        vnissg96_a_critical,
                        false,
                        false
                    ),
                    new(
                        "Numeric_Current_MaxF_A",
                        1,
                        null,
                        maxf_lz_max,
                        maxf_lz_target,
                        false,
                        false
                    ),
                    new("Graph_History_LastHour", 3, null, null, null, false, false),
                },
            },
            new(Guid.Parse("1A5F6C74-4723-4EE4-86F2-9306B5EA1129"), "VNISSG 100dBA")
            {
                IsBuiltIn = true,
                SortOrder = 82,
                Widgets = new()
                {
                    new(
                        "Numeric_3_Leq_A",
                        3,
                        vnissg93_a_critical,
                        vnissg96_a_critical,
                        vnissg100_a_critical,
                        false,
                        false
                    ),
                    new(
                        "Numeric_300_Leq_A",
                        3,
                        vnissg93_a_critical,
                        vnissg96_a_critical,
                        vnissg100_a_critical,
                        false,
                        false
                    ),
                    new(
                        "Numeric_3600_Leq_A",
                        1,
                        vnissg93_a_critical,
                        vnissg96_a_critical,
                        vnissg100_a_critical,
                        false,
                        false
                    ),
                    new(
                        "Numeric_Current_MaxF_A",
                        1,
                        null,
                        maxf_lz_max,
                        maxf_lz_target,
                        false,
                        false
                    ),
                    new("Graph_History_LastHour", 3, null, null, null, false, false),
                },
            },
            new(Guid.Parse("cafffe39-c3f5-4a61-a9d7-d1acf30bb4a8"), "VNISSG 93dBA Leveler")
            {
                IsBuiltIn = true,
                SortOrder = 83,
                Widgets = new()
                {
                    new(
                        "Numeric_3_Leq_A",
                        3,
                        vnissg93_a_max,
                        vnissg93_a_target,
                        vnissg93_a_critical,
                        false,
                        false
                    ),
                    new(
                        "Numeric_300_Leq_A",
                        3,
                        vnissg93_a_max,
                        vnissg93_a_target,
                        vnissg93_a_critical,
                        false,
                        false
                    ),
                    new(
                        "Numeric_3600_Leq_A",
                        1,
                        vnissg93_a_max,
                        vnissg93_a_target,
                        vnissg93_a_critical,
                        false,
                        false
                    ),
                    new(
                        "Numeric_Current_MaxF_A",
                        1,
                        null,
                        maxf_lz_max,
                        maxf_lz_target,
                        false,
                        false
                    ),
                    new("Graph_History_LastHour", 3, null, null, null, false, false),
                    new("Leveler_GainReduction", 1, null, null, null, false, false),
                    new("Leveler_Correlation", 1, null, null, null, false, false),
                },
            },
            new(Guid.Parse("f0c1e6e5-bb15-47cf-9add-7b931c51aee1"), "VNISSG 96dBA Leveler")
            {
                IsBuiltIn = true,
                SortOrder = 84,
                Widgets = new()
                {
                    new(
                        "Numeric_3_Leq_A",
                        3,
                        vnissg93_a_critical,
                        vnissg96_a_target,
                        vnissg96_a_critical,
                        false,
                        false
                    ),
                    new(
                        "Numeric_300_Leq_A",
                        3,
                        vnissg93_a_critical,
                        vnissg96_a_target,
                        vnissg96_a_critical,
                        false,
                        false
                    ),
                    new(
                        "Numeric_3600_Leq_A",
                        1,
                        vnissg93_a_critical,
                        vnissg96_a_target,
                        vnissg96_a_critical,
                        false,
                        false
                    ),
                    new(
                        "Numeric_Current_MaxF_A",
                        1,
                        null,
                        maxf_lz_max,
                        maxf_lz_target,
                        false,
                        false
                    ),
                    new("Graph_History_LastHour", 3, null, null, null, false, false),
                    new("Leveler_GainReduction", 1, null, null, null, false, false),
                    new("Leveler_Correlation", 1, null, null, null, false, false),
                },
            },
            new(Guid.Parse("0806eb20-07ab-45ae-9087-b15fc5d0d29c"), "VNISSG 100dBA Leveler")
            {
                IsBuiltIn = true,
                SortOrder = 85,
                Widgets = new()
                {
                    new(
                        "Numeric_3_Leq_A",
                        3,
                        vnissg93_a_critical,
                        vnissg96_a_critical,
                        vnissg100_a_critical,
                        false,
                        false
                    ),
                    new(
                        "Numeric_300_Leq_A",
                        3,
                        vnissg93_a_critical,
                        vnissg96_a_critical,
                        vnissg100_a_critical,
                        false,
                        false
                    ),
                    new(
                        "Numeric_3600_Leq_A",
                        1,
                        vnissg93_a_critical,
                        vnissg96_a_critical,
                        vnissg100_a_critical,
                        false,
                        false
                    ),
                    new(
                        "Numeric_Current_MaxF_A",
                        1,
                        null,
                        maxf_lz_max,
                        maxf_lz_target,
                        false,
                        false
                    ),
                    new("Graph_History_LastHour", 3, null, null, null, false, false),
                    new("Leveler_GainReduction", 1, null, null, null, false, false),
                    new("Leveler_Correlation", 1, null, null, null, false, false),
                },
            },

            new(Guid.Parse("0db6a28e-ae59-4514-aead-83bafe900335"), "DIN 15905-5")
            {
                IsBuiltIn = true,
                SortOrder = 90,
                Widgets = new()
                {
                    new(
                        "Numeric_5_Leq_A",
                        3,
                        null,
                        din_a_target,
                        din_a_critical,
                        false,
                        false
                    ),
                    new(
                        "Numeric_300_Leq_A",
                        3,
                        null,
                        din_a_target,
                        din_a_critical,
                        true,
                        false
                    ),
                    new("Numeric_1800_Leq_A", 1, null, null, null, true, false),
                    new(
                        "Numeric_Current_MaxF_C",
                        1,
                        null,
                        maxf_lz_target,
                        din_lc_critical,
                        false,
                        false
                    ),
                    new("Graph_History_LastHour", 3, null, null, null, false, false),
                },
            },
            new(Guid.Parse("7ab40569-1bc2-4faa-85d0-88193cd45116"), "DIN 15905-5 Leveler")
            {
                IsBuiltIn = true,
                SortOrder = 91,
                Widgets = new()
                {
                    new(
                        "Numeric_5_Leq_A",
                        3,
                        null,
                        din_a_target,
                        din_a_critical,
                        false,
                        false
                    ),
                    new(
                        "Numeric_300_Leq_A",
                        3,
                        null,
                        din_a_target,
                        din_a_critical,
                        true,
                        false
                    ),
                    new("Numeric_1800_Leq_A", 1, null, null, null, true, false),
                    new(
                        "Numeric_Current_MaxF_C",
                        1,
                        null,
                        maxf_lz_target,
                        din_lc_critical,
                        false,
                        false
                    ),
                    new("Graph_History_LastHour", 3, null, null, null, false, false),
                    new("Leveler_GainReduction", 1, null, null, null, false, false),
                    new("Leveler_Correlation", 1, null, null, null, false, false),
                },
            },
            new(Guid.Parse("1429668a-61be-40e1-9dce-c6b46a2dfac2"), "DJ")
            {
                IsBuiltIn = true,
                SortOrder = 96,
                Widgets = new()
                {
                    new(
                        "Numeric_3_Leq_A",
                        3,
                        vnissg93_a_critical,
                        vnissg96_a_critical,
                        vnissg100_a_critical,
                        false,
                        false
                    ),
                    new("Numeric_300_Leq_A", 1, null, null, null, true, false),
                },
            },
            new(Guid.Parse("31bdd3f2-b039-445c-958e-47d11b21a0b9"), "DJ Leveler")
            {
                IsBuiltIn = true,
                SortOrder = 97,
                Widgets = new()
                {
                    new(
                        "Numeric_3_Leq_A",
                        3,
                        vnissg93_a_critical,
                        vnissg96_a_critical,
                        vnissg100_a_critical,
                        false,
                        false
                    ),
                    new("Numeric_300_Leq_A", 1, null, null, null, true, false),
                    new("Leveler_GainReduction", 1, null, null, null, false, false),
                    new("Leveler_Correlation", 1, null, null, null, false, false),
                },
            },
        };
    }
}
