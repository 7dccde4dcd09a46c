/*
 * Turns controller input into Unity-side state and events. Each frame, Update clears the per-frame
 * wheel and text values, drains up to 128 native events from the remote client and passes each
 * through Dispatch. Dispatch converts an event, updates the held state, then raises OnInputEvent.
 * The held state covers keys by scancode, mouse buttons, the normalized pointer, the summed wheel
 * and the typed text. Dispatch is public, so other sources such as LocalUnity can feed the same
 * state, and the query methods reflect whatever was dispatched last.
 */
using System.Collections.Generic;
using System.Text;
using UnityEngine;

/// <summary>
/// Dispatches controller input events into Unity.
/// </summary>
public class SelriliaInputDispatcher : MonoBehaviour {
   public struct InputEvent {
      public SelriliaNative.SelriliaInputSource source;
      public SelriliaNative.SelriliaInputEventType eventType;
      public uint key;
      public uint scancode;
      public uint button;
      public bool pressed;
      public uint displayId;
      public Vector2 position;
      public Vector2 delta;
      public Vector2 wheelDelta;
      public uint unicodeCodepoint;
      public char character;
   }

   public static SelriliaInputDispatcher Instance { get; private set; }
   public event System.Action<InputEvent> OnInputEvent;

   /// <summary>
   /// Ranges from 0 to 1 on both axes with y pointing up, and starts at the centre.
   /// </summary>
   public Vector2 NormalizedMousePosition { get; private set; } = new Vector2(0.5f, 0.5f);
   public Vector2 WheelDelta { get; private set; }
   public SelriliaNative.SelriliaInputSource LastSource { get; private set; }
   /// <summary>
   /// TextInput is assigned only at the end of Update, from the characters collected during that
   /// poll.
   /// </summary>
   public string TextInput { get; private set; } = string.Empty;
   public Vector2 RemoteSurfaceSize => remoteSurfaceSize;

   /// <summary>
   /// Reused on every poll, which caps one frame at 128 native events.
   /// </summary>
   private readonly SelriliaNative.SelriliaInputEvent[] nativeEvents = new SelriliaNative.SelriliaInputEvent[128];
   /// <summary>
   /// Holds buttons 0 to 7; events for higher buttons change no state.
   /// </summary>
   private readonly bool[] mouseButtons = new bool[8];
   private readonly HashSet<uint> pressedKeys = new HashSet<uint>();
   private readonly StringBuilder textInputBuilder = new StringBuilder(32);
   /// <summary>
   /// Divides positions and deltas during normalization; it stays 1920×1080 until
   /// ConfigureRemoteSurface is called.
   /// </summary>
   private Vector2 remoteSurfaceSize = new Vector2(1920f, 1080f);
   /// <summary>
   /// Limits the keyboard debug log to the first 20 remote key events.
   /// </summary>
   private int loggedKeyboardEvents;

   private void Awake() {
      // The most recently awakened component becomes Instance; OnDestroy clears it only if no
      // other component has replaced it.
      Instance = this;
   }

   private void OnDestroy() {
      if (Instance == this) {
         Instance = null;
      }
   }

   public void ConfigureRemoteSurface(int width, int height) {
      // Each side is kept at 1 or more so the divisions in normalization never divide by zero.
      remoteSurfaceSize = new Vector2(Mathf.Max(1, width), Mathf.Max(1, height));
   }

   private void Update() {
      // The reset runs before the library check, so stale wheel and text values clear even when
      // nothing is polled.
      WheelDelta = Vector2.zero;
      textInputBuilder.Length = 0;
      TextInput = string.Empty;

      // The native poll drains the events received from the remote client.
      if (!SelriliaNative.IsLoaded) {
         return;
      }
      int count = SelriliaNative.selrilia_poll_input_events(nativeEvents, (uint)nativeEvents.Length);
      for (int i = 0; i < count; i++) {
         Dispatch(nativeEvents[i], SelriliaNative.SelriliaInputSource.RemoteClient);
      }
      TextInput = textInputBuilder.ToString();
   }

