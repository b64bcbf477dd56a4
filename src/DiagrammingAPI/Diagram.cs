using Newtonsoft.Json.Linq;
using System;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace DiagrammingAPI {

	/// <summary>
	/// Represents a single diagram in a Casebook. A diagram can be used as the basis for a Report or a Wizard.
	/// </summary>
	[ComVisible(true)]
	[Guid("79EBB125-6F4B-46DC-A5AB-F9F42E3826EF")]
	[ProgId("DiagrammingAPI.Diagram")]
	[ClassInterface(ClassInterfaceType.None)]
	[ComSourceInterfaces(typeof(IDiagramEvents))]
	public class Diagram : IDiagram, IDisposable {
		/// <summary>
		/// Each diagram's SVG is stored under this entry name inside its own "diagrams/{Identity}/"
		/// folder of the archive.
		/// </summary>
		static private string _svgName = "diagram.svg";
		static private string _metadataName = "metadata.json";
		private string _description = "";
		private Editor _editor = null;
		private bool _isEditorDirty = false;
		private Casebook _parentCasebook { get; set; } = null;
		private bool _disposing = false;
		private bool _disposed = false;
		private string _svg = "";
		private string _title = "";

		/// <summary>
		/// Use this accessor rather than the raw field wherever a parent is required, so that an
		/// uninitialized diagram throws EditorException instead of a NullReferenceException.
		/// </summary>
		private Casebook ParentCasebook() {
			VerifyInitialized();
			return _parentCasebook;
		}

		/// <summary>
		/// Queries whether the instance has been disposed.
		/// </summary>
		public bool IsDisposed() { return _disposed; }

		/// <summary>
		/// An internal UUID created when the instance is constructed. This value is persisted with the diagram.
		/// </summary>
		public string Identity { get; private set; } = "";

		/// <summary>
		/// Initializes a new instance of the <see cref="Diagram"/> class. Ideally this constructor would not be
		/// publicly available. However, COM interop needs an accessible constructor.
		/// </summary>
		public Diagram() {
			// A fresh GUID per instance keeps archive folders distinct; Load replaces it with the
			// persisted id so a reloaded diagram reuses its original folder.
			Identity = Guid.NewGuid().ToString();
		}

		/// <summary>
		/// Releases the managed and unmanaged resources associated with this instance. This method should be called
		/// in the event handler for \c OnDiagramDelete, otherwise editor resources will not be released.
		/// </summary>
		public void Dispose() {
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Releases the managed and unmanaged resources associated with this instance.
		/// </summary>
		/// <param name="disposing">
		/// \c true when invoked by <see cref="Dispose()"/>; otherwise \c false.
		/// </param>
		protected virtual void Dispose(bool disposing) {
			if (!_disposed) {
				if (disposing) {
					// Set before the editor is disposed so that editor callbacks arriving during
					// or after teardown are ignored by the handlers in EditDiagram.
					_disposing = true;
					if (_editor != null) {
						_editor.Dispose();
					}
				}
				_disposed = true;
			}
		}

		private string ComposeFolderPath() {
			// Example: Identity "1b2c..." gives "diagrams/1b2c.../", and the metadata entry
			// becomes "diagrams/1b2c.../metadata.json".
			return "diagrams/" + Identity + "/";
		}

		/// <summary>
		/// Composes the Diagram's metadata in JSON.
		/// </summary>
		/// <returns>
		/// Returns the JSON metadata.
		/// </returns>
		public string ComposeMetaJson() {
			return Utility.ObjectToJson(new { Description = Description, Title = Title });
		}

		/// <summary>
		/// Brings the editor in line with Svg before any editor call: it creates the editor on
		/// first use, then reloads or erases only when Svg has changed since the last sync.
		/// </summary>
		private void EnsureEditor() {
			EnsureEditorCreated();
			if (_isEditorDirty) {
				// The flag is cleared before loading, so if LoadSvg or Erase throws, the next call
				// will not retry the reload.
				_isEditorDirty = false;
				// An empty Svg erases the editor's drawing rather than loading an empty document.
				if (string.IsNullOrEmpty(Svg)) {
					_editor.Erase();
				} else {
					_editor.LoadSvg(Svg);
				}
			}
		}

		/// <summary>
		/// Async twin of EnsureEditor with the same ordering; ConfigureAwait(true) keeps
		/// continuations on the caller's context.
		/// </summary>
		private async Task EnsureEditorAsync() {
			EnsureEditorCreated();
			if (_isEditorDirty) {
				_isEditorDirty = false;
				if (string.IsNullOrEmpty(Svg)) {
					await _editor.EraseAsync().ConfigureAwait(true);
				} else {
					await _editor.LoadSvgAsync(Svg).ConfigureAwait(true);
				}
			}
		}

		/// <summary>
		/// Requires Initialize to have been called; the new editor is dirty only when there is
		/// existing SVG to load into it.
		/// </summary>
		private void EnsureEditorCreated() {
			VerifyInitialized();
			if (_editor == null) {
				_editor = _parentCasebook.NewEditor();
				if (_editor == null) {
					throw new EditorException("Editor init error");
				}
				// The editor copies the casebook's setting only at creation, so later changes on
				// the casebook do not reach an existing editor.
				_editor.IsProgressManagerActive = _parentCasebook.IsProgressManagerActive;
				_isEditorDirty = !string.IsNullOrEmpty(Svg);
			}
		}

		internal void Initialize(Casebook casebook) {
			_parentCasebook = casebook;
		}

		private void VerifyInitialized() {
			if (_parentCasebook == null) {
				throw new EditorException("Casebook not initialized");
			}
		}

		/// <summary>
		/// Gets or sets a string that characterizes the content of the Diagram.
		/// </summary>
		public string Description {
			get { return _description; }
			set {
				if (_description != value) {
					_description = value;
					// Any real change marks the whole casebook as dirty; assigning the same value
					// marks nothing and needs no parent.
					ParentCasebook().IsDirty = true;
				}
			}
		}

		/// <summary>
		/// When \c true, the Diagram's editor window is open. The editor window can be opened with <see cref="EditDiagram"/>.
		/// </summary>
		public bool IsEditorWindowOpen => _editor?.IsWindowOpen ?? false;

		/// <summary>
		/// Gets or sets the Diagram, which is formatted as a SVG document.
		/// </summary>
		public string Svg {
			get { return _svg; }
			set {
				// Because of this guard, setting Svg to its current value neither dirties the
				// casebook nor forces a reload in the editor.
				if (_svg != value) {
					_svg = value;
					ParentCasebook().IsDirty = true;
					// Marks the editor as stale, so the next editor call reloads or erases from
					// this value.
					_isEditorDirty = true;
				}
			}
		}

		/// <summary>
		/// Gets or sets a text description that is displayed to the user when selecting a Diagram.
		/// </summary>
		public string Title {
			get { return _title; }
			set {
				if (_title != value) {
					_title = value;
					ParentCasebook().IsDirty = true;
				}
			}
		}

		/// <summary>
		/// Closes the editor window, if open.
		/// </summary>
		/// <param name="queryUnsavedChanges">
		/// If \c true, the user will be prompted when closing the window to save unsaved changes. Unsaved changes
		/// are discarded if \c queryUnsavedChanges is \c false.
		/// </param>
		public void CloseEditorWindow(bool queryUnsavedChanges) {
			_editor?.CloseWindow(queryUnsavedChanges);
		}

		/// <summary>
		/// Closes the editor window, if open, in an asynchronous fashion.
		/// </summary>
		/// <param name="queryUnsavedChanges">
		/// If \c true, the user will be prompted when closing the window to save unsaved changes. Unsaved changes
		/// are discarded if \c queryUnsavedChanges is \c false.
		/// </param>
		public async void CloseEditorWindowAsync(bool queryUnsavedChanges) {
			// Does nothing when no editor was ever created. Because the method is async void, the
			// caller cannot await it or catch its exceptions.
			if (_editor != null) {
				await _editor.CloseWindowAsync(queryUnsavedChanges).ConfigureAwait(true);
			}
		}

		/// <summary>
		/// Delegate definition for a callback function that is invoked when a diagram has been edited successfully.
		/// </summary>
		public delegate void OnEditDiagramCompleteDel();

		/// <summary>
		/// Fires when the editor has successfully completed modifying the diagram.
		/// </summary>
		public event OnEditDiagramCompleteDel OnEditDiagramComplete;

		/// <summary>
		/// Delegate definition for a callback function that is invoked when a diagram error has been encountered.
		/// </summary>
		/// <param name="message">
		/// A text description of the error.
		/// </param>
		public delegate void OnEditDiagramErrorDel(string message);

		/// <summary>
		/// Fires when the editor has encountered an error while modifying a diagram.
		/// </summary>
		public event OnEditDiagramErrorDel OnEditDiagramError;

		/// <summary>
		/// Shows the editor in its own window with a diagram ready to edit. The user can modify the diagram.
		/// Error and completion events are handled with the <see cref="OnEditDiagramError"/> and
		/// <see cref="OnEditDiagramComplete"/> events.
		/// </summary>
		/// <param name="lOwnerWindowHandle">
		/// Windows host system needs this argument to display the editor.
		/// </param>
		/// <param name="options">
		/// JSON string, optional. Specifies the appearance of the editor.
		/// </param>
		public void EditDiagram(int lOwnerWindowHandle, string options) {
			EnsureEditor();
			IntPtr hWnd = new IntPtr(lOwnerWindowHandle);
			// The window is modeless, so this method returns immediately and the outcome arrives
			// through the callbacks below.
			_editor.OpenWindowModeless(hWnd, (bool saveChanges) => {
				if (!_disposing) {
					if (saveChanges) {
						// On save, the editor's content is written back through the Svg setter,
						// which dirties the casebook and marks the editor as stale.
						Svg = _editor.Store(ParentCasebook().EditorManager().EditorStoreOptions);
					}
					// After a cancel, the editor still holds the user's discarded edits, so it is
					// flagged to reload from Svg on next use.
					_isEditorDirty = !saveChanges;
					if (OnEditDiagramComplete != null) {
						OnEditDiagramComplete();
					}
				}
			}, (EditorException e) => {
				if (!_disposing) {
					if (OnEditDiagramError != null) {
						OnEditDiagramError(e.Message);
					}
				}
			}, options);
		}

		/// <summary>
		/// Asynchronously shows the editor in its own window with a diagram ready to edit. The user can modify the
		/// diagram and stops with OK/Cancel/Apply.
		/// </summary>
		/// <param name="ownerWindowHandle">
		/// Windows host system needs this argument to display the editor.
		/// </param>
		/// <param name="options">
		/// JSON string, optional. Specifies the appearance of the editor.
		/// </param>
		/// <returns>
		/// A continuation task.
		/// </returns>
		public async Task EditDiagramAsync(int ownerWindowHandle, string options) {
			await EnsureEditorAsync().ConfigureAwait(true);
			// The first open starts the editor under a ProgressManager, which is disposed once
			// startup has finished or failed.
			if (!_editor.IsStarted) {
				using (new ProgressManager(_editor)) {
					await _editor.EnsureEditorStartedAsync().ConfigureAwait(true);
				}
			}
			IntPtr hWnd = new IntPtr(ownerWindowHandle);
			// Waits until the user closes the window; true means the changes should be kept.
			bool saveChanges = await _editor.OpenWindowAsync(hWnd, options).ConfigureAwait(true);
			if (saveChanges) {
				Svg = await _editor.StoreAsync(ParentCasebook().EditorManager().EditorStoreOptions).ConfigureAwait(true);
			}
			// As in EditDiagram, a cancel leaves the editor flagged so that the next call restores
			// the saved Svg.
			_isEditorDirty = !saveChanges;
		}

		/// <summary>
		/// Executes an editor command.
		/// </summary>
		/// <param name="commandName">
		/// Text name of the editor command. Available commands are shown in the editor's Commands Window; open it from
		/// the editor's menu <b>View | Commands</b>.
		/// </param>
		/// <param name="args">
		/// Optional JSON string containing arguments that parameterize the editor command.
		/// </param>
		public void ExecuteCommand(string commandName, string args) {
			EnsureEditor();
			var jArgs = ParseExecuteCommandArgs(args);
			_editor.ExecuteCommand(commandName, jArgs);
		}

		/// <summary>
		/// Asynchronously executes an editor command.
		/// </summary>
		/// <param name="commandName">
		/// Text name of the editor command. Available commands are shown in the editor's Commands Window; open it from
		/// the editor's menu <b>View | Commands</b>.
		/// </param>
		/// <param name="args">
		/// Optional JSON string containing arguments that parameterize the editor command.
		/// </param>
		/// <returns>A task instance</returns>
		public async Task ExecuteCommandAsync(string commandName, string args) {
			await EnsureEditorAsync().ConfigureAwait(true);
			var jArgs = ParseExecuteCommandArgs(args);
			await _editor.ExecuteCommandAsync(commandName, jArgs).ConfigureAwait(true);
		}

		/// <summary>
		/// Only a JSON object is parsed; arrays, scalars, and malformed JSON fall through to the
		/// string handling below.
		/// </summary>
		private object ParseExecuteCommandArgs(string args) {
			// When string looks like JSON, return the JSON structure when you can parse it.
			if (!string.IsNullOrEmpty(args)) {
				try {
					return JObject.Parse(args);
				} catch (Newtonsoft.Json.JsonReaderException) { }
			}
			// If this is a simple string, match it against "true" or "false" (not case-sensitive) and return a boolean;
			// otherwise, return the string.
			switch (args?.ToUpperInvariant()) {
				case "TRUE":
					return true;
				case "FALSE":
					return false;
				default:
					return args;
			}
		}

		/// <summary>
		/// Exports the diagram as a graphic image (JPEG, PNG, or SVG).
		/// </summary>
		/// <param name="options">
		/// A JSON string specifying what to export and how to format it.
		/// </param>
		/// <returns>
		/// A Base64 data URL for the selected image format and quality.
		/// </returns>
		public string ExportImage(string options) {
			EnsureEditor();
			return _editor.ExportImage(options);
		}

		/// <summary>
		/// Exports the diagram as a graphic image (JPEG, PNG, or SVG).
		/// </summary>
		/// <param name="options">
		/// A JSON string specifying what to export and how to format it.
		/// </param>
		/// <returns>
		/// A Task whose result is a Base64 data URL for the selected image format and quality.
		/// </returns>
		public async Task<string> ExportImageAsync(string options) {
			await EnsureEditorAsync().ConfigureAwait(true);
			return await _editor.ExportImageAsync(options).ConfigureAwait(true);
		}

		/// <summary>
		/// Exports the diagram directly to a graphic image file (JPEG, PNG, or SVG).
		/// </summary>
		/// <param name="filePath">
		/// Full pathname for the exported image file.
		/// </param>
		/// <param name="options">
		/// A JSON string specifying how to export it.
		/// </param>
		public void ExportToFile(string filePath, string options) {
			EnsureEditor();
			_editor.ExportToFile(filePath, options);
		}

		/// <summary>
		/// Exports the diagram directly to a graphic image file (JPEG, PNG, or SVG).
		/// </summary>
		/// <param name="filePath">
		/// Full pathname for the exported image file.
		/// </param>
		/// <param name="options">
		/// A JSON string specifying how to export it.
		/// </param>
		/// <returns>
		/// A Task.
		/// </returns>
		public async Task ExportToFileAsync(string filePath, string options) {
			await EnsureEditorAsync().ConfigureAwait(true);
			await _editor.ExportToFileAsync(filePath, options).ConfigureAwait(true);
		}

		/// <summary>
		/// Gets a property from the editor. Available properties are shown in the editor's Properties Window; open it
		/// from the editor's menu <b>View | Properties</b>.
		/// </summary>
		/// <param name="propName">
		/// The name of the property.
		/// </param>
		/// <returns>
		/// The property value is returned as a string. Text, numeric, and simple Boolean values are returned directly;
		/// structured values are returned as JSON.
		/// </returns>
		public string GetEditorProperty(string propName) {
			EnsureEditor();
			return _editor.GetString(propName);
		}

		/// <summary>
		/// Retrieves field measurement values, which are derived from field symbols in the diagram.
		/// </summary>
		/// <returns>
		/// A JSON object structured as follows:
		/// <code>
		/// {
		///	   Measurements {
		///	   	Name:	string,		// Name of field measurement
		///	   	Items {
		///	   		Value:	number,			// interpreted field value
		///	   		Confidence:	number,	// 0.0 to 1.0
		///	   		Text:	string,			// textual option
		///	   		Threshold:	number,		// normalized SFI
		///	   		Color:	[r, g, b]
		///	   	}
		///	   }
		/// }
		/// </code>
		/// </returns>
		public string GetFieldMeasurements() {
			EnsureEditor();
			return _editor.GetFieldMeasurements();
		}

		/// <summary>
		/// Asynchronously retrieves field measurement values, which are derived from field symbols in the diagram.
		/// </summary>
		/// <returns>
		/// A JSON object structured as follows:
		/// <code>
		/// {
		///	   Measurements {
		///	   	Name:	string,		// Name of field measurement
		///	   	Items {
		///	   		Value:	number,			// interpreted field value
		///	   		Confidence:	number,	// 0.0 to 1.0
		///	   		Text:	string,			// textual option
		///	   		Threshold:	number,		// normalized SFI
		///	   		Color:	[r, g, b]
		///	   	}
		///	   }
		/// }
		/// </code>
		/// </returns>
		public async Task<string> GetFieldMeasurementsAsync() {
			await EnsureEditorAsync().ConfigureAwait(true);
			return await _editor.GetFieldMeasurementsAsync().ConfigureAwait(true);
		}

		/// <summary>
		/// Queries whether the Diagram is empty.
		/// </summary>
		/// <returns>
		/// Returns \c true if the Diagram has no SVG or the editor reports the diagram as empty; otherwise \c false.
		/// </returns>
		public bool IsEmpty() {
			// An empty Svg is reported as empty without creating an editor.
			if (string.IsNullOrEmpty(Svg)) { return true; }
			EnsureEditor();
			return _editor.IsDiagramEmpty;
		}

		/// <summary>
		/// Queries asynchronously whether the Diagram is empty.
		/// </summary>
		/// <returns>
		/// Returns \c true if the Diagram has no SVG or the editor reports the diagram as empty; otherwise \c false.
		/// </returns>
		public async Task<bool> IsEmptyAsync() {
			if (string.IsNullOrEmpty(Svg)) { return true; }
			await EnsureEditorAsync().ConfigureAwait(true);
			return _editor.IsDiagramEmpty;
		}

		/// <summary>
		/// Obtains VIN data from different public VIN APIs. Currently supported: <b>nhtsa</b>, <b>vinapiinfo</b>,
		/// <b>vypar</b>.
		/// </summary>
		/// <param name="vehicleData">
		/// A 17-character value for the VIN.
		/// </param>
		/// <returns>
		/// A JSON results object with access to VIN data. Specific structures depend on the API used.
		/// </returns>
		public string LookupVINs(object vehicleData) {
			EnsureEditor();
			return _editor.LookupVINs(vehicleData);
		}

		/// <summary>
		/// Asynchronously obtains VIN data from different public VIN APIs. Currently supported: <b>nhtsa</b>,
		/// <b>vinapiinfo</b>, <b>vypar</b>.
		/// </summary>
		/// <param name="vehicleData">
		/// A 17-character value for the VIN.
		/// </param>
		/// <returns>
		/// A JSON results object with access to VIN data. Specific structures depend on the API used.
		/// </returns>
		public async Task<string> LookupVINsAsync(string vehicleData) {
			await EnsureEditorAsync().ConfigureAwait(true);
			return await _editor.LookupVINsAsync(vehicleData);
		}

		/// <summary>
		/// Adds a list of shapes to the diagram. If there is no current drawing, a new one is created. This method is
		/// used to add graphic shapes from JSON shape data. This differs from dropping the shapes onto a diagram, as
		/// there is no limit to how many field symbols may be added.
		/// </summary>
		/// <param name="shapeData">
		/// JSON string of shapes.
		/// </param>
		public void AddShapesFromJSON(string shapeData) {
			EnsureEditor();
			_editor.AddShapesFromJSON(shapeData);
		}

		/// <summary>
		/// Asynchronously adds a list of shapes to the diagram. If there is no current drawing, a new one is created.
		/// This method is used to add graphic shapes from JSON shape data. This differs from dropping the shapes
		/// onto a diagram, as there is no limit to how many field symbols may be added.
		/// </summary>
		/// <param name="shapeData">
		/// JSON string of shapes.
		/// </param>
		public async Task AddShapesFromJSONAsync(string shapeData) {
			await EnsureEditorAsync().ConfigureAwait(true);
			await _editor.AddShapesFromJSONAsync(shapeData);
		}

		/// <summary>
		/// Sets a property in the editor. Available properties are shown in the editor's **Properties** window; open
		/// it from the editor's menu <b>View | Properties</b>.
		/// </summary>
		/// <param name="propName">
		/// The name of the property.
		/// </param>
		/// <param name="propValue">
		/// The property value, specified directly for text, numeric, and simple Boolean values, or as a JSON string
		/// for more complex objects.
		/// </param>
		public void SetEditorProperty(string propName, string propValue) {
			EnsureEditor();
			try {
				// Values that convert to a JObject are passed as structured data; if conversion
				// throws anything at all, the raw string is passed instead.
				var jobj = RpcRequest.ToJObject(propValue);
				_editor.Set(propName, jobj);
			} catch {
				_editor.Set(propName, propValue);
			}
		}

		internal bool Load(ZipArchive archive, string id) {
			// Identity is replaced first, because the archive paths below are built from it.
			Identity = id;
			string folderName = ComposeFolderPath();
			JObject metadataJson = null;
			// Only JSON parse errors are caught; any other exception raised while reading the
			// archive propagates to the caller.
			try {
				var metadataString = UtilityZip.LoadStringFromArchive(archive, folderName + _metadataName, "");
				metadataJson = JObject.Parse(metadataString);
			} catch (Newtonsoft.Json.JsonReaderException) { }
			if (metadataJson == null) {
				ParentCasebook().EditorManager().Log.Error("Failed to load or parse metadata for Diagram " + Identity);
				// Missing or unparsable metadata is logged and replaced with empty strings rather
				// than failing the load. Like every setter here, this needs an initialized parent.
				Description = Title = "";
			} else {
				Description = Utility.TryGetString(metadataJson, "Description", "");
				Title = Utility.TryGetString(metadataJson, "Title", "");
			}
			// The sentinel is returned only when the entry cannot be read, which lets a missing
			// SVG entry be told apart from a stored empty SVG.
			var emptyMarker = "!empty";
			Svg = UtilityZip.LoadStringFromArchive(archive, folderName + _svgName, emptyMarker);
			if (emptyMarker == Svg) {
				Svg = "";
				var message = "Failed to load SVG for Diagram " + Identity;
				ParentCasebook().EditorManager().Log.Error(message);
				// A missing SVG is fatal: Svg is reset to empty, then the error is logged and
				// thrown.
				throw new EditorException(message);
			}
			return true;
		}

		/// <summary>
		/// Async twin of Load; it follows the same rules for missing metadata and for a missing
		/// SVG.
		/// </summary>
		internal async Task<bool> LoadAsync(ZipArchive archive, string id) {
			Identity = id;
			string folderName = ComposeFolderPath();
			JObject metadataJson = null;
			try {
				var metadataString = await UtilityZip.LoadStringFromArchiveAsync(archive, folderName + _metadataName, "")
					.ConfigureAwait(true);
				metadataJson = JObject.Parse(metadataString);
			} catch (Newtonsoft.Json.JsonReaderException) { }
			if (metadataJson == null) {
				ParentCasebook().EditorManager().Log.Error("Failed to load metadata for Diagram " + Identity);
				Description = Title = "";
			} else {
				Description = Utility.TryGetString(metadataJson, "Description", "");
				Title = Utility.TryGetString(metadataJson, "Title", "");
			}
			var emptyMarker = "!empty";
			Svg = await UtilityZip.LoadStringFromArchiveAsync(archive, folderName + _svgName, emptyMarker)
				.ConfigureAwait(true);
			if (emptyMarker == Svg) {
				Svg = "";
				var message = "Failed to load SVG for Diagram " + Identity;
				ParentCasebook().EditorManager().Log.Error(message);
				throw new EditorException(message);
			}
			return true;
		}

		/// <summary>
		/// Writes metadata, then SVG, under this diagram's Identity folder; Load reads back these
		/// same two entry names.
		/// </summary>
		internal void Store(ZipArchive archive) {
			string folderName = ComposeFolderPath();
			UtilityZip.StoreStringToArchive(archive, folderName + _metadataName, ComposeMetaJson());
			UtilityZip.StoreStringToArchive(archive, folderName + _svgName, Svg);
		}

		internal async Task StoreAsync(ZipArchive archive) {
			string folderName = ComposeFolderPath();
			await UtilityZip.StoreStringToArchiveAsync(archive, folderName + _metadataName, ComposeMetaJson())
				.ConfigureAwait(true);
			await UtilityZip.StoreStringToArchiveAsync(archive, folderName + _svgName, Svg)
				.ConfigureAwait(true);
		}
	}
}
