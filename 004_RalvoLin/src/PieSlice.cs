/*
 * Turns a list of space items into pie-chart slices sized by their share of the total bytes. Build
 * drops items with no bytes and keeps each remaining item at or above 1.5% of the total as its own
 * slice, in input order, until all nine palette colours are used. Everything else merges into one
 * grey Others slice. Append moves a shared angle forward, so each slice starts where the previous
 * one ended.
 */
using Windows.UI;
using RalvoLin.Engine;

namespace RalvoLin;

internal sealed record PieSlice(string Id, string Title, long Size, double Fraction,
                                double Start, double End, Color Color, SpaceItem Item,
                                IReadOnlyList<string> Paths)
{
    /// <summary>
    /// This is the Id of the merged slice. Kept slices use their item's path as Id instead.
    /// </summary>
    public const string OthersId = "__others__";

    private static readonly Color[] Palette =
    {
        Color.FromArgb(255, 0x33, 0xD4, 0xAB), Color.FromArgb(255, 0x54, 0x9E, 0xFF),
        Color.FromArgb(255, 0xA1, 0x7A, 0xFA), Color.FromArgb(255, 0xFF, 0x8A, 0xB3),
        Color.FromArgb(255, 0xFF, 0xBF, 0x4D), Color.FromArgb(255, 0x8F, 0xDB, 0x5C),
        Color.FromArgb(255, 0xFF, 0x80, 0x66), Color.FromArgb(255, 0x5C, 0xD6, 0xF2),
        Color.FromArgb(255, 0xDB, 0x85, 0xF0),
    };

    // Below this share a slice stops being legible and merges into the "Others" sector.
    const double MinFraction = 0.015;

    public double Mid => (Start + End) / 2;

    // A single slice must still close into a full disc, since arc geometry cannot span
    // 360 degrees as one arc.
    public bool IsFull => End - Start >= Math.PI * 2 - 0.000001;

    public static List<PieSlice> Build(IReadOnlyList<SpaceItem> items)
    {
        long total = items.Sum(item => item.Bytes);
        var slices = new List<PieSlice>();
        // An empty list or a zero total yields no slices. This also keeps Append from dividing by
        // zero.
        if (total <= 0)
        {
            return slices;
        }

        var kept = new List<SpaceItem>();
        var folded = new List<SpaceItem>();
        foreach (SpaceItem item in items.Where(item => item.Bytes > 0))
        {
            bool tooSmall = (double)item.Bytes / total < MinFraction;
            // Items are taken in input order. Once nine are kept, any later item is merged into
            // Others even if it is larger than a kept one.
            if (kept.Count < Palette.Length && !tooSmall)
            {
                kept.Add(item);
            }
            else
            {
                folded.Add(item);
            }
        }

        double angle = -Math.PI / 2; // start at twelve o'clock
        for (int i = 0; i < kept.Count; i++)
        {
            Append(kept[i].Path, kept[i].Name, kept[i].Bytes, Palette[i],
                   kept[i], new[] { kept[i].Path }, total, ref angle, slices);
        }

        if (folded.Count > 0)
        {
            long restBytes = folded.Sum(item => item.Bytes);
            // The Others slice has no single item, so it passes null and carries every merged
            // path.
            Append(OthersId, Loc.L("其他 {0} 项", folded.Count), restBytes,
                   // A neutral grey.
                   Color.FromArgb(255, 163, 163, 163),
                   null, folded.Select(item => item.Path).ToList(), total, ref angle, slices);
        }

        return slices;
    }

    private static void Append(string id, string title, long size, Color color,
                               SpaceItem? item, IReadOnlyList<string> paths,
                               long total, ref double angle, List<PieSlice> slices)
    {
        // For example, a size of 250 out of a total of 1000 gives a fraction of 0.25, which spans
        // π/2. Starting at −π/2, that slice ends at 0. Because the fractions sum to 1, the last
        // slice ends at 3π/2.
        double fraction = (double)size / total;
        double next = angle + fraction * Math.PI * 2;
        slices.Add(new PieSlice(id, title, size, fraction, angle, next, color, item, paths));
        angle = next;
    }
}
