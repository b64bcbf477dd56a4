using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Newtonsoft.Json.Linq;
using System.Globalization;
using System.IO;
using Newtonsoft.Json;
using System.Threading.Tasks;
using System.Threading;

namespace DiagrammingAPI
{
	/// <summary>
	/// Client-side proxy for one remote editor instance; every call goes over the RPC pipe and
	/// first makes sure the server is up and this editor has received its Startup request.
	/// </summary>
	public class Editor : IDisposable
	{
		private ModalWindowHelper _modalHelper = new ModalWindowHelper();
		private Dictionary<string, object> _pendingProperties = new Dictionary<string, object>();
		/// <summary>
		/// Guards IsStarted and _pendingProperties together, so that a Set or Get racing with
		/// startup either queues its value before the flush or sends it after IsStarted is true,
		/// never losing it.
		/// </summary>
		private readonly AsyncLock _IsStartedMutex = new AsyncLock();
		internal EditorManager _editorManager;
		private LogContext Log;
		private RpcClient _rpcClient;

		private bool _disposing;
		private bool _disposed;

		#region Internal use for progress indication

		/// <summary>
		/// Defaults to a no-op so ProgressShow can invoke it without a null check.
		/// </summary>
		internal Action<bool> ProgressCallback { get; set; } = (b) => { };

		#endregion

		#region Automation properties

		/// <summary>
		/// Unique ID string used internally for communication and verification.
		/// </summary>
		internal String CommunicationToken { get; private set; }

		/// <summary>
		/// ID number used to differentiate editors.
		/// </summary>
		internal int EditorId { get; private set; }

		/// <summary>
		/// Internal state flag to prevent reentrant dialogs when showing progress.
		/// </summary>
		internal bool IsProgressManagerActive { get; set; }

		/// <summary>
		/// Internal state flag that indcates whether the editor has been started.
		/// </summary>
		internal bool IsStarted { get; private set; }

		/// <summary>
		/// Editor startup options stored to start ansychronously
		/// ep.CaseData and ep.UserSettings should be set in these options at startup.
		/// </summary>
		internal Object StartupOptions { get; set; }

		#endregion

		#region Ctor & dtor & Init

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="editorId">Unique ID number of this editor (0, 1, 2)</param>
		internal Editor(EditorManager mgr, int editorId, LogWriter logWriter)
		{
			_editorManager = mgr;
			EditorId = editorId;
			// Log prefix is "E" plus the id padded to two characters, e.g. id 1 gives "E1 ", so
			// log columns line up for ids 0 to 99.
			Log = new LogContext(logWriter, $"E{editorId.ToString(CultureInfo.InvariantCulture).PadRight(2)}");
		}

		~Editor()
		{
			Dispose(false);
		}

		/// <summary>
		/// Initialize the editor pipes.
		/// </summary>
		internal void Initialize()
		{
			_rpcClient = new RpcClient(Log);
			// The token returned here identifies this editor's pipes; Initialize must run before
			// any Call, because _rpcClient is null until then.
			CommunicationToken = _rpcClient.InitializePipes(EditorManager.RequestTimeout);
		}

		/// <summary>
		/// Public implementation of Dispose pattern callable by consumers.
		/// </summary>
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		///  Protected implementation of Dispose pattern.
		/// </summary>
		/// <param name="disposing">true if called from Dispose(), false if called from finalizer (~Editor)</param>
		protected virtual void Dispose(bool disposing)
		{
			// Idempotent: a second Dispose, or the finalizer after Dispose, does nothing.
			if (!_disposed)
			{
				// Managed members are touched only on the Dispose path; during finalization they
				// may already have been collected.
				if (disposing)
				{
					// Impede modal windows from opening from editor back to client during shutdown.
					_disposing = true;

					// Tell the RPC Client to stop serving and close communication with the remote editor.
					_rpcClient?.Dispose();

					// Clean up mutex.
					_IsStartedMutex.Dispose();
				}

				// Clean up any unmanaged resources.
				_disposed = true;
			}
		}
		#endregion

		#region Compose request helpers

		private RpcResponse Call(String methodName, int requestLifetimeMs = 0)
		{
			return Call(new RpcRequest(methodName), requestLifetimeMs);
		}

		private RpcResponse Call(RpcRequest req, int requestLifetimeMs = 0)
		{
			// Every synchronous request may first block to start the server and send Startup.
			EnsureEditorOperational();
			return _rpcClient.Call(req, requestLifetimeMs);
		}

		private void Call(String methodName, Action<RpcResponse> onSuccess, Action<EditorException> onError)
		{
			Call(new RpcRequest(methodName), onSuccess, onError);
		}

		private void Call(RpcRequest req, Action<RpcResponse> onSuccess, Action<EditorException> onError)
		{
			EnsureEditorOperational();
			_rpcClient.Call(req, onSuccess, onError);
		}

