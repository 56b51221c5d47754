// Stand-in for the browser engine that Mono's System.Windows.Forms.WebBrowser drives. It is not a
// renderer: it parses the HTML written through WebBrowser.DocumentText with AngleSharp and answers
// the DOM calls that Mono's HtmlDocument and HtmlElement make on the engines' paths. Mono loads it
// when MONO_BROWSER_ENGINE=webkit and this assembly (mono-webkit.dll) sits beside the program.
// What Mono calls on its own does nothing; every other member throws NotSupportedException.
#pragma warning disable 67
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using AngleSharp.Html.Parser;
using Mono.WebBrowser;
using Mono.WebBrowser.DOM;
using Dom = AngleSharp.Dom;

namespace Mono.WebKit
{
    /// <summary>
    /// The engine: every page it shows is about:blank, empty or written through DocumentText.
    /// </summary>
    public class WebBrowser : IWebBrowser, INavigation
    {
        /// <summary>
        /// The address of every page this engine shows.
        /// </summary>
        private const string BLANK = "about:blank";

        private Document _document;

        internal static System.Exception Unsupported()
        {
            return new NotSupportedException();
        }

        /// <summary>
        /// Parses html as the about:blank page and raises the load events, so that
        /// WebBrowser.DocumentCompleted fires and WebBrowser.Document is there.
        /// </summary>
        /// <param name="html">the page</param>
        internal void Show(string html)
        {
            // AngleSharp's HtmlParser only builds the tree, so scripts on the page never run,
            // unlike a browser engine, which executes them.
            _document = new Document(this, new HtmlParser().ParseDocument(html));
            LoadStarted?.Invoke(this, new LoadStartedEventArgs(BLANK, ""));
            LoadCommited?.Invoke(this, new LoadCommitedEventArgs(BLANK));
            LoadFinished?.Invoke(this, new LoadFinishedEventArgs(BLANK));
        }

        /// <summary>
        /// Starts with the empty page; Mono subscribes to the load events only after this.
        /// </summary>
        public bool Load(IntPtr handle, int width, int height)
        {
            // The handle, width and height are ignored, and nothing is drawn into the window.
            Show("");
            return true;
        }

        public IDocument Document => _document;
        public INavigation Navigation => this;

        /// <summary>
        /// Loads the empty page for "" and about:blank; other addresses are not fetched.
        /// </summary>
        public void Go(string url)
        {
            if (string.IsNullOrEmpty(url) == false && url != BLANK)
            {
                // A real engine would start loading any address here; this stub throws for
                // everything except "" and about:blank.
                throw Unsupported();
            }
            Show("");
        }

        public void Shutdown() { }
        public void FocusIn(FocusOption focus) { }
        public void FocusOut() { }
        public void Activate() { }
        public void Deactivate() { }
        public void Resize(int width, int height) { }

        public bool Initialized => throw Unsupported();
        public IWindow Window => throw Unsupported();
        public bool Offline { get => throw Unsupported(); set => throw Unsupported(); }
        public void Render(byte[] data) => throw Unsupported();
        public void Render(string html) => throw Unsupported();
        public void Render(string html, string uri, string contentType) => throw Unsupported();
        public void ExecuteScript(string script) => throw Unsupported();
        public bool CanGoBack => throw Unsupported();
        public bool CanGoForward => throw Unsupported();
        public int HistoryCount => throw Unsupported();
        public bool Back() => throw Unsupported();
        public bool Forward() => throw Unsupported();
        public void Home() => throw Unsupported();
        public void Reload() => throw Unsupported();
        public void Reload(ReloadOption option) => throw Unsupported();
        public void Stop() => throw Unsupported();
        public void Go(int index) => throw Unsupported();
        public void Go(int index, bool relative) => throw Unsupported();
        public void Go(string url, LoadFlags flags) => throw Unsupported();

        public event NodeEventHandler KeyDown, KeyPress, KeyUp, MouseClick, MouseDoubleClick, MouseDown, MouseEnter, MouseLeave, MouseMove, MouseUp;
        public event EventHandler Focus;
        public event CreateNewWindowEventHandler CreateNewWindow;
        public event AlertEventHandler Alert;
        public event LoadStartedEventHandler LoadStarted;
        public event LoadCommitedEventHandler LoadCommited;
        public event ProgressChangedEventHandler ProgressChanged;
        public event LoadFinishedEventHandler LoadFinished;
        public event StatusChangedEventHandler StatusChanged;
        public event SecurityChangedEventHandler SecurityChanged;
        public event ContextMenuEventHandler ContextMenuShown;
        public event NavigationRequestedEventHandler NavigationRequested;
    }

    /// <summary>
    /// A node of the page. Next, FirstChild and Parent give elements only, stepping over text nodes,
    /// and null at the end.
    /// </summary>
    public class Node : INode
    {
        protected readonly WebBrowser _browser;
        private readonly Dom.INode _node;

        public Node(WebBrowser browser, Dom.INode node)
        {
            _browser = browser;
            _node = node;
        }

