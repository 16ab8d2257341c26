using UnityEngine;

namespace MimeLin.Audio
{
    /// <summary>Disposição dos cilindros do motor: em linha ou em V.</summary>
    public enum Disposicao : byte { Linha, V }

    /// <summary>
    /// De onde vem o ar das explosões.
    /// </summary>
    public enum Inducao : byte
    {
        /// <summary>Aspiração natural.</summary>
        Atmosferico,
        /// <summary>Turbo a gases de escape.</summary>
        Turbo,
        /// <summary>Compressor mecânico.</summary>
        Compressor,
    }
}