		/// <summary>
		/// ConfigureAwait(true) keeps continuations on the caller's context, which a UI host needs
		/// for the progress display and window handles.
		/// </summary>
		private async Task<RpcResponse> CallAsync(RpcRequest req, int requestLifetimeMs = 0)
		{
			// Start up the editor if needed asynchronously, since it can be slow to start and can time out if the user is not responding.
			using (var progress = new ProgressManager(this))
			{
				await EnsureEditorOperationalAsync().ConfigureAwait(true);
				return await _rpcClient.CallAsync(req, requestLifetimeMs).ConfigureAwait(true);
			}
		}

		private static RpcRequest ComposeRequest_CloseWindow(bool queryUnsavedChanges)
		{
			return new RpcRequest("CloseWindow", queryUnsavedChanges);
		}

		private static RpcRequest ComposeRequest_Erase()
		{
			return new RpcRequest("Erase");
		}

		internal static RpcRequest ComposeRequest_ExecuteCommand(String commandName, Object[] args)
		{
			var req = new RpcRequest("ExecuteCommand");
			req.AddArgument(commandName);
			// A single List argument (as EditorCI builds from JSON) is flattened so each element
			// becomes its own RPC argument; otherwise the params array is passed as is. A null
			// args array throws here.
			if (args.Length > 0)
			{
				if (args.Length == 1 && args[0] is List<Object> list)
				{
					foreach (var arg in list)
						req.AddArgument(arg);
				}
				else
				{
					req.AddArguments(args);
				}
			}
			return req;
		}

		private static RpcRequest ComposeRequest_ExportImage(Object options = null)
		{
			return new RpcRequest("ExportImage", RpcRequest.ToJObject(options ?? new { }));
		}

		private static RpcRequest ComposeRequest_ExportToFile(String filePath, Object options = null)
		{
			return new RpcRequest("ExportToFile", filePath, RpcRequest.ToJObject(options ?? new { }));
		}

		private static RpcRequest ComposeRequest_GetFieldMeasurements()
		{
			return new RpcRequest("GetFieldMeasurements");
		}

		private static RpcRequest ComposeRequest_Load(String diagram)
		{
			return new RpcRequest("Load", diagram);
		}

		private static RpcRequest ComposeRequest_Load(Byte[] diagramBytes)
		{
			// Bytes are sent as a base64 data URI, so the editor receives a string like
			// "data:;base64,AAEC" for bytes 0,1,2.
			return ComposeRequest_Load("data:;base64," + Convert.ToBase64String(diagramBytes));
		}

		/// <summary>
		/// Detect and compose a Load request from a diagram or single-diagram casebook file.
		/// </summary>
		/// <param name="filePath">Clearly this important if you want to load a diagram from it</param>
		/// <exception cref="EditorException">If file contents are empty or incorrect type</exception>
		/// <returns>Inner editor request</returns>
		private RpcRequest ComposeRequest_LoadFromFile(String filePath)
		{
			// Any failure in detection or reading, including from Casebook, is rewrapped as
			// EditorException, so callers see one exception type.
			try
			{
				String jointFileString = null;
				if (Utility.IsDesktopFile(filePath) || Utility.IsMobileCasebook(filePath))
				{
					// Desktop files can be opened in the editor directly.
					return new RpcRequest("LoadFromFile", filePath);
				}
				else if (Utility.IsZipCasebook(filePath))
				{
					// Extract the first diagram from the casebook and load that in the editor,
					// since desktop casebooks cannot be opened in the editor directly.
					using (Casebook casebook = new Casebook())
					{
						casebook.Initialize(_editorManager);
						casebook.LoadFromFile(filePath);
						// Only the first diagram of a multi-diagram casebook is loaded; an empty
						// casebook fails inside GetDiagram and surfaces as "File open or read
						// failure".
						jointFileString = casebook.Diagrams.GetDiagram(0).Svg;
					}
				}
				else
				{
					// Assume that it is a desktop file that we need to open in the Editor manually.
					jointFileString = File.ReadAllText(filePath);
				}
				// Empty or null content falls through to the "File is empty or invalid" exception
				// below, outside the try so it is not rewrapped.
				if (!String.IsNullOrEmpty(jointFileString))
				{
					// Send the diagram XML back to the editor for normal loading.
					return new RpcRequest("Load", jointFileString);
				}
			}
			catch (Exception e)
			{
				throw new EditorException("File open or read failure", e);
			}
			throw new EditorException("File is empty or invalid");
		}

