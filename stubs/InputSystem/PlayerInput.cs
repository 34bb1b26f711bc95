// Stand-in for the Input System's PlayerInput (UnityEngine.InputSystem) in "Invoke Unity Events" mode: enables its
// actions and calls the listeners wired per action (as a scene's action events) with every callback context.
using System;
using System.Collections.Generic;

namespace UnityEngine.InputSystem
{
    public class PlayerInput : MonoBehaviour
    {
        private readonly Dictionary<string, Action<InputAction.CallbackContext>> actionEvents = new Dictionary<string, Action<InputAction.CallbackContext>>();

        public InputActionAsset actions { get; set; }

        // Host: wires a method to an action's event, e.g. AddListener("Interact", delivery.OnPlace).
        public void AddListener(string actionName, Action<InputAction.CallbackContext> listener)
        {
            actionEvents.TryGetValue(actionName, out var existing);
            actionEvents[actionName] = existing + listener;
        }

        private void OnEnable()
        {
            if (actions == null) return;
            foreach (InputAction a in actions.actions)
            {
                a.started += Dispatch;
                a.performed += Dispatch;
                a.canceled += Dispatch;
                a.Enable();
            }
        }

        private void OnDisable()
        {
            if (actions == null) return;
            foreach (InputAction a in actions.actions)
            {
                a.Disable();
                a.started -= Dispatch;
                a.performed -= Dispatch;
                a.canceled -= Dispatch;
            }
        }

        private void Dispatch(InputAction.CallbackContext context)
        {
            if (actionEvents.TryGetValue(context.action.name, out var listener)) listener(context);
        }
    }
}
