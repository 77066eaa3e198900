/*
 * Turns a boolean mask into rectangles. Each row is scanned for maximal runs of true cells, and
 * runs with the same column span on consecutive rows are stacked into one rectangle. The
 * rectangle's indices are shifted by the given offsets.
 */
using System;
using System.Collections.Generic;
using Miravik.Excel.RangeEngine;

namespace Miravik.Excel.RangeEngine
{
    public static class AreaCompactor
    {
        // Mask → List<Rect> (offsets applied)
        public static List<Rect> Compress(bool[,] mask, int rowOffset, int colOffset)
        {
            int rows = mask.GetLength(0);
            int cols = mask.GetLength(1);

            // 1) Collect the runs per line
            var runsPerLine = new List<(int r, int c1, int c2)>();
            for (int r = 0; r < rows; r++)
            {
                int c = 0;
                while (c < cols)
                {
                    if (!mask[r, c]) { c++; continue; }
                    // The inner loop leaves c on the run's last true cell, so each run is stored
                    // as an inclusive span and the outer c++ steps past it.
                    int start = c;
                    while (c + 1 < cols && mask[r, c + 1]) c++;
                    runsPerLine.Add((r, start, c));
                    c++;
                }
            }

            // 2) Sort : (r,c1)
            runsPerLine.Sort((a, b) => (a.r == b.r) ? a.c1.CompareTo(b.c1) : a.r.CompareTo(b.r));

            // 3) Merge adjacent rows
            var res = new List<Rect>();
            for (int i = 0; i < runsPerLine.Count;)
            {
                var (r, c1, c2) = runsPerLine[i];
                int rTop = r, rBot = r;

                // Stacking continues while the next entry in the sorted list has the same c1 and
                // c2 and lies on the row just below rBot.
                int j = i + 1;
                while (j < runsPerLine.Count &&
                       runsPerLine[j].c1 == c1 &&
                       runsPerLine[j].c2 == c2 &&
                       runsPerLine[j].r == rBot + 1)
                {
                    rBot = runsPerLine[j].r;
                    j++;
                }

                // Example: the run 2..4 on rows 0 and 1, with both offsets 1, becomes Rect(1, 3,
                // 2, 5).
                res.Add(new Rect(rTop + rowOffset, c1 + colOffset, rBot + rowOffset, c2 + colOffset));
                i = j;
            }

            return res;
        }

    }
}