		/// <inheritdoc cref="ComposeRequest_LoadFromFile(String)" />
		private async Task<RpcRequest> ComposeRequest_LoadFromFileAsync(String filePath)
		{
			try
			{
				String jointFileString = null;
				if (Utility.IsDesktopFile(filePath) || Utility.IsMobileCasebook(filePath))
				{
					// Desktop files can be opened in the editor directly.
					return new RpcRequest("LoadFromFile", filePath);
				}
				else if (Utility.IsZipCasebook(filePath))
				{
					// Extract the first diagram from the casebook and load that in the editor,
					// since desktop casebooks cannot be opened in the editor directly.
					using (Casebook casebook = new Casebook())
					{
						casebook.Initialize(_editorManager);
						await casebook.LoadFromFileAsync(filePath).ConfigureAwait(true);
						jointFileString = casebook.Diagrams.GetDiagram(0).Svg;
					}
				}
				else
				{
					// Assume that it is a desktop file that we need to open in the Editor manually.
					using (var fileStream = File.OpenText(filePath))
					{
						jointFileString = await fileStream.ReadToEndAsync().ConfigureAwait(true);
					}
				}
				// Same rule as the synchronous version: empty content throws outside the try
				// block.
				if (!String.IsNullOrEmpty(jointFileString))
				{
					// Send the diagram XML back to the editor for normal loading.
					return new RpcRequest("Load", jointFileString);
				}
			}
			catch (Exception e)
			{
				throw new EditorException("File open or read failure", e);
			}
			throw new EditorException("File is empty or invalid");
		}

		private RpcRequest ComposeRequest_LookupVINs(Object vehicleData)
		{
			return new RpcRequest("LookupVINs", RpcRequest.ToJObject(vehicleData ?? new { }));
		}

		private RpcRequest ComposeRequest_AddShapesFromJSON(String shapeData)
		{
			return new RpcRequest("AddShapesFromJSON", shapeData);
		}

		private static RpcRequest ComposeRequest_OpenEditorWindow(Object options = null)
		{
			var request = new RpcRequest("OpenEditorWindow", RpcRequest.ToJObject(options ?? new { }));
			// Acknowledge is requested only for the window-open call, which otherwise stays
			// pending until the window closes.
			request.acknowledge = true;
			return request;
		}

		private static RpcRequest ComposeRequest_Startup(Object options = null)
		{
			return new RpcRequest("Startup", RpcRequest.ToJObject(options ?? new { }));
		}

		private static RpcRequest ComposeRequest_Store(Object options = null)
		{
			return new RpcRequest("Store", RpcRequest.ToJObject(options ?? new { }));
		}

		private static RpcRequest ComposeRequest_StoreToFile(String filePath, Object options = null)
		{
			return new RpcRequest("StoreToFile", filePath, RpcRequest.ToJObject(options ?? new { }));
		}

		#endregion

		#region 3 ways to ensure editor startup: well-behaved, modal, and emergency close

		private void EnsureEditorOperational()
		{
			_editorManager.EnsureServerOperational();
			EnsureEditorStarted();
		}

		private async Task EnsureEditorOperationalAsync()
		{
			await _editorManager.EnsureServerOperationalAsync().ConfigureAwait(true);
			await EnsureEditorStartedAsync().ConfigureAwait(true);
		}

		internal void EnsureEditorStarted()
		{
			if (!IsStarted)
			{
				// Blocking on .Result is needed because this path is synchronous; the outer
				// IsStarted check avoids taking the lock once started, and the inner check stops a
				// second Startup after a concurrent start.
				using (_IsStartedMutex.LockAsync().Result)
				{
					if (!IsStarted)
					{

						bool waited = true;
						// After a prior request the pipe may have to reconnect; waiting is bounded
						// by RequestTimeout.
						if (!IsConnected)
						{
							using(var token = new CancellationTokenSource())
							waited = _rpcClient.WaitForConnection(EditorManager.RequestTimeout, token.Token);
						}
						if (!waited)
						{
							throw new EditorException("Editor connection timeout.");
						}
						// Startup is sent straight to _rpcClient, not through Call, because Call
						// would re-enter EnsureEditorStarted and deadlock on the held lock.
						var result = _rpcClient.Call(ComposeRequest_Startup(StartupOptions), 0);
						// IsStarted is set before the pending properties are flushed, so the Set
						// calls below take the started path instead of re-queueing.
						IsStarted = true;
						// The Startup result carries the editor's window handle, used later as the
						// target of modal begin/end.
						_modalHelper.SetTargetWindowHandle(ModalWindowHelper.ParseWindowHandle(result.result.ToString()));

						// Set any properties that were integent prior to the first use of the editor.
						foreach (KeyValuePair<String, Object> entry in _pendingProperties)
						{
							// Flushed properties are sent in dictionary order; if one Set throws,
							// the remaining ones stay queued but IsStarted is already true.
							Call(new RpcRequest("Set", entry.Key, entry.Value));
						}
						_pendingProperties.Clear();
					}
				}
			}
		}

