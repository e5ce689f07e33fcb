/*
 * Holds a rough pre-run time estimate and renders it as one Russian text line; a non-null Problem
 * replaces the whole text.
 */
using System;

namespace Evdefen.Commands.MonolithCheck
{
    /// <summary>Грубая оценка времени сверки до её запуска.</summary>
    internal sealed class MonolithEstimate
    {
        public int Elements { get; set; }
        public int Pairs { get; set; }
        public double Seconds { get; set; }
        public bool Calibrated { get; set; }
        public string Problem { get; set; }

        public string Text => Problem != null ? Problem :
            $"≈ {Elements} элементов, {Pairs} пар — {Duration(Seconds)}" +
            (Calibrated ? "" : " (первая оценка, ориентировочно)");

        public static string Duration(double seconds)
        {
            if (seconds < 5) return "несколько секунд";
            // Rounds to 5 seconds, e.g. 37 s gives 35 s, while 95 s gives 2 min and 4000 s gives
            // 67 min.
            if (seconds < 90) return "около " + ((int)(Math.Round(seconds / 5) * 5)) + " с";
            if (seconds < 5400) return "около " + Math.Max(2, (int)Math.Round(seconds / 60)) + " мин";
            // From 5400 s shown in hours with one decimal, e.g. 7200 s gives 2 h.
            return "около " + Math.Round(seconds / 3600, 1) + " ч";
        }
    }
}
