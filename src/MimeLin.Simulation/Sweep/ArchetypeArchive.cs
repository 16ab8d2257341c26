using UnityEngine;

namespace MimeLin.Simulation.Sweep
{
    /// <summary>
    /// O arquivo dos arquétipos: uma faixa por fração de condução lateral, e em cada faixa fica o resultado qualificado mais rápido.
    /// </summary>
    public sealed class ArchetypeArchive
    {
        /// <summary>Largura de cada faixa, em fração de condução lateral.</summary>
        public const float DefaultBinWidth = 0.05f;

        private readonly ArchetypeTrialResult[] _bins;
        private readonly float _binWidth;
        private readonly int _departureAllowance;

        /// <summary>Um arquivo vazio, com a tolerância de saídas e a largura de faixa dadas.</summary>
        public ArchetypeArchive(int departureAllowance = 0, float binWidth = DefaultBinWidth)
        {
            // Width is clamped to [0.001, 1], and the bin count is ceil(1 / width). A width of
            // 0.25 gives 4 bins, starting at 0, 0.25, 0.5 and 0.75.
            _binWidth = Mathf.Clamp(binWidth, 0.001f, 1f);
            // The allowance is not clamped. It goes unchanged to Qualifies and Seconds, so every
            // comparison in this archive uses the same allowance.
            _departureAllowance = departureAllowance;
            _bins = new ArchetypeTrialResult[Mathf.CeilToInt(1f / _binWidth)];
        }

        public int BinCount => _bins.Length;

        public float BinWidth => _binWidth;

        public int DepartureAllowance => _departureAllowance;

        /// <summary>A solução que ficou numa faixa, ou null.</summary>
        public ArchetypeTrialResult At(int bin) => bin < 0 || bin >= _bins.Length ? null : _bins[bin];

        /// <summary>A fração lateral onde uma faixa começa.</summary>
        public float LowerFraction(int bin) => bin * _binWidth;

        /// <summary>Quantas faixas já têm solução.</summary>
        public int Occupied
        {
            get
            {
                int filled = 0;
                // Recounted on every read, one pass over all bins.
                for (int bin = 0; bin < _bins.Length; bin++) if (_bins[bin] != null) filled++;
                return filled;
            }
        }

        /// <summary>A faixa onde um perfil de condução cai.</summary>
        public int BinOf(in BehaviourMetrics behaviour)
            => Mathf.Clamp(Mathf.FloorToInt(Mathf.Clamp01(behaviour.LateralFraction) / _binWidth), 0, _bins.Length - 1);

        /// <summary>Oferece uma solução. Devolve se ela passou a ser o campeão de uma faixa.</summary>
        public bool Offer(ArchetypeTrialResult result)
        {
            // Null and non-qualifying results never enter the archive.
            if (result == null || !result.Qualifies(_departureAllowance)) return false;

            // A lateral fraction of exactly 1.0 would index one past the end, so BinOf clamps it
            // into the last bin. With width 0.25, 1.0 / 0.25 = 4 is clamped to 3.
            int bin = BinOf(result.Behaviour);
            ArchetypeTrialResult incumbent = _bins[bin];
            // On a tie the incumbent stays. Only a strictly faster time replaces it.
            if (incumbent != null && incumbent.Seconds(_departureAllowance) <= result.Seconds(_departureAllowance)) return false;

            _bins[bin] = result;
            return true;
        }

        /// <summary>A solução com o melhor tempo de entre todas as faixas.</summary>
        public ArchetypeTrialResult Racer
        {
            get
            {
                ArchetypeTrialResult fastest = null;
                for (int bin = 0; bin < _bins.Length; bin++)
                {
                    ArchetypeTrialResult candidate = _bins[bin];
                    // The strict comparison means a tie goes to the lower bin.
                    if (candidate != null && (fastest == null || candidate.Seconds(_departureAllowance) < fastest.Seconds(_departureAllowance))) fastest = candidate;
                }
                return fastest;
            }
        }

        /// <summary>A solução da faixa mais lateral preenchida.</summary>
        public ArchetypeTrialResult Drifter
        {
            get
            {
                // Picks the most lateral filled bin whatever its time, so it can differ from
                // Racer.
                for (int bin = _bins.Length - 1; bin >= 0; bin--) if (_bins[bin] != null) return _bins[bin];
                return null;
            }
        }

        /// <summary>A faixa mais lateral preenchida, ou -1.</summary>
        public int HighestOccupiedBin
        {
            get
            {
                for (int bin = _bins.Length - 1; bin >= 0; bin--) if (_bins[bin] != null) return bin;
                return -1;
            }
        }
    }
}
