using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace DiagrammingAPI {

	/// <summary>
	/// An ordered set of diagrams with a description, kept in a zip file (.cbkx). Each diagram is
	/// edited through an editor of the casebook's EditorManager.
	/// </summary>
	[ComVisible(true)]
	[Guid("A79ADAAD-1091-4C64-8EC3-B05C67D36723")]
	[ProgId("DiagrammingAPI.Casebook")]
	[ClassInterface(ClassInterfaceType.None)]
	public class Casebook : ICasebook, IDisposable {
		/// <summary>
		/// The archive's root entry: the description and the diagram identities in order.
		/// </summary>
		static private string _metadataName = "metadata.json";
		private string _description = "";
		private EditorManager _editorManager = null;
		private bool _disposed = false;

		public Casebook() {
			Diagrams = new DiagramList();
			Diagrams.Initialize(this);
		}

		public void Dispose() {
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		protected virtual void Dispose(bool disposing) {
			if (!_disposed) {
				if (disposing) {
					Diagrams.Dispose();
				}
				_disposed = true;
			}
		}

		/// <summary>
		/// The file that was last loaded or stored.
		/// </summary>
		public string CasebookPath { get; private set; } = "";

		public string Description {
			get { return _description; }
			set {
				if (_description != value) {
					_description = value;
					IsDirty = true;
				}
			}
		}

		public DiagramList Diagrams { get; private set; }

		/// <summary>
		/// Set when a diagram or the list changes; cleared by a load or a store.
		/// </summary>
		public bool IsDirty { get; internal set; }

		/// <summary>
		/// Copied into each diagram's editor when the editor is created.
		/// </summary>
		internal bool IsProgressManagerActive { get; set; }

		public void Initialize(EditorManagerCI manager) {
			Initialize(manager._editorManager);
		}

		public void Initialize(EditorManager manager) {
			_editorManager = manager;
		}

		internal EditorManager EditorManager() {
			if (_editorManager == null) {
				throw new EditorException("Casebook not initialized");
			}
			return _editorManager;
		}

		/// <summary>
		/// Creates a diagram's editor with the manager's startup options, user settings and GIS
		/// configuration.
		/// </summary>
		internal Editor NewEditor() {
			var manager = EditorManager();
			Editor editor = manager.NewEditor(manager.EditorStartupOptions);
			if (!string.IsNullOrEmpty(manager.EditorUserSettings)) {
				editor.UserSettings = manager.EditorUserSettings;
			}
			if (!string.IsNullOrEmpty(manager.EditorGisConfiguration)) {
				editor.GisConfiguration = manager.EditorGisConfiguration;
			}
			return editor;
		}

		/// <summary>
		/// Empties the diagrams and the description.
		/// </summary>
		public void EraseCasebook() {
			Diagrams.Clear();
			Description = "";
		}

		/// <summary>
		/// Loads base64 text of a .cbkx zip; any other text goes to the editor as an encoded
		/// casebook.
		/// </summary>
		public void Load(string diagram) {
			byte[] bytes = TryDecodeBase64(diagram);
			if (bytes != null && IsZip(bytes)) {
				LoadBytes(bytes);
			} else {
				LoadCasebookJson(EditorManager().ComposeCasebookJsonFromString(diagram));
			}
		}

		private async Task LoadAsync(string diagram) {
			byte[] bytes = TryDecodeBase64(diagram);
			if (bytes != null && IsZip(bytes)) {
				using (var stream = new MemoryStream(bytes)) {
					await LoadArchiveAsync(stream).ConfigureAwait(true);
				}
			} else {
				LoadCasebookJson(await EditorManager().ComposeCasebookJsonFromStringAsync(diagram).ConfigureAwait(true));
			}
		}

		/// <summary>
		/// Loads the bytes of a .cbkx zip.
		/// </summary>
		public void LoadBytes(object casebookBytes) {
			using (var stream = new MemoryStream((byte[])casebookBytes)) {
				LoadArchive(stream);
			}
		}

		/// <summary>
		/// An .svg file becomes one diagram, a .cbkx zip is read, and any other file goes to the
		/// editor as a casebook file.
		/// </summary>
		public void LoadFromFile(string filePath) {
			if (Utility.IsEsdEditorDiagram(filePath)) {
				LoadSvg(File.ReadAllText(filePath));
			} else {
				bool isZip;
				using (var stream = File.OpenRead(filePath)) {
					isZip = UtilityZip.IsZipStream(stream);
					if (isZip) {
						LoadArchive(stream);
					}
				}
				if (!isZip) {
					LoadCasebookJson(EditorManager().ComposeCasebookJsonFromFile(filePath));
				}
			}
			CasebookPath = filePath;
		}

		/// <inheritdoc cref="LoadFromFile(string)" />
		public async Task LoadFromFileAsync(string filePath) {
			if (Utility.IsEsdEditorDiagram(filePath)) {
				using (var reader = File.OpenText(filePath)) {
					LoadSvg(await reader.ReadToEndAsync().ConfigureAwait(true));
				}
			} else {
				bool isZip;
				using (var stream = File.OpenRead(filePath)) {
					isZip = UtilityZip.IsZipStream(stream);
					if (isZip) {
						await LoadArchiveAsync(stream).ConfigureAwait(true);
					}
				}
				if (!isZip) {
					LoadCasebookJson(await EditorManager().ComposeCasebookJsonFromFileAsync(filePath).ConfigureAwait(true));
				}
			}
			CasebookPath = filePath;
		}

		/// <summary>
		/// The .cbkx zip, base64-encoded.
		/// </summary>
		public string Store() {
			return Convert.ToBase64String((byte[])StoreBytes());
		}

		/// <summary>
		/// The .cbkx zip as a byte array.
		/// </summary>
		public object StoreBytes() {
			using (var stream = new MemoryStream()) {
				using (var archive = new ZipArchive(stream, ZipArchiveMode.Create, true)) {
					UtilityZip.StoreStringToArchive(archive, _metadataName, ComposeMetaJson());
					Diagrams.ForEach((Diagram diagram) => diagram.Store(archive));
				}
				IsDirty = false;
				return stream.ToArray();
			}
		}

		public void StoreToFile(string filePath) {
			File.WriteAllBytes(filePath, (byte[])StoreBytes());
			CasebookPath = filePath;
		}

		/// <summary>
		/// The first diagram's SVG of a casebook given as text, or null where the text is no
		/// casebook.
		/// </summary>
		public static string GetDiagramFromEncodedCasebook(string encodedCasebook, EditorManager manager) {
			try {
				using (var casebook = new Casebook()) {
					casebook.Initialize(manager);
					casebook.Load(encodedCasebook);
					return casebook.FirstSvg();
				}
			} catch (Exception e) when (e is EditorException || e is ArgumentException || e is InvalidDataException) {
				return null;
			}
		}

		/// <inheritdoc cref="GetDiagramFromEncodedCasebook(string, EditorManager)" />
		public static async Task<string> GetDiagramFromEncodedCasebookAsync(string encodedCasebook, EditorManager manager) {
			try {
				using (var casebook = new Casebook()) {
					casebook.Initialize(manager);
					await casebook.LoadAsync(encodedCasebook).ConfigureAwait(true);
					return casebook.FirstSvg();
				}
			} catch (Exception e) when (e is EditorException || e is ArgumentException || e is InvalidDataException) {
				return null;
			}
		}

		/// <summary>
		/// The first diagram's SVG of a .cbkx zip given as bytes, or null where the bytes are no
		/// casebook.
		/// </summary>
		public static string GetDiagramFromSerializedCasebook(byte[] casebookBytes, EditorManager manager) {
			if (casebookBytes == null || !IsZip(casebookBytes)) {
				return null;
			}
			try {
				using (var casebook = new Casebook()) {
					casebook.Initialize(manager);
					casebook.LoadBytes(casebookBytes);
					return casebook.FirstSvg();
				}
			} catch (Exception e) when (e is EditorException || e is InvalidDataException) {
				return null;
			}
		}

		/// <inheritdoc cref="GetDiagramFromSerializedCasebook(byte[], EditorManager)" />
		public static async Task<string> GetDiagramFromSerializedCasebookAsync(byte[] casebookBytes, EditorManager manager) {
			if (casebookBytes == null || !IsZip(casebookBytes)) {
				return null;
			}
			try {
				using (var casebook = new Casebook())
				using (var stream = new MemoryStream(casebookBytes)) {
					casebook.Initialize(manager);
					await casebook.LoadArchiveAsync(stream).ConfigureAwait(true);
					return casebook.FirstSvg();
				}
			} catch (Exception e) when (e is EditorException || e is InvalidDataException) {
				return null;
			}
		}

		private string FirstSvg() {
			return Diagrams.Count > 0 ? Diagrams.GetDiagram(0).Svg : null;
		}

		private string ComposeMetaJson() {
			var identities = new System.Collections.Generic.List<string>();
			Diagrams.ForEach((Diagram diagram) => identities.Add(diagram.Identity));
			return Utility.ObjectToJson(new { Description = Description, Diagrams = identities });
		}

		private static byte[] TryDecodeBase64(string text) {
			try {
				return string.IsNullOrEmpty(text) ? null : Convert.FromBase64String(text);
			} catch (FormatException) {
				return null;
			}
		}

		private static bool IsZip(byte[] bytes) {
			using (var stream = new MemoryStream(bytes)) {
				return UtilityZip.IsZipStream(stream);
			}
		}

		/// <summary>
		/// Replaces the content with the archive's: its description, then each listed diagram in
		/// order.
		/// </summary>
		private void LoadArchive(Stream stream) {
			using (var archive = new ZipArchive(stream, ZipArchiveMode.Read, true)) {
				JObject metadata = ParseMetadata(UtilityZip.LoadStringFromArchive(archive, _metadataName, ""));
				EraseCasebook();
				Description = Utility.TryGetString(metadata, "Description", "");
				foreach (string identity in Utility.TryGetStringList(metadata, "Diagrams")) {
					Diagrams.Add().Load(archive, identity);
				}
			}
			IsDirty = false;
		}

		private async Task LoadArchiveAsync(Stream stream) {
			using (var archive = new ZipArchive(stream, ZipArchiveMode.Read, true)) {
				JObject metadata = ParseMetadata(await UtilityZip.LoadStringFromArchiveAsync(archive, _metadataName, "")
					.ConfigureAwait(true));
				EraseCasebook();
				Description = Utility.TryGetString(metadata, "Description", "");
				foreach (string identity in Utility.TryGetStringList(metadata, "Diagrams")) {
					await Diagrams.Add().LoadAsync(archive, identity).ConfigureAwait(true);
				}
			}
			IsDirty = false;
		}

		private static JObject ParseMetadata(string metadataJson) {
			try {
				return JObject.Parse(metadataJson);
			} catch (Newtonsoft.Json.JsonReaderException e) {
				throw new EditorException("Casebook metadata is missing or invalid", e);
			}
		}

		/// <summary>
		/// Replaces the content with one diagram holding the SVG.
		/// </summary>
		private void LoadSvg(string svg) {
			EraseCasebook();
			Diagrams.Add().Svg = svg;
			IsDirty = false;
		}

		/// <summary>
		/// Replaces the content with the editor's casebook JSON:
		/// {"Description":"...","Diagrams":[{"Title":"...","Description":"...","Svg":"..."}]}.
		/// </summary>
		private void LoadCasebookJson(string casebookJson) {
			JObject casebook;
			try {
				casebook = JObject.Parse(casebookJson);
			} catch (Newtonsoft.Json.JsonReaderException e) {
				throw new EditorException("Casebook JSON from the editor is invalid", e);
			}
			EraseCasebook();
			Description = Utility.TryGetString(casebook, "Description", "");
			if (casebook["Diagrams"] is JArray diagrams) {
				foreach (var item in diagrams) {
					var diagram = Diagrams.Add();
					diagram.Title = Utility.TryGetString(item as JObject, "Title", "");
					diagram.Description = Utility.TryGetString(item as JObject, "Description", "");
					diagram.Svg = Utility.TryGetString(item as JObject, "Svg", "");
				}
			}
			IsDirty = false;
		}
	}
}
