// Stand-in for BoneLib: the local player's rig and hands (the host sets them when it builds the
// player), and the BoneMenu, whose elements keep their callbacks and can be pressed as a user
// presses them in the menu.
using System;
using System.Collections.Generic;
using Il2CppSLZ.Marrow;
using UnityEngine;

namespace BoneLib
{
    public static class Player
    {
        public static RigManager RigManager { get; set; }
        public static Hand LeftHand { get; set; }
        public static Hand RightHand { get; set; }
    }
}

namespace BoneLib.BoneMenu
{
    public abstract class Element
    {
        protected Element(string name)
        {
            ElementName = name;
        }

        public string ElementName { get; set; }

        /// <summary>What a user's press in the menu does.</summary>
        public abstract void Press();
    }

    public sealed class FunctionElement : Element
    {
        private readonly Action _callback;

        public FunctionElement(string name, Action callback) : base(name) { _callback = callback; }

        public override void Press() { _callback?.Invoke(); }
    }

    /// <summary>A press steps to the next value of the enum, wrapping round.</summary>
    public sealed class EnumElement : Element
    {
        private readonly Action<Enum> _callback;

        public EnumElement(string name, Enum value, Action<Enum> callback) : base(name)
        {
            Value = value;
            _callback = callback;
        }

        public Enum Value { get; private set; }

        public override void Press()
        {
            Array values = Enum.GetValues(Value.GetType());
            Value = (Enum)values.GetValue((Array.IndexOf(values, Value) + 1) % values.Length);
            _callback?.Invoke(Value);
        }
    }

    /// <summary>A press toggles the value.</summary>
    public sealed class BoolElement : Element
    {
        private readonly Action<bool> _callback;

        public BoolElement(string name, bool value, Action<bool> callback) : base(name)
        {
            Value = value;
            _callback = callback;
        }

        public bool Value { get; private set; }

        public override void Press()
        {
            Value = !Value;
            _callback?.Invoke(Value);
        }
    }

    /// <summary>A link on a page that opens a sub-page.</summary>
    public sealed class PageLinkElement : Element
    {
        public PageLinkElement(Page page) : base(page.Name) { }

        public override void Press() { }
    }

    public sealed class Page
    {
        private readonly List<Element> _elements = new List<Element>();
        private readonly List<Page> _pages = new List<Page>();

        private Page(string name)
        {
            Name = name;
        }

        public static Page Root { get; private set; } = new Page("Root");

        public string Name { get; }
        public IReadOnlyList<Element> Elements => _elements;

        /// <summary>A new menu for a fresh start of the game.</summary>
        public static void ResetRoot() { Root = new Page("Root"); }

        public Page CreatePage(string name, Color color, int maxElements, bool createLink)
        {
            var page = new Page(name);
            _pages.Add(page);
            if (createLink) _elements.Add(new PageLinkElement(page));
            return page;
        }

        public FunctionElement CreateFunction(string name, Color color, Action callback) =>
            Add(new FunctionElement(name, callback));

        public EnumElement CreateEnum(string name, Color color, Enum startValue, Action<Enum> callback) =>
            Add(new EnumElement(name, startValue, callback));

        public BoolElement CreateBool(string name, Color color, bool startValue, Action<bool> callback) =>
            Add(new BoolElement(name, startValue, callback));

        public Page FindPage(string name) => _pages.Find(p => p.Name == name);

        public Element Find(string name)
        {
            foreach (Element e in _elements)
                if (e.ElementName == name) return e;
            return null;
        }

        private T Add<T>(T element) where T : Element
        {
            _elements.Add(element);
            return element;
        }
    }
}
