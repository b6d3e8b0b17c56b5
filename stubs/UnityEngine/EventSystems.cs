// Stand-in of the engine's UI event system (UnityEngine.EventSystems): a raycast finds the
// active UI graphics whose screen rect holds the point, topmost first.
using System.Collections.Generic;
using System.Linq;
using UnityEngine.UI;

namespace UnityEngine.EventSystems
{
    public class EventSystem : MonoBehaviour
    {
        public static EventSystem current => Object.Live.OfType<EventSystem>().FirstOrDefault(e => e.enabled);

        /// <summary>
        /// Results are appended to whatever the list already holds; Unity's RaycastAll clears the
        /// list first.
        /// </summary>
        public void RaycastAll(PointerEventData data, List<RaycastResult> results)
        {
            var c = new Vector3[4];
            foreach (var g in Object.Live.OfType<Graphic>().Reverse())
            {
                if (!g.raycastTarget || !g.enabled || !g.gameObject.activeInHierarchy || !(g.transform is RectTransform rt)) continue;
                rt.GetWorldCorners(c);
                if (data.position.x >= c[0].x && data.position.x <= c[2].x && data.position.y >= c[0].y && data.position.y <= c[2].y)
                    results.Add(new RaycastResult { gameObject = g.gameObject });
            }
        }
    }

    public class PointerEventData
    {
        public PointerEventData(EventSystem eventSystem) { }
        public Vector2 position { get; set; }
    }

    public struct RaycastResult
    {
        public GameObject gameObject { get; set; }
    }
}