        public INode FirstChild => Element.Wrap(_browser, ((Dom.IParentNode)_node).FirstElementChild);
        public INode Next => Element.Wrap(_browser, (_node as Dom.IElement)?.NextElementSibling);
        public INode Parent => Element.Wrap(_browser, _node.ParentElement);

        public override bool Equals(object obj) => obj is Node other && other._node == _node;
        public override int GetHashCode() => _node.GetHashCode();

        public IAttributeCollection Attributes => throw WebBrowser.Unsupported();
        public INodeList ChildNodes => throw WebBrowser.Unsupported();
        public INode LastChild => throw WebBrowser.Unsupported();
        public string LocalName => throw WebBrowser.Unsupported();
        public IDocument Owner => throw WebBrowser.Unsupported();
        public INode Previous => throw WebBrowser.Unsupported();
        public NodeType Type => throw WebBrowser.Unsupported();
        public string Value { get => throw WebBrowser.Unsupported(); set => throw WebBrowser.Unsupported(); }
        public IntPtr AccessibleObject => throw WebBrowser.Unsupported();
        public INode InsertBefore(INode newChild, INode refChild) => throw WebBrowser.Unsupported();
        public INode ReplaceChild(INode newChild, INode oldChild) => throw WebBrowser.Unsupported();
        public INode RemoveChild(INode child) => throw WebBrowser.Unsupported();
        public INode AppendChild(INode child) => throw WebBrowser.Unsupported();
        public void FireEvent(string eventName) => throw WebBrowser.Unsupported();
        public void AttachEventHandler(string eventName, EventHandler handler) => throw WebBrowser.Unsupported();
        public void DetachEventHandler(string eventName, EventHandler handler) => throw WebBrowser.Unsupported();
        public void AttachEventHandler(string eventName, Delegate handler) => throw WebBrowser.Unsupported();
        public void DetachEventHandler(string eventName, Delegate handler) => throw WebBrowser.Unsupported();

        public event NodeEventHandler Click, DoubleClick, KeyDown, KeyPress, KeyUp, MouseDown, MouseEnter, MouseLeave, MouseMove, MouseOver, MouseUp, OnFocus, OnBlur;
    }

    /// <summary>
    /// The page itself.
    /// </summary>
    public class Document : Node, IDocument
    {
        private readonly Dom.IDocument _document;

        public Document(WebBrowser browser, Dom.IDocument document) : base(browser, document)
        {
            _document = document;
        }

        /// <summary>
        /// Setting the title throws here, whereas a DOM document lets it be assigned.
        /// </summary>
        public string Title { get => _document.Title; set => throw WebBrowser.Unsupported(); }
        public IElement DocumentElement => Element.Wrap(_browser, _document.DocumentElement);
        public IElement GetElementById(string id) => Element.Wrap(_browser, _document.GetElementById(id));

        public IElement Active => throw WebBrowser.Unsupported();
        public string ActiveLinkColor { get => throw WebBrowser.Unsupported(); set => throw WebBrowser.Unsupported(); }
        public IElementCollection Anchors => throw WebBrowser.Unsupported();
        public IElementCollection Applets => throw WebBrowser.Unsupported();
        public string Background { get => throw WebBrowser.Unsupported(); set => throw WebBrowser.Unsupported(); }
        public string BackColor { get => throw WebBrowser.Unsupported(); set => throw WebBrowser.Unsupported(); }
        public IElement Body => throw WebBrowser.Unsupported();
        public string Charset { get => throw WebBrowser.Unsupported(); set => throw WebBrowser.Unsupported(); }
        public string Cookie { get => throw WebBrowser.Unsupported(); set => throw WebBrowser.Unsupported(); }
        public IDocumentType DocType => throw WebBrowser.Unsupported();
        public string Domain => throw WebBrowser.Unsupported();
        public string ForeColor { get => throw WebBrowser.Unsupported(); set => throw WebBrowser.Unsupported(); }
        public IElementCollection Forms => throw WebBrowser.Unsupported();
        public IElementCollection Images => throw WebBrowser.Unsupported();
        public IDOMImplementation Implementation => throw WebBrowser.Unsupported();
        public string LinkColor { get => throw WebBrowser.Unsupported(); set => throw WebBrowser.Unsupported(); }
        public IElementCollection Links => throw WebBrowser.Unsupported();
        public IStylesheetList Stylesheets => throw WebBrowser.Unsupported();
        public string Url => throw WebBrowser.Unsupported();
        public string VisitedLinkColor { get => throw WebBrowser.Unsupported(); set => throw WebBrowser.Unsupported(); }
        public IWindow Window => throw WebBrowser.Unsupported();
        public IAttribute CreateAttribute(string name) => throw WebBrowser.Unsupported();
        public IElement CreateElement(string tagName) => throw WebBrowser.Unsupported();
        public IElement GetElement(int x, int y) => throw WebBrowser.Unsupported();
        public IElementCollection GetElementsByTagName(string id) => throw WebBrowser.Unsupported();
        public void Write(string text) => throw WebBrowser.Unsupported();
        public string InvokeScript(string script) => throw WebBrowser.Unsupported();

