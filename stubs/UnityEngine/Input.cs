// Stand-in for Unity's Input System keyboard (Unity can't be had here): the host presses keys through Keyboard.Press,
// and a key reads as pressed this frame only during the frame that follows the press.
namespace UnityEngine.InputSystem
{
    public enum Key { None, Space, Enter, Tab, Escape, F1 = 94, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12 }

    public sealed class KeyControl
    {
        internal int pressedFrame = -1;
        public bool wasPressedThisFrame { get { return pressedFrame == Time.frameCount; } }
    }

    public sealed class Keyboard
    {
        readonly System.Collections.Generic.Dictionary<Key, KeyControl> keys = new System.Collections.Generic.Dictionary<Key, KeyControl>();
        public static Keyboard current { get; } = new Keyboard();

        public KeyControl this[Key key]
        {
            get
            {
                if (!keys.TryGetValue(key, out var control)) keys[key] = control = new KeyControl();
                return control;
            }
        }

        // Stand-in entry for the host: the key goes down before the next frame's scripts run.
        public void Press(Key key) { this[key].pressedFrame = Time.frameCount + 1; }
    }
}
