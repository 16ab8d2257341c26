using MimeLin.Core;
using UnityEngine;
using UnityEngine.EventSystems;

namespace MimeLin.Client.Presentation
{
    /// <summary>
    /// Turns the showroom car as the player drags across its picture.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class ShowroomOrbitDrag : MonoBehaviour, IDragHandler
    {
        /// <summary>Degrees of yaw per pixel dragged sideways.</summary>
        public const float DegreesPerPixel = 0.4f;

        public ICarStage Stage { get; set; }

        public void OnDrag(PointerEventData eventData)
        {
            // Only sideways movement turns the car: a 100-pixel drag is 40 degrees. With no stage
            // set, drags do nothing.
            Stage?.RotateView(eventData.delta.x * DegreesPerPixel);
        }
    }
}