		internal async Task EnsureEditorStartedAsync()
		{
			if (!IsStarted)
			{
				// While the lock is held nothing resumes on the caller's context: a UI thread that
				// blocks on the lock in Get, Set or EnsureEditorStarted would never run the
				// continuation that releases it. The caller's own await resumes on its context.
				using (await _IsStartedMutex.LockAsync().ConfigureAwait(false))
				{
					if (!IsStarted)
					{
						// The connection wait is skipped when the pipe is already connected.
						if (!IsConnected && !await _rpcClient.WaitForConnectionAsync(EditorManager.RequestTimeout).ConfigureAwait(false))
						{
							throw new EditorException("Editor connection timeout.");
						}
						// As in the synchronous path, Startup bypasses CallAsync so it does not
						// reacquire the held mutex.
						var result = await _rpcClient.CallAsync(ComposeRequest_Startup(StartupOptions), 0).ConfigureAwait(false);
						IsStarted = true;
						_modalHelper.SetTargetWindowHandle(ModalWindowHelper.ParseWindowHandle(result.result.ToString()));

						// Set any properties that were integent prior to the first use of the editor.
						foreach (KeyValuePair<String, Object> entry in _pendingProperties)
						{
							// CallAsync re-enters EnsureEditorStartedAsync but returns at once
							// because IsStarted is already true, so the held lock is not awaited
							// again.
							await CallAsync(new RpcRequest("Set", entry.Key, entry.Value)).ConfigureAwait(false);
						}
						_pendingProperties.Clear();
					}
				}
			}
		}


		private void ForceCloseWindow()
		{
			// Skipped during disposal, when the pipe is being torn down and CloseWindow would only
			// fail.
			if (IsWindowOpen && !_disposing)
			{
				try
				{
					CloseWindow();
				}
				catch (Exception) { }
				finally
				{
					// Errors are swallowed, but the flag is always cleared so a later open is not
					// refused.
					IsWindowOpen = false;
				}
			}
		}

		#endregion

		#region Progress support
		internal bool ProgressShow(bool show)
		{
			if (show)
			{
				// Returns false when a progress display is already active, so nested
				// ProgressManager scopes do not show it twice.
				if (IsProgressManagerActive)
					return false;
				ProgressCallback(true);
				IsProgressManagerActive = true;
				return true;

			}
			else
			{
				// Hiding is idempotent and always reports success.
				if (IsProgressManagerActive)
				{
					ProgressCallback(false);
					IsProgressManagerActive = false;
				}
				return true;
			}
		}
		#endregion Progress Support

		#region Editor Properties

		/// <summary>
		/// Editor Property - CaseData
		/// </summary>
		/// <remarks>
		/// CaseData is required for creating, viewing or editing case diagrams.
		/// </remarks>
		public Object CaseData
		{
			get
			{
				var result = GetString("caseData");
				// GetString returns null only if the editor returns it; before startup with
				// nothing queued it returns an empty string, not null.
				if (result == null)
				{
					throw new InvalidOperationException("Editor hasn't been started. Unable to get 'CaseData' property.");
				}
				return result;
			}
			set { Set("caseData", RpcRequest.ToJObject(value)); }
		}

		/// <summary>
		/// Editor Property - Preferences
		/// </summary>
		/// <remarks>
		/// Preferences is required for creating, viewing or editing diagrams.
		/// </remarks>
		public Object Preferences
		{
			get
			{
				var result = GetString("preferences");
				if (result == null)
				{
					throw new InvalidOperationException("Editor hasn't been started. Unable to get 'Preferences' property.");
				}
				return result;
			}
			set { Set("preferences", RpcRequest.ToJObject(value)); }
		}

		/// <summary>
		/// Editor Property - Manifest
		/// </summary>
		/// <remarks>
		/// Read-only dictionary containing manifest data.
		/// </remarks>
		public Object Manifest
		{
			get
			{
				var result = GetString("manifest");
				if (result == null)
				{
					throw new InvalidOperationException("Editor hasn't been started. Unable to get 'manifest' property.");
				}
				return result;
			}
		}

		/// <summary>
		/// Editor Property - DiagramLocation
		/// </summary>
		/// <remarks>
		/// DiagramLocation object must at least define one of the following properties:
		/// streetAddress, intersection, vin, plateNumber, lat, lon
		/// </remarks>
		public Object DiagramLocation
		{
			get
			{
				var result = Get("diagramLocation");
				if (result == null)
				{
					throw new InvalidOperationException("Property hasn't been set or editor hasn't been started. Unable to get 'DiagramLocation' property.");
				}
				// Get returns the raw value, queued or remote; re-serializing gives a compact JSON
				// string, so the setter's object and the getter's string differ in type.
				var jGeoLoc = JObject.FromObject(result);
				return jGeoLoc.ToString(Formatting.None);
			}
			set { Set("diagramLocation", RpcRequest.ToJObject(value)); }
		}

		/// <summary>
		/// Editor Property - VehicleData
		/// </summary>
		/// <remarks>
		/// VehicleData object must at least define makeCode.
		/// </remarks>
		public Object VehicleData
		{
			get
			{
				var result = Get("vehicleData");
				if (result == null)
				{
					throw new InvalidOperationException("Property hasn't been set or editor hasn't been started. Unable to get 'VehicleData' property.");
				}
				var jVehicleData = JObject.FromObject(result);
				return jVehicleData.ToString(Formatting.None);
			}
			set { Set("vehicleData", RpcRequest.ToJObject(value)); }
		}

