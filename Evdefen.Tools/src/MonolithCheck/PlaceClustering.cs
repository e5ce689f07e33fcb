using System;
using System.Collections.Generic;
using System.Linq;

namespace Evdefen.Commands.MonolithCheck
{
    /// <summary>
    /// Сверка АР–КЖ: склейка клеточных размещений в места расчёта.
    /// </summary>
    internal static class PlaceClustering
    {
        private const double Eps = 1e-9;

        /// <summary>
        /// Разбивает клеточные размещения одной задачи на места расчёта:
        /// близкие размещения разных сторон склеиваются, если совмещённый
        /// прямоугольник умещается в допуск по каждой оси.
        /// </summary>
        /// <param name="min">Минимумы клеточных прямоугольников.</param>
        /// <param name="max">Максимумы клеточных прямоугольников.</param>
        /// <param name="side">Сторона 0 или 1 каждого размещения.</param>
        /// <param name="gap">Расстояние склейки, допуски уже внутри.</param>
        /// <param name="cap">Границы совмещённого прямоугольника.</param>
        /// <returns>Номер места знака от 1, по порядку снизу вверх.</returns>
        public static int[] Assign(
            IList<double[]> min, IList<double[]> max, IList<int> side,
            double gap, double cap)
        {
            int count = min.Count;
            var parent = Enumerable.Range(0, count).ToArray();
            // Copies are grown as groups merge, so the caller's arrays stay unchanged.
            var low = min.Select(p => (double[])p.Clone()).ToArray();
            var high = max.Select(p => (double[])p.Clone()).ToArray();

            var pairs = new List<(int A, int B, double Distance)>();
            for (int i = 0; i < count; i++)
            for (int j = i + 1; j < count; j++)
            {
                // Only placements from opposite sides pair directly; same-side placements join
                // only through a shared other-side neighbour.
                if (side[i] == side[j])
                {
                    continue;
                }

                // Initial pair distances use the original cells, not grown groups.
                double distance = Distance(min[i], max[i], min[j], max[j]);
                if (distance <= gap + Eps)
                {
                    pairs.Add((i, j, distance));
                }
            }

            // Closest pairs merge first, with index ties broken so the result does not depend on
            // list order.
            foreach ((int A, int B, double _) in
                pairs.OrderBy(p => p.Distance).ThenBy(p => p.A).ThenBy(p => p.B))
            {
                int a = Root(parent, A);
                int b = Root(parent, B);
                // A merge is refused when the combined box would exceed the cap, so one close pair
                // cannot chain a whole run into a single place.
                if (a == b || !FitsInPlace(low[a], high[a], low[b], high[b], cap))
                {
                    continue;
                }

                // The merged group's box is kept at its root, so later checks test the full
                // combined extent.
                parent[b] = a;
                for (int k = 0; k < 3; k++)
                {
                    low[a][k] = Math.Min(low[a][k], low[b][k]);
                    high[a][k] = Math.Max(high[a][k], high[b][k]);
                }
            }

            // Номера – снизу вверх, затем по X и по Y.
            var groups = Enumerable.Range(0, count)
                .GroupBy(i => Root(parent, i))
                .OrderBy(g => low[g.Key][2])
                .ThenBy(g => low[g.Key][0])
                .ThenBy(g => low[g.Key][1])
                .Select((g, index) => new { g, number = index + 1 })
                .ToList();
            // Every placement gets a number from 1 to the group count; lone placements form their
            // own place.
            var result = new int[count];
            foreach (var item in groups)
            {
                foreach (int i in item.g)
                {
                    result[i] = item.number;
                }
            }

            return result;
        }

        /// <summary>
        /// Корень группы с сокращением пути.
        /// </summary>
        private static int Root(int[] parent, int i)
        {
            while (parent[i] != i)
            {
                // Halving the path on each step keeps later lookups short.
                parent[i] = parent[parent[i]];
                i = parent[i];
            }

            return i;
        }

        /// <summary>
        /// Расстояние между прямоугольниками – наибольший зазор по осям.
        /// </summary>
        private static double Distance(double[] minA, double[] maxA, double[] minB, double[] maxB)
        {
            double distance = 0;
            for (int i = 0; i < 3; i++)
            {
                // Gap on each axis is zero when the ranges overlap; the largest axis gap wins,
                // e.g. gaps of 0.3, 0 and 0.1 give 0.3.
                distance = Math.Max(distance,
                    Math.Max(0, Math.Max(minB[i] - maxA[i], minA[i] - maxB[i])));
            }

            return distance;
        }

        /// <summary>
        /// Совмещённый прямоугольник в допуске по каждой оси.
        /// </summary>
        /// <param name="minA">Минимум первого.</param>
        /// <param name="maxA">Максимум первого.</param>
        /// <param name="minB">Минимум второго.</param>
        /// <param name="maxB">Максимум второго.</param>
        /// <param name="cap">Допуск по каждой оси.</param>
        /// <returns>Признак: склейка не портит места расчёта.</returns>
        private static bool FitsInPlace(
            double[] minA, double[] maxA, double[] minB, double[] maxB, double cap)
        {
            for (int i = 0; i < 3; i++)
            {
                double merged = Math.Max(maxA[i], maxB[i]) - Math.Min(minA[i], minB[i]);
                // Допуск не меньше наибольшей из двух клеток.
                double own = Math.Max(maxA[i] - minA[i], maxB[i] - minB[i]);
                // If a single cell already exceeds the cap, it sets the limit on that axis, so
                // oversized cells can still accept neighbours that fit within their extent.
                if (merged > Math.Max(cap, own) + Eps)
                {
                    return false;
                }
            }

            return true;
        }

    }
}
