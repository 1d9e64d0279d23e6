// Stand-in for BoneLib (BoneLib, BoneLib.BoneMenu, BoneLib.Notifications) as the Camerium mod
// calls it. Not BoneLib's code: Player answers from the stand-in rig, Hooking has the level events
// the host raises, BoneMenu keeps each page and element with its name, value and callback so the
// host can press or set them by path, and Notifier prints and keeps what it is sent.
using System;
using System.Collections.Generic;
using System.Globalization;
using Il2CppSLZ.Marrow;
using UnityEngine;
using Avatar = Il2CppSLZ.VRMK.Avatar;

namespace BoneLib
{
    public static class Player
    {
        public static RigManager RigManager { get; set; }
        public static Avatar Avatar { get; set; }
        public static Hand LeftHand { get; set; }
        public static Hand RightHand { get; set; }
        public static BaseController LeftController { get; set; }
        public static BaseController RightController { get; set; }
        public static Transform Chest { get; set; }
        public static bool HandsExist => LeftHand != null && RightHand != null;
        public static bool ControllersExist => LeftController != null && RightController != null;
    }

    public struct LevelInfo
    {
        public string title;
    }

    public static class Hooking
    {
        public static event Action<LevelInfo> OnLevelLoaded;
        public static event Action OnLevelUnloaded;

        /// <summary>Stand-in entries: the host raises the level events.</summary>
        public static void RaiseLevelLoaded(LevelInfo info) => OnLevelLoaded?.Invoke(info);
        public static void RaiseLevelUnloaded() => OnLevelUnloaded?.Invoke();
    }
}

namespace BoneLib.Notifications
{
    public class Notification
    {
        public string Title { get; set; }
        public string Message { get; set; }
    }

    public static class Notifier
    {
        /// <summary>Every notification sent, oldest first.</summary>
        public static readonly List<Notification> Sent = new List<Notification>();

        /// <summary>
        /// Unlike BoneLib, which shows the notification to the player in game, this stub only keeps
        /// it in Sent and writes its title and message to the console.
        /// </summary>
        public static void Send(Notification notification)
        {
            Sent.Add(notification);
            Console.WriteLine($"[Notification] {notification.Title}: {notification.Message}");
        }
    }
}

namespace BoneLib.BoneMenu
{
    public abstract class Element
    {
        protected Element(string name, Color color) { ElementName = name; ElementColor = color; }
        public string ElementName { get; }
        public Color ElementColor { get; }
        public Action OnElementChanged;

        /// <summary>Stand-in entry: the host sets the element from text, as a player would.</summary>
        public virtual void SetFromText(string text) => throw new InvalidOperationException(ElementName + " takes no value");
    }

    public class FunctionElement : Element
    {
        readonly Action _callback;
        public FunctionElement(string name, Color color, Action callback) : base(name, color) { _callback = callback; }
        public void Press() => _callback?.Invoke();
    }

    public abstract class ValueElement<T> : Element
    {
        readonly Action<T> _callback;
        protected ValueElement(string name, Color color, T value, Action<T> callback) : base(name, color) { Value = value; _callback = callback; }
        public T Value { get; set; }

        /// <summary>The player's change: the value is stored, then the callback runs.</summary>
        public void Set(T value) { Value = value; _callback?.Invoke(value); OnElementChanged?.Invoke(); }
    }

    public class BoolElement : ValueElement<bool>
    {
        public BoolElement(string name, Color color, bool value, Action<bool> callback) : base(name, color, value, callback) { }
        public override void SetFromText(string text) => Set(bool.Parse(text));
    }

    public class FloatElement : ValueElement<float>
    {
        public FloatElement(string name, Color color, float value, float increment, float min, float max, Action<float> callback)
            : base(name, color, value, callback) { Increment = increment; MinValue = min; MaxValue = max; }
        public float Increment { get; }
        public float MinValue { get; }
        public float MaxValue { get; }
        public override void SetFromText(string text) => Set(Math.Clamp(float.Parse(text, CultureInfo.InvariantCulture), MinValue, MaxValue));
    }

