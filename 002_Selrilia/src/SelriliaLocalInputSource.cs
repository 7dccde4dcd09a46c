/*
 * Each frame, reads Unity's legacy Input state, turns it into SelriliaInputEvent records and hands
 * each one to the SelriliaInputDispatcher on the same GameObject, tagged as a LocalUnity source.
 * Events go out in a fixed order per frame: absolute position, movement delta, mouse buttons 0 to
 * 2, wheel, then keys. The only state kept between frames is the previous mouse position used for
 * the delta.
 */
using UnityEngine;

[RequireComponent(typeof(SelriliaInputDispatcher))]
public class SelriliaLocalInputSource : MonoBehaviour
{
    SelriliaInputDispatcher dispatcher;
    Vector3 lastMousePosition;

    void Awake()
    {
        dispatcher = GetComponent<SelriliaInputDispatcher>();
        // Seeding with the current position limits the first frame's delta to motion since Awake,
        // not the distance from the origin.
        lastMousePosition = Input.mousePosition;
    }

    void Update()
    {
        if (dispatcher == null)
            return;

        Vector3 mousePosition = Input.mousePosition;
        // Unity measures mouse y up from the bottom edge, and this event uses a top-left origin:
        // on a 1080-pixel-high screen, y 100 becomes 980. It is sent every frame, even when the
        // mouse is still.
        dispatcher.Dispatch(new SelriliaNative.SelriliaInputEvent {
            eventType = (uint)SelriliaNative.SelriliaInputEventType.MousePosition,
            x = mousePosition.x,
            y = Screen.height - mousePosition.y
        }, SelriliaNative.SelriliaInputSource.LocalUnity);

        Vector3 mouseDelta = mousePosition - lastMousePosition;
        // The threshold is on the squared length, so a move shorter than about 0.03 pixels sends
        // no MouseMove; dy is negated to match the flipped y axis.
        if (mouseDelta.sqrMagnitude > 0.001f) {
            dispatcher.Dispatch(new SelriliaNative.SelriliaInputEvent {
                eventType = (uint)SelriliaNative.SelriliaInputEventType.MouseMove,
                dx = mouseDelta.x,
                dy = -mouseDelta.y
            }, SelriliaNative.SelriliaInputSource.LocalUnity);
        }
        lastMousePosition = mousePosition;

        // Down and up are checked separately, so a click that starts and ends in one frame sends
        // both a pressed 1 and a pressed 0 event.
        EmitMouseButton(0);
        EmitMouseButton(1);
        EmitMouseButton(2);

        Vector2 scrollDelta = Input.mouseScrollDelta;
        if (scrollDelta.sqrMagnitude > 0.001f) {
            dispatcher.Dispatch(new SelriliaNative.SelriliaInputEvent {
                eventType = (uint)SelriliaNative.SelriliaInputEventType.MouseWheel,
                wheelDeltaX = scrollDelta.x,
                wheelDeltaY = scrollDelta.y
            }, SelriliaNative.SelriliaInputSource.LocalUnity);
        }

        // Only these two keys are forwarded; the second argument goes out unchanged as the event's
        // scancode.
        EmitKey(KeyCode.Space, 0x39);
        EmitKey(KeyCode.R, 0x13);
    }

    void EmitMouseButton(uint button)
    {
        if (Input.GetMouseButtonDown((int)button)) {
            dispatcher.Dispatch(new SelriliaNative.SelriliaInputEvent {
                eventType = (uint)SelriliaNative.SelriliaInputEventType.MouseButton,
                button = button,
                pressed = 1
            }, SelriliaNative.SelriliaInputSource.LocalUnity);
        }
        if (Input.GetMouseButtonUp((int)button)) {
            dispatcher.Dispatch(new SelriliaNative.SelriliaInputEvent {
                eventType = (uint)SelriliaNative.SelriliaInputEventType.MouseButton,
                button = button,
                pressed = 0
            }, SelriliaNative.SelriliaInputSource.LocalUnity);
        }
    }

    void EmitKey(KeyCode keyCode, uint scancode)
    {
        if (Input.GetKeyDown(keyCode)) {
            dispatcher.Dispatch(new SelriliaNative.SelriliaInputEvent {
                eventType = (uint)SelriliaNative.SelriliaInputEventType.Keyboard,
                scancode = scancode,
                pressed = 1
            }, SelriliaNative.SelriliaInputSource.LocalUnity);
        }
        if (Input.GetKeyUp(keyCode)) {
            dispatcher.Dispatch(new SelriliaNative.SelriliaInputEvent {
                eventType = (uint)SelriliaNative.SelriliaInputEventType.Keyboard,
                scancode = scancode,
                pressed = 0
            }, SelriliaNative.SelriliaInputSource.LocalUnity);
        }
    }
}
