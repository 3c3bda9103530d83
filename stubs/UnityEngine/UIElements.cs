// Stand-in for Unity's UI Toolkit (UnityEngine.UIElements): an element tree built from .uxml files,
// with the members that src/ calls and the internal hooks the Player uses to click, set and print.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Xml.Linq;

namespace UnityEngine.UIElements
{
    public enum DisplayStyle { Flex, None }

    public class IStyle
    {
        public DisplayStyle display;
    }

    public class ChangeEvent<T>
    {
        public T newValue { get; internal set; }
    }

    public class IVisualElementScheduler
    {
        /// <summary>Runs the action on the main thread before the next frame.</summary>
        public void Execute(Action timerUpdateEvent) => SynchronizationContext.Current.Post(_ => timerUpdateEvent(), null);
    }

    public class VisualElement
    {
        readonly List<VisualElement> _children = new List<VisualElement>();
        readonly List<Delegate> _callbacks = new List<Delegate>();
        internal readonly HashSet<string> classes = new HashSet<string>();
        internal VisualElement parent;
        internal bool enabledSelf = true;

        public string name { get; set; }
        public IStyle style { get; } = new IStyle();
        public IVisualElementScheduler schedule { get; } = new IVisualElementScheduler();
        internal bool enabledInHierarchy => enabledSelf && (parent == null || parent.enabledInHierarchy);
        internal IEnumerable<VisualElement> Children() => _children;
        internal IEnumerable<VisualElement> Descendants() => _children.SelectMany(c => c.Descendants()).Prepend(this);

        public T Q<T>(string name) where T : VisualElement => Descendants().OfType<T>().FirstOrDefault(e => e.name == name);

        /// <summary>
        /// Unlike Unity, the child is not taken out of a previous parent first, so it can sit in
        /// two child lists.
        /// </summary>
        public void Add(VisualElement child)
        {
            child.parent = this;
            _children.Add(child);
        }

        /// <summary>
        /// The removed children keep their parent link here; Unity detaches them, so their parent
        /// becomes null.
        /// </summary>
        public void Clear() => _children.Clear();
        public void SetEnabled(bool value) => enabledSelf = value;

        public void EnableInClassList(string className, bool enable)
        {
            if (enable) classes.Add(className);
            else classes.Remove(className);
        }

        public void RegisterCallback<TEventType>(Action<TEventType> callback) => _callbacks.Add(callback);

        internal void SendEvent<TEventType>(TEventType evt)
        {
            foreach (var callback in _callbacks.OfType<Action<TEventType>>().ToList()) callback(evt);
        }
    }

    public class TemplateContainer : VisualElement { }
    public class ScrollView : VisualElement { }

    public class TextElement : VisualElement
    {
        public string text { get; set; }
    }

    public class Label : TextElement { }

    public class Button : TextElement
    {
        public event Action clicked;
        internal void Click() => clicked?.Invoke();
    }

    public class ProgressBar : VisualElement
    {
        public float value { get; set; }
    }

    public class BaseField<TValueType> : VisualElement
    {
        TValueType _value;

        /// <summary>A new value sends a ChangeEvent; SetValueWithoutNotify does not.</summary>
        public TValueType value
        {
            get => _value;
            set
            {
                if (EqualityComparer<TValueType>.Default.Equals(_value, value)) return;
                _value = value;
                SendEvent(new ChangeEvent<TValueType> { newValue = value });
            }
        }

        public void SetValueWithoutNotify(TValueType newValue) => _value = newValue;
    }

    public class TextField : BaseField<string> { }
    public class Toggle : BaseField<bool> { }

    public class VisualTreeAsset : Object
    {
        readonly string _path;
        internal VisualTreeAsset(string path) => _path = path;

        /// <summary>Builds the tree from the .uxml file: element types, name, text, display: none, enabled.</summary>
        public TemplateContainer CloneTree()
        {
            var root = new TemplateContainer();
            Build(root, XElement.Load(_path));
            return root;
        }

        static void Build(VisualElement parent, XElement xml)
        {
            foreach (var child in xml.Elements())
            {
                var type = Type.GetType(typeof(VisualElement).Namespace + "." + child.Name.LocalName);
                // An element whose type is not found here is skipped together with its whole
                // subtree; Unity also builds templates, styles and custom controls.
                if (type == null || !typeof(VisualElement).IsAssignableFrom(type)) continue;
                var element = (VisualElement)Activator.CreateInstance(type);
                element.name = (string)child.Attribute("name");
                if (element is TextElement textElement) textElement.text = (string)child.Attribute("text");
                if (((string)child.Attribute("style"))?.Contains("display: none") == true) element.style.display = DisplayStyle.None;
                element.SetEnabled((string)child.Attribute("enabled") != "false");
                parent.Add(element);
                Build(element, child);
            }
        }
    }

    public class UIDocument : MonoBehaviour
    {
        internal VisualTreeAsset visualTreeAsset;
        VisualElement _root;
        /// <summary>
        /// Built on first read and then kept; Unity builds it when the document is enabled.
        /// </summary>
        public VisualElement rootVisualElement => _root ??= visualTreeAsset.CloneTree();
    }
}
