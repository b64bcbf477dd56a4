using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace DiagrammingAPI {

	/// <summary>
	/// Ordered, COM-visible collection of the casebook's diagrams. The list owns its diagrams and
	/// disposes any it clears or deletes.
	/// </summary>
	[ComVisible(true)]
	[Guid("A8ACAF6D-561D-4890-A8F6-53DC52443DF2")]
	[ClassInterface(ClassInterfaceType.None)]
	public class DiagramList : IDiagramList, IDisposable {
		private bool _disposed = false;
		private Casebook _parentCasebook { get; set; } = null;
		private List<Diagram> _diagrams = new List<Diagram>();

		private Casebook ParentCasebook() {
			VerifyInitialized();
			return _parentCasebook;
		}

		public DiagramList() { }

		public void Dispose() {
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		protected virtual void Dispose(bool disposing) {
			if (!_disposed) {
				if (disposing) {
					Clear();
				}
				_disposed = true;
			}
		}

		/// <summary>
		/// Unlike ParentCasebook, this skips silently when the list is uninitialized, so Clear
		/// during Dispose cannot throw.
		/// </summary>
		private void DirtyCasebook() {
			if (_parentCasebook != null) {
				_parentCasebook.IsDirty = true;
			}
		}

		internal void Initialize(Casebook casebook) {
			_parentCasebook = casebook;
			// Diagrams that were added before the parent was known are bound to it here.
			_diagrams.ForEach((Diagram diagram) => { diagram.Initialize(_parentCasebook); });
		}

		private void VerifyInitialized() {
			if (_parentCasebook == null) {
				throw new EditorException("DiagramList not initialized");
			}
		}

		/// <summary>
		/// Retrieves the number of items in the Diagram list.
		/// </summary>
		public int Count {
			get { return _diagrams.Count; }
		}

		/// <summary>
		/// Creates a new Diagram instance and appends it to the end of the list.
		/// </summary>
		/// <returns>
		/// Returns the Diagram instance.
		/// </returns>
		public Diagram Add() {
			Diagram diagram = new Diagram();
			diagram.Initialize(ParentCasebook());
			_diagrams.Add(diagram);
			DirtyCasebook();
			return diagram;
		}

		/// <summary>
		/// Creates a new Diagram at the specified int index within the Diagram list.
		/// </summary>
		public Diagram AddAt(int index) {
			Diagram diagram = new Diagram();
			// Unlike Add, this inserts at the given index; Insert binds the new diagram and throws
			// when the list is not initialized.
			Insert(index, diagram);
			return diagram;
		}

		/// <summary>
		/// Removes all items from the diagram list.
		/// </summary>
		public void Clear() {
			// Every diagram is disposed before the list empties, releasing each one's editor.
			_diagrams.ForEach(diagram => diagram.Dispose());
			_diagrams.Clear();
			DirtyCasebook();
		}

		/// <summary>
		/// Removes an item from the diagram list by int index.
		/// </summary>
		/// <param name="index">
		/// \c int index of the item to be removed from the Diagram list.
		/// </param>
		public void DeleteAt(int index) {
			// Disposes the diagram, whereas RemoveAt hands it back to the caller undisposed and
			// still owned by the caller.
			RemoveAt(index).Dispose();
			DirtyCasebook();
		}

		public void ForEach(Action<Diagram> fn) {
			_diagrams.ForEach(fn);
		}

		/// <summary>
		/// Retrieves a Diagram from the list by int index.
		/// </summary>
		/// <param name="index">
		/// \c int index of the item to be retrieved from the Diagram list.
		/// </param>
		public Diagram GetDiagram(int index) {
			return _diagrams[index];
		}

		public List<Diagram>.Enumerator GetEnumerator() {
			return _diagrams.GetEnumerator();
		}

		/// <summary>
		/// Adds a Diagram to the Diagram list at the specified int index.
		/// </summary>
		/// <param name="index">
		/// \c int index at which to add a Diagram to the diagram list.
		/// </param>
		/// <param name="item">
		/// \c Diagram instance to be added.
		/// </param>
		public void Insert(int index, Diagram item) {
			// Null is rejected before anything else, so the list never contains null entries.
			if (item == null) {
				throw new ArgumentNullException("item");
			}
			item.Initialize(ParentCasebook());
			_diagrams.Insert(index, item);
			DirtyCasebook();
		}

		/// <summary>
		/// Removes a Diagram from the diagram list by specific index and returns the removed Diagram.
		/// </summary>
		/// <param name="index">
		/// \c int index value of the Diagram to be removed.
		/// </param>
		public Diagram RemoveAt(int index) {
			// An out-of-range index throws ArgumentOutOfRangeException here, before the list or
			// casebook changes.
			Diagram diagram = _diagrams[index];
			_diagrams.RemoveAt(index);
			DirtyCasebook();
			return diagram;
		}
	}
}
