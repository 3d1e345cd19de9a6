using Evralix.Core;

namespace Evralix.CloudClient;

public static class EvidencePlanner
{
    public static IReadOnlyList<FrameInfo> Select(IReadOnlyList<FrameInfo> frames, int maxFrames, long maxFrameBytes, long budgetBytes)
    {
        var list = frames.Where(f => f.Bytes > 0 && f.Bytes <= maxFrameBytes)
            .OrderBy(f => f.Time).ThenBy(f => f.Id).ToList();
        if (list.Count == 0 || maxFrames <= 0 || budgetBytes <= 0) return Array.Empty<FrameInfo>();

        if (list.Count > maxFrames)
        {
            var picked = new List<FrameInfo>(maxFrames);
            int last = -1;
            for (int s = 0; s < maxFrames; s++)
            {
                // Spreads picks evenly and keeps both ends; 10 frames into 4 slots gives indices
                // 0, 3, 6, 9.
                int i = maxFrames == 1 ? list.Count / 2 : (int)Math.Round((double)(s * (list.Count - 1)) / (maxFrames - 1));
                if (i != last) picked.Add(list[i]);
                last = i;
            }
            list = picked;
        }

        long total = list.Sum(f => f.Bytes);
        while (total > budgetBytes && list.Count > 1)
        {
            int drop = -1;
            double worst = double.MaxValue;
            // Drops the interior frame whose neighbours are closest in time; with two frames left,
            // the last goes.
            for (int i = 1; i < list.Count - 1; i++)
            {
                double gap = (list[i+1].Time - list[i-1].Time).TotalMilliseconds;
                if (gap < worst) { worst = gap; drop = i; }
            }
            if (drop < 0) drop = list.Count - 1;
            total -= list[drop].Bytes; list.RemoveAt(drop);
        }
        // One remaining frame can still exceed the budget, giving an empty result.
        return total > budgetBytes ? new List<FrameInfo>() : list;
    }
}
