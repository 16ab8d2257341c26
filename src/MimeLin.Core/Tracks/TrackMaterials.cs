using UnityEngine;

namespace MimeLin.Core.Tracks
{
    /// <summary>
    /// Os materiais que dão cor à geometria gerada da pista, carregados de <c>Resources</c>.
    /// </summary>
    public sealed class TrackMaterials : ScriptableObject
    {
        public const string ResourcePath = "TrackMaterials";

        public Material Asphalt;
        public Material RunoffAsphalt;
        public Material PitLane;
        public Material Kerb;
        public Material Grass;
        public Material Barrier;

        /// <summary>Placa de 100 m.</summary>
        public Material MarkerHundred;

        /// <summary>Placa de 50 m.</summary>
        public Material MarkerFifty;

        /// <summary>Abaixo de 100 m, a placa de 50; senão, a de 100. Serve às duas bordas.</summary>
        public Material ForMarker(int distanceMetres) => distanceMetres < 100 ? MarkerFifty : MarkerHundred;

        /// <summary>
        /// The cache is static. After one failed load, every later call returns null without
        /// retrying until statics are reset.
        /// </summary>
        private static TrackMaterials _loaded;
        private static bool _tried;

        /// <summary>Carrega uma única vez; se faltar, registra erro: sem isto a pista sai sem material nenhum.</summary>
        public static TrackMaterials Load()
        {
            if (_tried) { return _loaded; }
            _tried = true;

            _loaded = Resources.Load<TrackMaterials>(ResourcePath);
            // This uses UnityEngine.Object's overloaded null check, which also treats a destroyed
            // asset as missing.
            if (_loaded == null)
            {
                Debug.LogError("[MimeLin] no 'TrackMaterials' under Resources — a shaped track will render untextured. Rebuild it with Tools > MimeLin > Rebuild Track Materials.");
            }
            return _loaded;
        }

        /// <summary>
        /// Unity's null check is written out because ?? would bypass it. Runoff and pit lane fall
        /// back to asphalt, and barrier falls back to grass. Asphalt and kerb have no fallback and
        /// may return null.
        /// </summary>
        public Material For(SurfaceKind kind) => kind switch
        {
            SurfaceKind.Asphalt => Asphalt,
            SurfaceKind.RunoffAsphalt => RunoffAsphalt != null ? RunoffAsphalt : Asphalt,
            SurfaceKind.PitLane => PitLane != null ? PitLane : Asphalt,
            SurfaceKind.Kerb => Kerb,
            SurfaceKind.Barrier => Barrier != null ? Barrier : Grass,
            _ => Grass,
        };
    }
}
