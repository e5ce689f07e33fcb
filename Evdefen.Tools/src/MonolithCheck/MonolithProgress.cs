using System;
using System.Diagnostics;
using System.Linq;

namespace Evdefen.Commands.MonolithCheck
{
    /// <summary>Сверка АР–КЖ: снимок хода расчёта для окна индикатора.</summary>
    internal sealed class MonolithProgressInfo
    {
        public string Stage { get; set; }
        public int Done { get; set; }
        public int Total { get; set; }
        /// <summary>Доля от 0 до 1; меньше нуля — объём этапа неизвестен.</summary>
        public double Fraction { get; set; }
        public TimeSpan Elapsed { get; set; }
        /// <summary>Прогноз остатка; null, пока прогноза нет.</summary>
        public TimeSpan? Remaining { get; set; }
    }

    /// <summary>
    /// Сверка АР–КЖ: ход расчёта по этапам. После SetForecast каждый следующий Begin занимает очередной
    /// этап прогноза; после Cancel ближайший Begin или Step бросает OperationCanceledException.
    /// </summary>
    internal sealed class MonolithProgress
    {
        private readonly Stopwatch _watch = Stopwatch.StartNew();
        private double[] _forecast;
        private int _index = -1;
        private string _stage = "";
        private int _total;

        public Action<MonolithProgressInfo> Changed { get; set; }

        public bool Cancelled { get; private set; }

        public void Cancel()
        {
            Cancelled = true;
        }

        /// <summary>Секунды следующих этапов по порядку.</summary>
        public void SetForecast(double[] stageSeconds)
        {
            _forecast = stageSeconds;
            _index = -1;
        }

        public void Begin(string stage, int total)
        {
            _stage = stage;
            _total = total;
            if (_forecast != null) _index++;
            Step(0);
        }

        public void Step(int done)
        {
            if (Cancelled) throw new OperationCanceledException();
            var share = _total > 0 ? Math.Min(1.0, (double)done / _total) : 0;
            var info = new MonolithProgressInfo
            {
                Stage = _stage,
                Done = done,
                Total = _total,
                Fraction = _total > 0 ? share : -1,
                Elapsed = _watch.Elapsed
            };
            if (_forecast != null && _index >= 0 && _index < _forecast.Length)
            {
                // По прогнозу: пройденные этапы, доля текущего и все следующие.
                double before = _forecast.Take(_index).Sum(), after = _forecast.Skip(_index + 1).Sum();
                double current = _forecast[_index] * (1 - share), all = before + _forecast[_index] + after;
                info.Remaining = TimeSpan.FromSeconds(current + after);
                if (all > 0) info.Fraction = (all - current - after) / all;
            }
            Changed?.Invoke(info);
        }
    }
}
