// Stands in for the Input System's UI module (UnityEngine.InputSystem.UI): a component that keeps its settings.
using UnityEngine.EventSystems;

namespace UnityEngine.InputSystem.UI
{
    /// <summary>
    /// Only one of the Input System's three pointer behaviours exists here.
    /// </summary>
    public enum UIPointerBehavior { SingleMouseOrPenButMultiTouchAndTrack }

    public class InputSystemUIInputModule : BaseInputModule
    {
        public UIPointerBehavior pointerBehavior { get; set; }
    }
}
