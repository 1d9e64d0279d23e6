// Stand-in for Unity's Input System keyboard (UnityEngine.InputSystem) as the Camerium mod reads
// it. Not Unity's code: the host sets each key's state before a frame and the loader latches it
// after.
using System.Collections.Generic;

namespace UnityEngine.InputSystem
{
    public class KeyControl
    {
        bool _down, _wasDown;
        public bool isPressed => _down;
        public bool wasPressedThisFrame => _down && !_wasDown;

        /// <summary>Stand-in entry: the host holds or lets go of the key for the coming frame.</summary>
        public void Set(bool down) { _down = down; }
        internal void EndFrame() { _wasDown = _down; }
    }

    public class Keyboard
    {
        public static Keyboard current { get; set; } = new Keyboard();

        public KeyControl f4Key { get; } = new KeyControl();
        public KeyControl f5Key { get; } = new KeyControl();
        public KeyControl f6Key { get; } = new KeyControl();
        public KeyControl f7Key { get; } = new KeyControl();
        public KeyControl f8Key { get; } = new KeyControl();
        public KeyControl f9Key { get; } = new KeyControl();
        public KeyControl f10Key { get; } = new KeyControl();
        public KeyControl pageUpKey { get; } = new KeyControl();
        public KeyControl pageDownKey { get; } = new KeyControl();
        public KeyControl homeKey { get; } = new KeyControl();
        public KeyControl endKey { get; } = new KeyControl();

        /// <summary>The keys by their names on the keyboard (F4..F10, PageUp, PageDown, Home, End).</summary>
        public IReadOnlyDictionary<string, KeyControl> Keys { get; }

        public Keyboard()
        {
            Keys = new Dictionary<string, KeyControl>(System.StringComparer.OrdinalIgnoreCase)
            {
                ["F4"] = f4Key, ["F5"] = f5Key, ["F6"] = f6Key, ["F7"] = f7Key, ["F8"] = f8Key, ["F9"] = f9Key, ["F10"] = f10Key,
                ["PageUp"] = pageUpKey, ["PageDown"] = pageDownKey, ["Home"] = homeKey, ["End"] = endKey,
            };
        }

        /// <summary>Stand-in entry: the loader latches every key after the frame.</summary>
        public void EndFrame() { foreach (var k in Keys.Values) k.EndFrame(); }
    }
}
