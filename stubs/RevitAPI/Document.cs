// Stand-in for the Revit host's API (assembly RevitAPI): written for the ViewSync add-in's build and
// tests from the add-in's own calls. Plain and in memory: the document, its collectors and transactions.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Keeps its elements by id, in the order of their ids. Tests build one with the constructor and AddElement.
    /// </summary>
    public class Document
    {
        private readonly SortedDictionary<long, Element> elements = new SortedDictionary<long, Element>();
        private long nextId = 1;

        public Document(string pathName)
        {
            PathName = pathName ?? string.Empty;
            Create = new DocumentCreation(this);
        }

        public string PathName { get; }
        public DocumentCreation Create { get; }

        internal IEnumerable<Element> Elements => elements.Values;

        /// <summary>
        /// Gives the element the next id and keeps it; a view whose name another view has is refused.
        /// </summary>
        public T AddElement<T>(T element) where T : Element
        {
            if (element == null)
                throw new ArgumentNullException(nameof(element));
            if (element.Document != null)
                throw new InvalidOperationException("The element already belongs to a document.");
            if (element is View view && IsViewNameTaken(view.Name, view))
                throw new ArgumentException($"The name '{view.Name}' is already in use by another view.");
            element.Id = new ElementId(nextId++);
            element.Document = this;
            elements.Add(element.Id.Value, element);
            return element;
        }

        public Element GetElement(ElementId id) =>
            id != null && elements.TryGetValue(id.Value, out Element element) ? element : null;

        /// <summary>
        /// Deletes the element and what depends on it (a section and its head, a view and the lines drawn in it);
        /// returns every id deleted.
        /// </summary>
        public ICollection<ElementId> Delete(ElementId elementId)
        {
            Element element = GetElement(elementId)
                ?? throw new ArgumentException("The element is not in this document.", nameof(elementId));
            var deleted = new List<ElementId>();
            Remove(element, deleted);
            return deleted;
        }

        private void Remove(Element element, List<ElementId> deleted)
        {
            if (!elements.Remove(element.Id.Value))
                return;
            element.IsDeleted = true;
            deleted.Add(element.Id);
            foreach (Element dependent in elements.Values.Where(e => e.DependsOn(element)).ToList())
                Remove(dependent, deleted);
        }

        /// <summary>
        /// Nothing is deferred in the stand-in, so there is nothing to regenerate.
        /// </summary>
        public void Regenerate()
        {
        }

        internal bool IsViewNameTaken(string name, View except) =>
            elements.Values.OfType<View>().Any(v => v != except && string.Equals(v.Name, name, StringComparison.Ordinal));

        internal string UniqueViewName(string prefix)
        {
            int n = 1;
            while (IsViewNameTaken(prefix + n, null))
                n++;
            return prefix + n;
        }
    }

    /// <summary>
    /// What Document.Create offers.
    /// </summary>
    public class DocumentCreation
    {
        private readonly Document document;

        internal DocumentCreation(Document document)
        {
            this.document = document;
        }

        public DetailCurve NewDetailCurve(View view, Curve geometryCurve)
        {
            if (view == null || view.Document != document || view is View3D || view.IsTemplate)
                throw new ArgumentException("Detail lines are drawn in a 2D view of this document.", nameof(view));
            return document.AddElement(new DetailCurve(view, geometryCurve ?? throw new ArgumentNullException(nameof(geometryCurve))));
        }
    }

    /// <summary>
    /// Filters the document's elements when enumerated. As in the host, at least one filter must be applied first.
    /// </summary>
    public class FilteredElementCollector : IEnumerable<Element>
    {
        private readonly Document document;
        private readonly ElementId viewId;
        private readonly List<Func<Element, bool>> filters = new List<Func<Element, bool>>();

        public FilteredElementCollector(Document document)
        {
            this.document = document ?? throw new ArgumentNullException(nameof(document));
        }

        /// <summary>
        /// The elements that can show in the view: no views or types, and no lines drawn in other views.
        /// </summary>
        public FilteredElementCollector(Document document, ElementId viewId)
            : this(document)
        {
            if (!(document.GetElement(viewId) is View))
                throw new ArgumentException("The id is not a view of this document.", nameof(viewId));
            this.viewId = viewId;
        }

        public FilteredElementCollector OfClass(Type type) => Where(type.IsInstanceOfType);

        public FilteredElementCollector OfCategory(BuiltInCategory category)
        {
            var categoryId = new ElementId((long)category);
            return Where(e => e.Category != null && e.Category.Id == categoryId);
        }

        public FilteredElementCollector WhereElementIsNotElementType() => Where(e => !(e is ElementType));

        public IList<Element> ToElements() => this.ToList();

        public IEnumerator<Element> GetEnumerator()
        {
            if (filters.Count == 0)
                throw new InvalidOperationException("The collector has no filter applied.");
            return document.Elements.Where(e => InView(e) && filters.All(f => f(e))).ToList().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        private FilteredElementCollector Where(Func<Element, bool> filter)
        {
            filters.Add(filter);
            return this;
        }

        private bool InView(Element e) =>
            viewId == null || (!(e is View) && !(e is ElementType) && (e.OwnerViewId == ElementId.InvalidElementId || e.OwnerViewId == viewId));
    }

    public enum TransactionStatus
    {
        Uninitialized,
        Started,
        Committed
    }

    /// <summary>
    /// Answers Started and Committed; changes are applied at once and are not rolled back.
    /// </summary>
    public class Transaction : IDisposable
    {
        private TransactionStatus status = TransactionStatus.Uninitialized;

        public Transaction(Document document, string name)
        {
            if (document == null)
                throw new ArgumentNullException(nameof(document));
        }

        public TransactionStatus Start()
        {
            if (status != TransactionStatus.Uninitialized)
                throw new InvalidOperationException("The transaction has already been started.");
            return status = TransactionStatus.Started;
        }

        public TransactionStatus Commit()
        {
            if (status != TransactionStatus.Started)
                throw new InvalidOperationException("The transaction has not been started.");
            return status = TransactionStatus.Committed;
        }

        public void Dispose()
        {
        }
    }
}
