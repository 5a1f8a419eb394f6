// Stand-in for Windows' UI Automation (UIAutomationClient and UIAutomationTypes) under Mono on Linux:
// only what Pannello.Leggi calls. The elements are a window and its viewable descendant X windows, named
// by WM_NAME (Mono names each control's X window after its Text), read through stubs/win32.
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace System.Windows.Automation
{
    public enum TreeScope { Element = 1, Children = 2, Descendants = 4, Subtree = 7 }
    public class AutomationProperty { }
    public class Condition { }
    public class PropertyCondition : Condition { public PropertyCondition(AutomationProperty property, object value) { } }

    /// <summary>
    /// Names and rectangles are always read together, so there is nothing to choose or to switch on.
    /// </summary>
    public class CacheRequest : IDisposable
    {
        public void Add(AutomationProperty property) { }
        public IDisposable Activate() => this;
        public void Dispose() { }
    }

    public struct AutomationElementInformation { public string Name; public Rect BoundingRectangle; }

    public class AutomationElement
    {
        public static readonly AutomationProperty NameProperty = new AutomationProperty(), BoundingRectangleProperty = new AutomationProperty(), IsOffscreenProperty = new AutomationProperty();
        private IntPtr h;
        public AutomationElementInformation Cached;

        public static AutomationElement FromHandle(IntPtr h) => new AutomationElement { h = h };

        /// <summary>
        /// The window and its viewable descendants, that is the subtree of what is not offscreen.
        /// </summary>
        public AutomationElementCollection FindAll(TreeScope scope, Condition condition)
        {
            var l = new List<AutomationElement>();
            Albero(h, (w, n, x, y, lw, lh) => l.Add(new AutomationElement { h = w, Cached = { Name = n, BoundingRectangle = new Rect(x, y, lw, lh) } }));
            return new AutomationElementCollection { l = l };
        }

        private delegate void Nodo(IntPtr w, string name, int x, int y, int width, int height);
        [DllImport("libwin32.so")] private static extern void Albero(IntPtr h, Nodo cb);
    }

    public class AutomationElementCollection : IEnumerable
    {
        internal List<AutomationElement> l;
        public int Count => l.Count;
        public IEnumerator GetEnumerator() => l.GetEnumerator();
    }
}