		/// <summary>
		/// Editor Property - RequiredSymbols
		/// </summary>
		/// <remarks>
		/// RequiredSymbols is object containing a list of symbol names that will be used in diagram.
		/// Editor will download these symbols from server and cache localy for future use.
		/// </remarks>
		public Object RequiredSymbols
		{
			get
			{
				var result = Get("requiredSymbols");
				if (result == null)
				{
					throw new InvalidOperationException("Property hasn't been set or editor hasn't been started. Unable to get 'Required Symbols' property.");
				}
				var jRequiredSymbols = JObject.FromObject(result);
				return jRequiredSymbols.ToString(Formatting.None);
			}
			set { Set("requiredSymbols", RpcRequest.ToJObject(value)); }
		}

		/// <summary>
		/// Editor Property - GisConfiguration
		/// </summary>
		/// <remarks>
		/// See constructor properties for details.
		/// </remarks>
		public Object GisConfiguration
		{
			get
			{
				var result = GetString("gisConfiguration");
				if (result == null)
				{
					throw new InvalidOperationException("Editor hasn't been started. Unable to get 'GisConfiguration' property.");
				}
				return result;
			}
			set { Set("gisConfiguration", RpcRequest.ToJObject(value)); }
		}

		/// <summary>
		/// Editor starts connected, but once requests have been sent it needs to reconnect, which
		/// may fail if the editor closes the pipe inadvertently or is taking a nap before restart.
		/// </summary>
		internal bool IsConnected
		{
			get
			{
				return _rpcClient != null && _rpcClient.IsConnected;
			}
		}

		/// <summary>
		/// Editor property that gets state of the diagram - if it was **not** saved.
		/// </summary>
		public bool IsDiagramDirty
		{
			get
			{
				// Without starting the editor, an unstarted editor reports not dirty, and
				// IsDiagramEmpty below reports empty.
				if (!IsStarted)
				{
					return false;
				}
				var result = Call("IsDiagramDirty");
				return result.result.ToObject<bool>();
			}
		}

		/// <summary>
		/// Editor property that gets if the editor canvas is empty or has shapes.
		/// </summary>
		public bool IsDiagramEmpty
		{
			get
			{
				if (!IsStarted)
				{
					return true;
				}
				var result = Call("IsDiagramEmpty");
				return result.result.ToObject<bool>();
			}
		}

		/// <summary>
		/// Editor property that gets state of the window: open/close.
		/// </summary>
		public bool IsWindowOpen { get; private set; }

		/// <summary>
		/// Editor Property - UserSettings
		/// </summary>
		/// <remarks>
		/// UserSettings is required for creating, viewing or editing diagrams.
		/// </remarks>
		public Object UserSettings
		{
			get
			{
				var result = GetString("userSettings");
				if (result == null)
				{
					throw new InvalidOperationException("Editor hasn't been started. Unable to get 'UserSettings' property.");
				}
				return result;
			}
			set { Set("userSettings", RpcRequest.ToJObject(value)); }
		}

		#endregion

		#region Editor Methods

		/// <summary>
		/// Closes the Editor Window. Editor window method. Queries all the diagrams when the query flag is set to true.
		/// </summary>
		/// <param name="queryUnsavedChanges">Whether the user is asked about unsaved changes before closing.</param>
		public void CloseWindow(bool queryUnsavedChanges = false)
		{
			Call(ComposeRequest_CloseWindow(queryUnsavedChanges));
		}

		/// <inheritdoc cref="CloseWindow(bool)" />
		public async Task CloseWindowAsync(bool queryUnsavedChanges = false)
		{
			await CallAsync(ComposeRequest_CloseWindow(queryUnsavedChanges)).ConfigureAwait(true);
		}

		/// <summary>
		/// Erases all the shapes from the Editor canvas. Editor window method
		/// </summary>
		public void Erase()
		{
			Call(ComposeRequest_Erase());
		}

		/// <inheritdoc cref="Erase()"/>
		public async Task EraseAsync()
		{
			await CallAsync(ComposeRequest_Erase()).ConfigureAwait(true);
		}

		/// <summary>
		/// Executes a command recognized by Diagramming Editor. You may get a list of supported commands via manifest object or
		/// by calling GetManifest method which, in turn, returns manifest.  Editor window method.
		/// </summary>
		public void ExecuteCommand(String commandName, params object[] args)
		{
			Call(ComposeRequest_ExecuteCommand(commandName, args));
		}

		/// <inheritdoc cref="ExecuteCommand(String, Object[])" />
		public async Task ExecuteCommandAsync(String commandName, params object[] args)
		{
			await CallAsync(ComposeRequest_ExecuteCommand(commandName, args)).ConfigureAwait(true);
		}

