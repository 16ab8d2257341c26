using System;
using System.Collections.Generic;
using MimeLin.Core.Tracks;
using UnityEngine;

namespace MimeLin.Audio
{
    /// <summary>What shapes a car's note. Every field is written as a PLAIN VALUE read from
    /// the manifest.</summary>
    public sealed class EngineEntry
    {
        public readonly string CarId;
        public readonly int Cilindros;
        public readonly Disposicao Disposicao;
        public readonly Inducao Inducao;
        public readonly float Aspereza;
        public readonly float Brilho;
        public readonly float Escape;
        public readonly string Referencia;
        public readonly bool PorConfirmar;
        public readonly string AudioBankId;

        /// <summary>Derived from the roughness rather than stored: a rougher engine plays
        /// slightly lower.</summary>
        public float PitchTrim => 1f + (0.5f - Aspereza) * 0.15f;

        /// <summary>Derived from the brightness, not stored: the low-pass cutoff rises from
        /// 2200 Hz as the brightness goes up.</summary>
        public float CutoffHz => 2200f * Mathf.Pow(9f, Mathf.Clamp01(Brilho));

        /// <summary>How loud the exhaust sits in the car's mix.</summary>
        public float ExhaustGain => Mathf.Lerp(0.75f, 1.15f, Mathf.Clamp01(Escape));

        public EngineEntry(string carId, int cilindros, Disposicao disposicao, Inducao inducao, float aspereza, float brilho, float escape, string referencia, bool porConfirmar, string audioBankId = null)
        {
            CarId = carId;
            // Clamped here so the derived values stay in range: PitchTrim 0.925 to 1.075, CutoffHz
            // 2200 to 19800, ExhaustGain 0.75 to 1.15.
            Cilindros = Mathf.Clamp(cilindros, 1, 16);
            Disposicao = disposicao;
            Inducao = inducao;
            Aspereza = Mathf.Clamp01(aspereza);
            Brilho = Mathf.Clamp01(brilho);
            Escape = Mathf.Clamp01(escape);
            Referencia = referencia;
            PorConfirmar = porConfirmar;
            AudioBankId = audioBankId;
        }

        /// <summary>
        /// The same for every car, whatever the other fields hold.
        /// </summary>
        public float IdleGuess => 850f;

        /// <summary>A generic four-cylinder for a car the manifest does not know.</summary>
        public static EngineEntry Fallback(string carId) =>
            new EngineEntry(carId, 4, Disposicao.Linha, Inducao.Atmosferico, 0.28f, 0.62f, 0.48f, "sem entrada no cadastro", true, null);
    }

    /// <summary>The manifest of engine notes per car. An id it does not recognise is logged
    /// and gets the generic fallback; a later duplicate replaces the earlier entry.</summary>
    public static class EngineCadastro
    {
        // The manifest lives in Resources, which only such a folder ships.
        public const string ManifestResource = "Audio/motores";
        /// <summary>
        /// Loaded once on first use and never reloaded. If the manifest is missing, the empty
        /// result is kept and every car falls back.
        /// </summary>
        static Dictionary<string, EngineEntry> _byCar;

        public static EngineEntry For(string carId)
        {
            // An empty id gets the fallback without loading the manifest or logging.
            if (string.IsNullOrEmpty(carId)) return EngineEntry.Fallback(string.Empty);
            _byCar ??= Load();
            if (_byCar.TryGetValue(carId, out var entry)) return entry;
            // A car with no entry takes the fallback, and the log says so.
            Debug.LogWarning($"[audio] o carro '{carId}' não está no cadastro de motores ('{ManifestResource}'). Vai soar a um quatro cilindros genérico.");
            // Not stored, so each call builds a new fallback and logs again.
            return EngineEntry.Fallback(carId);
        }

        /// <summary>
        /// Only manifest entries are listed, never fallbacks.
        /// </summary>
        public static IEnumerable<EngineEntry> All => (_byCar ??= Load()).Values;

        public static bool HasEntry(string carId) => !string.IsNullOrEmpty(carId) && (_byCar ??= Load()).ContainsKey(carId);

        static Dictionary<string, EngineEntry> Load()
        {
            // Ordinal, so car ids match case-sensitively.
            var result = new Dictionary<string, EngineEntry>(StringComparer.Ordinal);
            var asset = Resources.Load<TextAsset>(ManifestResource);
            if (asset == null)
            {
                Debug.LogError($"[audio] o cadastro de motores '{ManifestResource}' não está debaixo de uma pasta Resources. Todos os carros vão soar ao mesmo motor genérico.");
                return result;
            }
            var document = Json.Parse(asset.text);
            foreach (var item in document["motores"].Items())
            {
                var id = item["id"].AsString("");
                // Items without an id are skipped.
                if (string.IsNullOrEmpty(id)) continue;
                // Assignment rather than Add, so a later duplicate id replaces the earlier one.
                result[id] = new EngineEntry(
                    id, item["cilindros"].AsInt(4),
                    item["disposicao"].AsString("") == "V" ? Disposicao.V : Disposicao.Linha,
                    InducaoOf(item["inducao"].AsString("")),
                    item["aspereza"].AsFloat(0f), item["brilho"].AsFloat(0f), item["escape"].AsFloat(0f),
                    item["referencia"].AsString(""), item["porConfirmar"].AsBool(false),
                    item["audioBankId"].AsString(""));
            }
            return result;
        }

        /// <summary>
        /// Case-sensitive. Unknown or empty text reads as naturally aspirated.
        /// </summary>
        static Inducao InducaoOf(string written) => written switch
        {
            "turbo" => Inducao.Turbo,
            "compressor" => Inducao.Compressor,
            _ => Inducao.Atmosferico,
        };
    }
}
