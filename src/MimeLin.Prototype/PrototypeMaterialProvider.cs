using MimeLin.Core;
using UnityEngine;

namespace MimeLin.Prototype
{
    /// <summary>
    /// Publishes the generated lit material to <see cref="PrototypeMaterials"/> the instant a
    /// scene boots.
    /// </summary>
    /// <remarks>
    /// Runs with <c>[DefaultExecutionOrder(-1000)]</c> so that components reading
    /// <c>PrototypeMaterials.LitTemplate</c> in their own <c>Awake</c> find it already set.
    /// </remarks>
    [DisallowMultipleComponent]
    [DefaultExecutionOrder(-1000)]
    public sealed class PrototypeMaterialProvider : MonoBehaviour
    {
        [SerializeField] private Material _litTemplate;

        public Material LitTemplate { get { return _litTemplate; } }

        /// <summary>
        /// Publishes immediately, so a provider configured after its own Awake still takes effect.
        /// </summary>
        public void Configure(Material litTemplate)
        {
            _litTemplate = litTemplate;
            Apply();
        }

        private void Awake()
        {
            Apply();
        }

        private void Apply()
        {
            // A provider with no template leaves whatever was published earlier in place instead
            // of clearing it.
            if (_litTemplate != null) PrototypeMaterials.LitTemplate = _litTemplate;
        }
    }
}