		/// <summary>
		/// Create a temporary .PNG file from current diagram and returns the local filesystem file path.
		/// Editor window method.
		/// </summary>
		/// <remarks>
		/// The caller is responsible for cleaning up the resulting file at some later date.
		/// </remarks>
		public String ExportImage(Object options = null)
		{
			var result = Call(ComposeRequest_ExportImage(options));
			return result.result.ToString();
		}

		/// <inheritdoc cref="ExportImage(Object)" />
		public async Task<String> ExportImageAsync(Object options = null)
		{
			var result = await CallAsync(ComposeRequest_ExportImage(options)).ConfigureAwait(true);
			return result.result.ToString();
		}

		/// <summary>
		/// Exports diagram to multiple formats by file path. Editor window method.
		/// </summary>
		/// <param name="filePath">Target file path to save to.</param>
		/// <param name="options">
		///   "forceCasebook": export method will use and save diagram as a single diagram casebook even if file extension is .PNG or .SVG,
		///   Export method will export file to multiple formats utlizing file extensions. Editor window method. Valid file extensions: SVG | PNG | JPG | CSB 
		/// </param>
		public void ExportToFile(String filePath, Object options = null)
		{
			var result = Call(ComposeRequest_ExportToFile(filePath, options));
			_ = result.result.ToString();
		}

		/// <inheritdoc cref="ExportToFile(String, Object)" />
		public async Task ExportToFileAsync(String filePath, Object options = null)
		{
			await CallAsync(ComposeRequest_ExportToFile(filePath, options)).ConfigureAwait(true);
		}

		/// <summary>
		/// Get an editor property.
		/// </summary>
		public Object Get(String propertyName)
		{
			// Reads before startup are served from the queued values under the same lock Set uses,
			// without starting the editor.
			using (_IsStartedMutex.LockAsync().Result)
			{
				if (IsStarted)
				{
					return Call(new RpcRequest("Get", propertyName)).GetResult();
				}
				else if (_pendingProperties.TryGetValue(propertyName, out object value))
				{
					// "If the editor hasn't been started, return the requested value if already set, or the default value."
					return value;
				}
			}
			// Editor has not been started and value has not been set.
			return null;
		}

		/// <summary>
		/// Get an editor property serialized as a JSON string.
		/// </summary>
		public String GetString(String propertyName)
		{
			using (_IsStartedMutex.LockAsync().Result)
			{
				if (IsStarted)
				{
					return Call(new RpcRequest("Get", propertyName)).GetResultString();
				}
				else if (_pendingProperties.TryGetValue(propertyName, out object value))
				{
					// "If the editor hasn't been started, return the requested value if already set, or the default value."
					try
					{
						// Queued values are serialized to compact JSON; a value that is not a JSON
						// object is logged, and an empty string is returned.
						return JObject.FromObject(value).ToString(Formatting.None);
					}
					catch (ArgumentException e)
					{
						Log.Error(e.Message);
					}
					catch (JsonException e)
					{
						Log.Error(e.Message);
					}
				}
			}
			// Editor has not been started and value has not been set.
			return "";
		}

		/// <summary>
		/// Gets information about cell sizes for the GIS. Editor method.
		/// </summary>
		public String GetFieldMeasurements()
		{
			var result = Call(ComposeRequest_GetFieldMeasurements());
			return result.result.ToString();
		}

		/// <inheritdoc cref="GetFieldMeasurements()" />
		public async Task<String> GetFieldMeasurementsAsync()
		{
			var result = await CallAsync(ComposeRequest_GetFieldMeasurements()).ConfigureAwait(true);
			return result.result.ToString();
		}

		/// <summary>
		/// Loads diagram (SVG) or casebook (CSB) from string.
		/// </summary>
		public void Load(String diagram)
		{
			try
			{
				Call(ComposeRequest_Load(diagram));
			}
			catch (EditorNotLicensedException)
			{
				throw;
			}
			catch (EditorException)
			{
				// Try again, assuming invalid input was encoded casebook data
				var diagramString = Casebook.GetDiagramFromEncodedCasebook(diagram, _editorManager);
				// If the input is not casebook data either, the original exception is rethrown
				// unchanged.
				if (String.IsNullOrEmpty(diagramString))
				{
					throw;
				}
				Call(ComposeRequest_Load(diagramString));
			}
		}

		/// <inheritdoc cref="Editor.Load(String)" />
		public async Task LoadAsync(String diagram)
		{
			try
			{
				await CallAsync(ComposeRequest_Load(diagram)).ConfigureAwait(true);
			}
			catch (EditorNotLicensedException)
			{
				throw;
			}
			catch (EditorException)
			{
				// Try again, assuming invalid input was encoded casebook data
				var diagramString = await Casebook.GetDiagramFromEncodedCasebookAsync(diagram, _editorManager).ConfigureAwait(true);
				if (String.IsNullOrEmpty(diagramString))
				{
					throw;
				}
				await CallAsync(ComposeRequest_Load(diagramString)).ConfigureAwait(true);
			}
		}

