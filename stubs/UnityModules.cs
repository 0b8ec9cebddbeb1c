// Stand-ins for the engine's UI, TextMeshPro, UnityEvents and the Input System: only the members
// that the plug-in and the host use. Input state is set by the host.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.UI
{
    public class Image : Behaviour
    {
        public Color color = Color.white;
        public Sprite sprite;
    }
}

namespace TMPro
{
    public class TMP_Text : UnityEngine.MonoBehaviour
    {
        public string text;
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public class UnityEvent
    {
        readonly List<UnityAction> listeners = new();
        public void AddListener(UnityAction call) => listeners.Add(call);
        public void Invoke() { foreach (var call in listeners.ToList()) call(); }
    }
}

namespace UnityEngine.InputSystem
{
    public static class InputSystem
    {
        public static InputActionAsset actions = new();
    }

    public class InputActionAsset
    {
        readonly List<InputAction> defined = new();

        /// <summary>Stand-in only: the game defines an action.</summary>
        public InputAction AddAction(string name)
        {
            var action = new InputAction { name = name, enabled = true };
            defined.Add(action);
            return action;
        }

        /// <summary>
        /// Exact name only here; the Input System also accepts an action ID or a "map/action" path
        /// and ignores case.
        /// </summary>
        public InputAction FindAction(string actionNameOrId, bool throwIfNotFound = false)
            => defined.FirstOrDefault(a => a.name == actionNameOrId)
               ?? (throwIfNotFound ? throw new System.ArgumentException($"No action {actionNameOrId}") : null);
    }

    public class InputAction
    {
        public string name;
        public bool enabled;
        public void Enable() => enabled = true;
        public void Disable() => enabled = false;
    }

    public class Mouse
    {
        /// <summary>
        /// Never null here, unlike the Input System, where it is null when no mouse is attached.
        /// </summary>
        public static Mouse current = new();
        public Vector2Control delta = new();
    }

    public class Keyboard
    {
        public static Keyboard current = new();
        public ButtonControl anyKey = new();
    }

    public class Vector2Control
    {
        public Vector2 value;
        public Vector2 ReadValue() => value;
    }

    public class ButtonControl
    {
        public bool isPressed;
    }
}
