/*
 * Holds the groups built during one import, category groups plus a single default group, and maps
 * Outlook category color indexes and category strings to groups. GetEvents adds one group per
 * Outlook category, then calls SetDefaultGroup for each calendar before GetGroup resolves that
 * calendar's items, so the fallback in effect is the group of the calendar currently being read.
 */
using System.Linq;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared.Helpers;

namespace ClientPlugins.Timelines.OutlookCalendar;

public class OutlookGroups : System.Collections.Generic.List<Group>
{
    private Group m_DefaultGroup;

    public Group DefaultGroup => m_DefaultGroup;

    /// <summary>
    /// Keeps at most one default group in the list: the previous default, if present, is removed
    /// before the new one is added.
    /// </summary>
    public void SetDefaultGroup(Group defaultGroup)
    {
        if (this.Contains(m_DefaultGroup))
            this.Remove(m_DefaultGroup);
        m_DefaultGroup = defaultGroup;
        this.Add(m_DefaultGroup);
    }

    /// <summary>
    /// Maps an Outlook category color index from 0 to 25 to the int color
    /// ColorHelper.RgbValuesToColor builds; any other value throws ArgumentOutOfRangeException.
    /// </summary>
    public static int MapOutlookColorToColor(int outlookColor)
    {
        switch (outlookColor)
        {
            case 0: return ColorHelper.RgbValuesToColor(220, 64, 59);
            case 1: return ColorHelper.RgbValuesToColor(255, 131, 0);
            case 2: return ColorHelper.RgbValuesToColor(255, 194, 36);
            case 3: return ColorHelper.RgbValuesToColor(255, 242, 0);
            case 4: return ColorHelper.RgbValuesToColor(129, 197, 122);
            case 5: return ColorHelper.RgbValuesToColor(21, 146, 98);
            case 6: return ColorHelper.RgbValuesToColor(96, 210, 248);
            case 7: return ColorHelper.RgbValuesToColor(114, 174, 229);
            case 8: return ColorHelper.RgbValuesToColor(164, 125, 207);
            case 9: return ColorHelper.RgbValuesToColor(187, 131, 255);
            case 10: return ColorHelper.RgbValuesToColor(244, 97, 174);
            case 11: return ColorHelper.RgbValuesToColor(244, 178, 255);
            case 12: return ColorHelper.RgbValuesToColor(181, 152, 95);
            case 13: return ColorHelper.RgbValuesToColor(102, 102, 102);
            case 14: return ColorHelper.RgbValuesToColor(105, 105, 105);
            case 15: return ColorHelper.RgbValuesToColor(116, 116, 116);
            case 16: return ColorHelper.RgbValuesToColor(179, 115, 65);
            case 17: return ColorHelper.RgbValuesToColor(184, 127, 0);
            case 18: return ColorHelper.RgbValuesToColor(206, 177, 64);
            case 19: return ColorHelper.RgbValuesToColor(100, 128, 68);
            case 20: return ColorHelper.RgbValuesToColor(0, 84, 54);
            case 21: return ColorHelper.RgbValuesToColor(59, 127, 158);
            case 22: return ColorHelper.RgbValuesToColor(44, 101, 149);
            case 23: return ColorHelper.RgbValuesToColor(107, 69, 131);
            case 24: return ColorHelper.RgbValuesToColor(134, 0, 71);
            case 25: return ColorHelper.RgbValuesToColor(205, 56, 120);
            default: throw new System.ArgumentOutOfRangeException(nameof(outlookColor));
        }
    }

    /// <summary>
    /// Throws unless SetDefaultGroup was called first. Only the first comma-separated category is
    /// used, trimmed and compared case-sensitively with DisplayName, so 'Work, Personal' looks up
    /// 'Work'. A null, empty or unmatched category string gives the default group.
    /// </summary>
    public Group GetGroup(string categories)
    {
        if (DefaultGroup == null)
            throw new System.Exception("Default group is required");

        if (string.IsNullOrEmpty(categories))
            return DefaultGroup;

        var category = categories.Split(',').First().Trim();
        var result = this.FirstOrDefault(o => o.DisplayName == category);
        if (result == null)
            result = DefaultGroup;

        return result;
    }
}