        public event EventHandler LoadStopped;
    }

    /// <summary>
    /// An element of the page.
    /// </summary>
    public class Element : Node, IElement
    {
        /// <summary>
        /// An address that starts with a scheme.
        /// </summary>
        private static readonly Regex SCHEME = new Regex("^[a-zA-Z][a-zA-Z0-9+.-]*:");

        private readonly Dom.IElement _element;

        public Element(WebBrowser browser, Dom.IElement element) : base(browser, element)
        {
            _element = element;
        }

        internal static Element Wrap(WebBrowser browser, Dom.IElement element)
        {
            return element == null ? null : new Element(browser, element);
        }

        public string TagName => _element.TagName.ToUpperInvariant();
        /// <summary>
        /// TextContent also includes the text of script and style elements and ignores layout. The
        /// innerText of a rendered page leaves out hidden text.
        /// </summary>
        public string InnerText { get => _element.TextContent; set => throw WebBrowser.Unsupported(); }
        public IElementCollection Children => new ElementCollection(_browser, _element.Children);
        /// <summary>
        /// The matches are copied once into an ElementCollection, so later changes to the page are
        /// not reflected. A DOM getElementsByTagName result is live.
        /// </summary>
        public IElementCollection GetElementsByTagName(string id) => new ElementCollection(_browser, _element.GetElementsByTagName(id));

        /// <summary>
        /// Setting it replaces the whole page, which is what WebBrowser.DocumentText does.
        /// </summary>
        public string OuterHTML { get => _element.OuterHtml; set => _browser.Show(value); }

        /// <summary>
        /// The attribute as the browser gives it: "className" reads the class attribute, an href
        /// without a scheme reads back as "about:" + the href, and a missing attribute as "".
        /// </summary>
        public string GetAttribute(string name)
        {
            var value = _element.GetAttribute(name == "className" ? "class" : name) ?? "";
            if (name == "href" && value.Length > 0 && SCHEME.IsMatch(value) == false)
            {
                return "about:" + value;
            }
            return value;
        }

        public IElementCollection All => throw WebBrowser.Unsupported();
        public int ClientWidth => throw WebBrowser.Unsupported();
        public int ClientHeight => throw WebBrowser.Unsupported();
        public int ScrollHeight => throw WebBrowser.Unsupported();
        public int ScrollWidth => throw WebBrowser.Unsupported();
        public int ScrollLeft { get => throw WebBrowser.Unsupported(); set => throw WebBrowser.Unsupported(); }
        public int ScrollTop { get => throw WebBrowser.Unsupported(); set => throw WebBrowser.Unsupported(); }
        public int OffsetHeight => throw WebBrowser.Unsupported();
        public int OffsetWidth => throw WebBrowser.Unsupported();
        public int OffsetLeft => throw WebBrowser.Unsupported();
        public int OffsetTop => throw WebBrowser.Unsupported();
        public IElement OffsetParent => throw WebBrowser.Unsupported();
        public string InnerHTML { get => throw WebBrowser.Unsupported(); set => throw WebBrowser.Unsupported(); }
        public string OuterText { get => throw WebBrowser.Unsupported(); set => throw WebBrowser.Unsupported(); }
        public string Style { get => throw WebBrowser.Unsupported(); set => throw WebBrowser.Unsupported(); }
        public int TabIndex { get => throw WebBrowser.Unsupported(); set => throw WebBrowser.Unsupported(); }
        public bool Disabled { get => throw WebBrowser.Unsupported(); set => throw WebBrowser.Unsupported(); }
        public Stream ContentStream => throw WebBrowser.Unsupported();
        public IElement AppendChild(IElement child) => throw WebBrowser.Unsupported();
        public void Blur() => throw WebBrowser.Unsupported();
        public void Focus() => throw WebBrowser.Unsupported();
        public bool HasAttribute(string name) => throw WebBrowser.Unsupported();
        public void ScrollIntoView(bool alignWithTop) => throw WebBrowser.Unsupported();
        public void SetAttribute(string name, string value) => throw WebBrowser.Unsupported();
    }

    /// <summary>
    /// A list of elements: Count, the indexer and enumeration.
    /// </summary>
    public class ElementCollection : ArrayList, IElementCollection
    {
        /// <summary>
        /// Each call wraps new Element objects, so two lists hold different wrappers for the same
        /// node. Node.Equals still treats them as equal.
        /// </summary>
        public ElementCollection(WebBrowser browser, IEnumerable<Dom.IElement> elements)
        {
            foreach (var element in elements)
            {
                Add(new Element(browser, element));
            }
        }

        IElement IElementCollection.this[int index] { get => (IElement)this[index]; set => throw WebBrowser.Unsupported(); }
        INode INodeList.this[int index] { get => (INode)this[index]; set => throw WebBrowser.Unsupported(); }
    }
}