    public class IntElement : ValueElement<int>
    {
        public IntElement(string name, Color color, int value, int increment, int min, int max, Action<int> callback)
            : base(name, color, value, callback) { Increment = increment; MinValue = min; MaxValue = max; }
        public int Increment { get; }
        public int MinValue { get; }
        public int MaxValue { get; }
        public override void SetFromText(string text) => Set(Math.Clamp(int.Parse(text, CultureInfo.InvariantCulture), MinValue, MaxValue));
    }

    public class EnumElement : ValueElement<Enum>
    {
        public EnumElement(string name, Color color, Enum value, Action<Enum> callback) : base(name, color, value, callback) { }
        public override void SetFromText(string text) => Set((Enum)Enum.Parse(Value.GetType(), text, true));
    }

    public class StringElement : ValueElement<string>
    {
        public StringElement(string name, Color color, string value, Action<string> callback) : base(name, color, value, callback) { }
        public override void SetFromText(string text) => Set(text);
    }

    public class Page : Element
    {
        public static Page Root { get; } = new Page("Root", Color.white);

        public Page(string name, Color color) : base(name, color) { }

        public readonly List<Element> Elements = new List<Element>();

        T Add<T>(T el) where T : Element { Elements.Add(el); return el; }

        public Page CreatePage(string name, Color color) => Add(new Page(name, color));
        public FunctionElement CreateFunction(string name, Color color, Action callback) => Add(new FunctionElement(name, color, callback));
        public BoolElement CreateBool(string name, Color color, bool startingValue, Action<bool> callback) => Add(new BoolElement(name, color, startingValue, callback));
        public FloatElement CreateFloat(string name, Color color, float startingValue, float increment, float minValue, float maxValue, Action<float> callback) =>
            Add(new FloatElement(name, color, startingValue, increment, minValue, maxValue, callback));
        public IntElement CreateInt(string name, Color color, int startingValue, int increment, int minValue, int maxValue, Action<int> callback) =>
            Add(new IntElement(name, color, startingValue, increment, minValue, maxValue, callback));
        public EnumElement CreateEnum(string name, Color color, Enum startingValue, Action<Enum> callback) => Add(new EnumElement(name, color, startingValue, callback));
        public StringElement CreateString(string name, Color color, string startingValue, Action<string> callback) => Add(new StringElement(name, color, startingValue, callback));

        /// <summary>
        /// The element at a path of names below this page, e.g. "Camerium/Lens/Zoom"; a name may
        /// hold a slash itself ("Start / Stop REC"), so the longest name that fits is tried first.
        /// Among elements of one name the last one made wins.
        /// </summary>
        public Element Find(string path)
        {
            for (int cut = path.Length; cut > 0; cut = path.LastIndexOf('/', cut - 1))
            {
                var el = Elements.FindLast(e => e.ElementName == path.Substring(0, cut));
                if (el != null && cut == path.Length) return el;
                if (el is Page page && page.TryFind(path.Substring(cut + 1), out var found)) return found;
            }
            throw new KeyNotFoundException(path);
        }

        bool TryFind(string path, out Element found)
        {
            try { found = Find(path); return true; }
            catch (KeyNotFoundException) { found = null; return false; }
        }
    }

    public static class Menu
    {
        public class Dialog
        {
            public string Title, Message;
            public Action Confirm, Cancel;
        }

        /// <summary>The dialog waiting for an answer, if any.</summary>
        public static Dialog Open { get; private set; }

        public static void DisplayDialog(string title, string message, Texture2D icon = null, Action confirmAction = null, Action denyAction = null)
        {
            Open = new Dialog { Title = title, Message = message, Confirm = confirmAction, Cancel = denyAction };
        }

        /// <summary>Stand-in entry: the host answers the open dialog.</summary>
        public static void Answer(bool yes)
        {
            var d = Open ?? throw new InvalidOperationException("no dialog is open");
            Open = null;
            (yes ? d.Confirm : d.Cancel)?.Invoke();
        }
    }
}