   public bool GetMouseButton(uint button) {
      // Buttons outside the array read as released.
      return button < mouseButtons.Length && mouseButtons[button];
   }

   public bool GetKey(uint scancode) {
      return pressedKeys.Contains(scancode);
   }

   public void Dispatch(SelriliaNative.SelriliaInputEvent nativeEvent, SelriliaNative.SelriliaInputSource source) {
      InputEvent evt = Convert(nativeEvent, source);
      // State is applied before the listeners run, so a handler calling GetKey or GetMouseButton
      // already sees this event.
      ApplyState(evt);

      if (source == SelriliaNative.SelriliaInputSource.RemoteClient && evt.eventType == SelriliaNative.SelriliaInputEventType.Keyboard && loggedKeyboardEvents < 20) {
         loggedKeyboardEvents++;
         Debug.Log($"Selrilia remote keyboard scancode={evt.scancode} pressed={evt.pressed}");
      }

      OnInputEvent?.Invoke(evt);
   }

   private InputEvent Convert(SelriliaNative.SelriliaInputEvent nativeEvent, SelriliaNative.SelriliaInputSource source) {
      return new InputEvent {
         source = source,
         eventType = (SelriliaNative.SelriliaInputEventType)nativeEvent.eventType,
         key = nativeEvent.key,
         scancode = nativeEvent.scancode,
         button = nativeEvent.button,
         pressed = nativeEvent.pressed != 0,
         displayId = nativeEvent.displayId,
         position = new Vector2(nativeEvent.x, nativeEvent.y),
         delta = new Vector2(nativeEvent.dx, nativeEvent.dy),
         wheelDelta = new Vector2(nativeEvent.wheelDeltaX, nativeEvent.wheelDeltaY),
         unicodeCodepoint = nativeEvent.unicodeCodepoint,
         character = nativeEvent.unicodeCodepoint != 0 ? (char)nativeEvent.unicodeCodepoint : '\0'
      };
   }

   private void ApplyState(InputEvent evt) {
      LastSource = evt.source;

      switch (evt.eventType) {
         case SelriliaNative.SelriliaInputEventType.Keyboard:
            // Key state is updated before the event is passed to the listeners.
            if (evt.pressed) {
               pressedKeys.Add(evt.scancode);
            }
            else {
               pressedKeys.Remove(evt.scancode);
            }
            break;

         case SelriliaNative.SelriliaInputEventType.Unicode:
            if (evt.character != '\0') {
               textInputBuilder.Append(evt.character);
            }
            break;

         case SelriliaNative.SelriliaInputEventType.MousePosition:
            NormalizedMousePosition = NormalizePosition(evt.position);
            break;

         case SelriliaNative.SelriliaInputEventType.MouseMove:
            // The local source sends the absolute position first, which already holds this move.
            if (evt.source == SelriliaNative.SelriliaInputSource.LocalUnity) break;
            // Converts the relative move into surface fractions; for example, dx 96 on a 1920-wide
            // surface moves right by 0.05. Since y points up, dy is subtracted, and the result is
            // clamped to the surface.
            NormalizedMousePosition = new Vector2(
               Mathf.Clamp01(NormalizedMousePosition.x + evt.delta.x / remoteSurfaceSize.x),
               Mathf.Clamp01(NormalizedMousePosition.y - evt.delta.y / remoteSurfaceSize.y)
            );
            break;

         case SelriliaNative.SelriliaInputEventType.MouseButton:
            if (evt.button < mouseButtons.Length) {
               mouseButtons[evt.button] = evt.pressed;
            }
            break;

         case SelriliaNative.SelriliaInputEventType.MouseWheel:
            WheelDelta += evt.wheelDelta;
            break;
      }
   }

   /// <summary>
   /// Pixel positions become fractions with y flipped, so (960, 270) on 1920×1080 gives (0.5,
   /// 0.75).
   /// </summary>
   private Vector2 NormalizePosition(Vector2 position) {
      return new Vector2(
         Mathf.Clamp01(position.x / remoteSurfaceSize.x),
         Mathf.Clamp01(1f - position.y / remoteSurfaceSize.y)
      );
   }
}