		/// <summary>
		/// Load diagram (SVG) or casebook (CSB) from byte array.
		/// </summary>
		public void Load(Byte[] diagramBytes)
		{
			try
			{
				Call(ComposeRequest_Load(diagramBytes));
			}
			catch (EditorNotLicensedException)
			{
				throw;
			}
			catch (EditorException)
			{
				// Try again, assuming invalid input was serialized casebook data
				var diagramString = Casebook.GetDiagramFromSerializedCasebook(diagramBytes, _editorManager);
				if (String.IsNullOrEmpty(diagramString))
				{
					throw;
				}
				Call(ComposeRequest_Load(diagramString));
			}
		}

		/// <inheritdoc cref="Editor.Load(Byte[])" />
		public async Task LoadAsync(Byte[] diagramBytes)
		{
			try
			{
				await CallAsync(ComposeRequest_Load(diagramBytes)).ConfigureAwait(true);
			}
			catch (EditorNotLicensedException)
			{
				throw;
			}
			catch (EditorException)
			{
				// Try again, assuming invalid input was serialized casebook data
				var diagramString = await Casebook.GetDiagramFromSerializedCasebookAsync(diagramBytes, _editorManager).ConfigureAwait(true);
				if (String.IsNullOrEmpty(diagramString))
				{
					throw;
				}
				await CallAsync(ComposeRequest_Load(diagramString)).ConfigureAwait(true);
			}
		}

		/// <summary>
		/// Loads diagram or casebook from a local filesystem file path (.SVG, .CSB, .TGC, .MAC).
		/// </summary>
		public void LoadFromFile(String filePath)
		{
			var request = ComposeRequest_LoadFromFile(filePath);
			Call(request);
		}

		/// <inheritdoc cref="Editor.LoadFromFile(String)" />
		public async Task LoadFromFileAsync(String filePath)
		{
			// ConfigureAwait is not set here, so this resumes on the captured context by default,
			// matching the rest of the class.
			var request = await ComposeRequest_LoadFromFileAsync(filePath);
			await CallAsync(request).ConfigureAwait(true);
		}

		/// <summary>
		/// Returns a data element containing a list of VINs and the corresponding objects for a vehicle. Editor method.
		/// </summary>
		public String LookupVINs(Object vehicleData)
		{
			var result = Call(ComposeRequest_LookupVINs(vehicleData));
			return result.result.ToString();
		}

		/// <inheritdoc cref="Editor.LookupVINs(Object)" />
		public async Task<String> LookupVINsAsync(Object vehicleData)
		{
			var result = await CallAsync(ComposeRequest_LookupVINs(vehicleData)).ConfigureAwait(true);
			return result.result.ToString();
		}

		/// <summary>
		/// Accepts an array of schematic shape input, composes it into the SVG, and then distributes those shapes onto the diagram
		/// to lay on top of the GIS data. Editor method.
		/// </summary>
		public void AddShapesFromJSON(String shapeData)
		{
			// Shape composition can be slow, so this request gets a 90 000 ms (90 s) lifetime
			// instead of the default.
			var result = Call(ComposeRequest_AddShapesFromJSON(shapeData), 90000);
			_ = result.result.ToString();
		}

		/// <inheritdoc cref="Editor.AddShapesFromJSON(String)" />
		public async Task AddShapesFromJSONAsync(String shapeData)
		{
			await CallAsync(ComposeRequest_AddShapesFromJSON(shapeData), 90000).ConfigureAwait(true);
		}

		internal void LoadSvg(String diagram)
		{
			Call(ComposeRequest_Load(diagram));
		}

		internal async Task LoadSvgAsync(String diagram)
		{
			await CallAsync(ComposeRequest_Load(diagram)).ConfigureAwait(true);
		}

		/// <summary>
		/// Open Diagramming Editor window, modal dialog.
		/// </summary>
		/// <param name="ownerWindowHandle">A handle of the owner window.</param>
		/// <remarks>
		/// Will return only after Editor window has been closed by user or by calling CloseWindow method.
		/// </remarks>
		public async Task<bool> OpenWindowAsync(IntPtr ownerWindowHandle, Object options = null)
		{
			// Only one window per editor is allowed; IsWindowOpen tracks the outstanding open
			// call.
			if (IsWindowOpen)
			{
				throw new EditorException("Editor is already open.");
			}

			if (!IsStarted)
			{
				// Start up the editor asynchronously, since it can be slow to start and can time out if the user is not responding.
				using (var progress = new ProgressManager(this))
				{
					await EnsureEditorOperationalAsync().ConfigureAwait(true);
				}
			}

			// IsStarted can only be false here if startup completed without throwing; that case
			// falls to the "failed to start" exception.
			if (IsStarted)
			{
				// A zero owner handle opens the window without disabling any owner.
				if (ownerWindowHandle != IntPtr.Zero)
				{
					_modalHelper.ModalBegin(ownerWindowHandle);
				}
				try
				{
					IsWindowOpen = true;
					// A lifetime of -1 is passed because this call lasts until the user closes the
					// window.
					var result = await _rpcClient.CallAsync(ComposeRequest_OpenEditorWindow(options), -1).ConfigureAwait(true);
					IsWindowOpen = false;
					return result.result.ToObject<bool>();
				}
				catch (EditorException)
				{
					// Disposing the editor manager DLL as the Editor Window is forced to close will be interpreted
					// as an error in the connection to the modal window and we should ignore these errors as closing
					// the editor manager DLL is the intent of closing the editor window.
					if (true == _disposing)
					{
						// During disposal the pipe is torn down under the open window, so the
						// error is reported as a normal close returning true.
						return true;
					}
					throw;
				}
				finally
				{
					// Report editor window close, and that the call to editor to open window has ended: it either returned,
					// or faulted with exception thrown. Either way, here is the place we can be sure of however the exit
					// occurred that the editor window is no longer open.
					IsWindowOpen = false;
					_modalHelper.ModalEnd();
				}
			}
			throw new EditorException("Editor failed to start.");
		}

