/*
 * Keeps an ordered, serialized list of vehicle definitions for a picker, with null-safe lookup by
 * position or by Id.
 */
using System.Collections.Generic;
using UnityEngine;
using MimeLin.Vehicle.Config;

namespace MimeLin.Prototype
{
    /// <summary>
    /// Holds the list the vehicle picker chooses from, as a serialized field.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class VehicleCatalog : MonoBehaviour
    {
        [SerializeField] private List<VehicleDefinition> _definitions = new List<VehicleDefinition>();

        public IReadOnlyList<VehicleDefinition> Definitions { get { return _definitions; } }
        public int Count { get { return _definitions.Count; } }

        /// <summary>
        /// The list is cleared before the null check, so passing null empties the catalog. Null
        /// entries are dropped.
        /// </summary>
        public void SetDefinitions(IEnumerable<VehicleDefinition> definitions)
        {
            _definitions.Clear();
            if (definitions == null) return;
            foreach (var definition in definitions)
                if (definition != null) _definitions.Add(definition);
        }

        public VehicleDefinition At(int index)
        {
            // At(-1) and At(Count) both return null instead of throwing.
            if (index < 0 || index >= _definitions.Count) return null;
            return _definitions[index];
        }

        /// <summary>
        /// Null entries, for example ones set in the inspector, are skipped. Returns the first
        /// match, or -1 when none matches.
        /// </summary>
        public int IndexOf(string id)
        {
            for (int i = 0; i < _definitions.Count; i++)
                if (_definitions[i] != null && _definitions[i].Id == id) return i;
            return -1;
        }
    }
}
