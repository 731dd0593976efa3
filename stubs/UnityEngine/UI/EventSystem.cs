// Stand-in for the Unity engine (not Unity's code): UIBehaviour, EventSystem (selection) and input modules.
using UnityEngine.UI;

namespace UnityEngine.EventSystems
{
    /// <summary>Base of the UI components.</summary>
    public abstract class UIBehaviour : MonoBehaviour
    {
        /// <summary>Called when the component becomes enabled and active.</summary>
        protected virtual void OnEnable() { }
        /// <summary>Called when the component becomes disabled or inactive.</summary>
        protected virtual void OnDisable() { }
    }

    /// <summary>Keeps the selected UI object; selecting an input field focuses it.</summary>
    public class EventSystem : UIBehaviour
    {
        private GameObject _selected;

        /// <summary>The most recently enabled event system.</summary>
        public static EventSystem current { get; set; }

        /// <summary>The selected UI object, or null.</summary>
        public GameObject currentSelectedGameObject { get { return _selected; } }

        /// <summary>Selects an object, deselecting the previous one.</summary>
        public void SetSelectedGameObject(GameObject selected)
        {
            if (_selected == selected) return;
            GameObject old = _selected;
            _selected = selected;
            Selectable s = old != null ? old.GetComponent<Selectable>() : null;
            if (s != null) s.OnDeselected();
            s = selected != null ? selected.GetComponent<Selectable>() : null;
            if (s != null) s.OnSelected();
        }

        /// <summary>Becomes the current event system.</summary>
        protected override void OnEnable() { current = this; }

        /// <summary>Stops being the current event system.</summary>
        protected override void OnDisable()
        {
            if (current == this) current = null;
        }
    }

    /// <summary>Base of the modules that feed input to an event system.</summary>
    public abstract class BaseInputModule : UIBehaviour { }
}

namespace UnityEngine.InputSystem.UI
{
    /// <summary>The Input System's UI module (a plain component here).</summary>
    public class InputSystemUIInputModule : UnityEngine.EventSystems.BaseInputModule { }
}