		/// <summary>
		/// Open Diagramming Editor window, modeless dialog.
		/// </summary>
		/// <param name="ownerWindowHandle">A handle of the owner window.</param>
		/// <param name="onEditorClose">A bool callback function invoked when editor window is closed, and sends indication of whether changes were kept (true) or discarded (false).</param>
		/// <param name="onError">Method to be called if there is an error opening editor window.</param>
		public void OpenWindowModeless(IntPtr ownerWindowHandle, Action<bool> onEditorClose, Action<EditorException> onError, Object options = null)
		{
			if (IsWindowOpen)
			{
				throw new EditorException("Editor is already open.");
			}

			// Startup runs synchronously here, unlike OpenWindowAsync, and may block the caller.
			EnsureEditorOperational();

			if (ownerWindowHandle != IntPtr.Zero)
			{
				_modalHelper.ModalBegin(ownerWindowHandle);
			}
			try
			{
				IsWindowOpen = true;
				_rpcClient.Call(ComposeRequest_OpenEditorWindow(options), (RpcResponse r) =>
				{
					// Report editor window close, and that the call to editor to open window has ended.
					IsWindowOpen = false;
					_modalHelper.ModalEnd();
					// Unless we're shutting down, dispatch notificaiton
					if (!_disposing)
					{
						onEditorClose(r.result.ToObject<bool>());
					}
				},
				(EditorException e) =>
				{
					// Errors call ForceCloseWindow before ModalEnd so the remote window does not
					// stay up with the owner re-enabled.
					ForceCloseWindow();
					_modalHelper.ModalEnd();
					// Unless we're shutting down, dispatch notificaiton
					if (!_disposing)
					{
						onError(e);
					}
				});
			}
			catch (EditorException)
			{
				// Report no editor window (not displayed), and that the call to editor to open window has ended.
				IsWindowOpen = false;
				// Only a synchronous failure to send reaches here; later failures arrive through
				// the onError callback.
				_modalHelper.ModalEnd();
				throw;
			}
		}

		/// <summary>
		/// Set an editor property. If the editor hasn't been started, the value is kept until it starts.
		/// </summary>
		public void Set(String propertyName, Object propertyValue)
		{
			using (_IsStartedMutex.LockAsync().Result)
			{
				if (!IsStarted)
				{
					// Remember this editor value so it can be set when the editor is first used.
					try
					{
						// Replacing keeps only the latest value per name; a null name throws
						// ArgumentException, which is logged and then falls through to the remote
						// Set below.
						if (_pendingProperties.ContainsKey(propertyName))
							_pendingProperties.Remove(propertyName);
						_pendingProperties.Add(propertyName, propertyValue);
						return;
					}
					catch(ArgumentException e)
					{
						Log.Error(e.Message);
					}
				}

				// Set is sent while the mutex is held; Call sees IsStarted true and does not try
				// to lock again.
				Call(new RpcRequest("Set", propertyName, propertyValue));
			}
		}

		/// <summary>
		/// Gets the editor Store view.
		/// </summary>
		public String Store(Object options = null)
		{
			var result = Call(ComposeRequest_Store(options));
			return result.result.ToString();
		}

		/// <inheritdoc cref="Editor.Store(Object)" />
		public async Task<String> StoreAsync(Object options = null)
		{
			var result = await CallAsync(ComposeRequest_Store(options)).ConfigureAwait(true);
			return result.result.ToString();
		}

		/// <summary>
		/// Gets the editor Store view and saves it to the local filesystem in the specified format.
		/// </summary>
		public void StoreToFile(String filePath, Object options = null)
		{
			Call(ComposeRequest_StoreToFile(filePath, options));
		}

		/// <inheritdoc cref="Editor.StoreToFile(String, Object)" />
		public async Task StoreToFileAsync(String filePath, Object options = null)
		{
			await CallAsync(ComposeRequest_StoreToFile(filePath, options)).ConfigureAwait(true);
		}

		#endregion
	}
}
