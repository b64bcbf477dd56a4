using System;
using System.Runtime.InteropServices;

namespace DiagrammingAPI
{
	/// <summary>
	/// COM-visible wrapper exposing Editor with string-only arguments and events; Initialize must
	/// be called before any member, or _editor is null.
	/// </summary>
	[ComVisible(true), Guid("DFB690F5-CFD6-4839-BBA4-26A62E60DCB2")]
	[ClassInterface(ClassInterfaceType.None)]
	[ComSourceInterfaces(typeof(IEditorEvents))]
	[ProgId("DiagrammingAPI.EditorCI")]
	public class EditorCI : IEditor, IDisposable
	{
		private Editor _editor;
		private bool _disposing;
		private bool _disposed;

		/// <summary>
		/// After Dispose, window callbacks still arriving from the editor raise no events.
		/// </summary>
		public void Dispose()
		{
			// Start the dispose process to clean up the resources being used, as well as have this
			// class not accept any notifications or allow calls to its methods
			// because its being destroyed
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Disposes the wrapped Editor too, so a COM client's release also closes the pipe.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			if (!_disposed)
			{
				if (disposing)
				{
					_disposing = true; // Tell the Listener that nothing should be returned.

					// Managed cleanup
					_editor?.Dispose();
				}
				_disposed = true;
			}
		}

		#region Event and delegate definitions

		#region OnWindowClosed
		/// <summary>
		/// The delegates are hidden from COM; clients receive the events through IEditorEvents.
		/// </summary>
		[ComVisible(false)]
		public delegate void OnWindowClosedDel(Boolean saveChanges);
		public event OnWindowClosedDel OnWindowClosed;
		#endregion

		#region OnWindowError
		[ComVisible(false)]
		public delegate void OnWindowErrorDel(String message);
		public event OnWindowErrorDel OnWindowError;
		#endregion
		#endregion

		public EditorCI() { }
		
		public void Initialize(Editor editor)
		{
			_editor = editor;
		}

		#region Editor Properties
		/// <summary>
		/// Editor Property - CaseData
		/// </summary>
		/// <remarks>
		/// CaseData is required for creating, viewing or editing case diagrams.
		/// </remarks>
		public String CaseData
		{
			// The Editor getter throws InvalidOperationException when the editor returns null; COM
			// sees that as a failed HRESULT.
			get { return _editor.CaseData.ToString(); }
			set { _editor.CaseData = value; }
		}

		/// <summary>
		/// Editor Property - Preferences
		/// </summary>
		/// <remarks>
		/// Preferences is required for creating, viewing or editing diagrams.
		/// </remarks>
		public String Preferences
		{
			get { return _editor.Preferences.ToString(); }
			set { _editor.Preferences = value; }
		}


		/// <summary>
		/// Editor Property - DiagramLocation
		/// </summary>
		/// <remarks>
		/// DiagramLocation object must at least define one of the following properties:
		/// streetAddress, intersection, vin, plateNumber, lat, lon
		/// </remarks>
		public String DiagramLocation
		{
			get
			{
				Object geoLoc = _editor.DiagramLocation;
				// The null check is defensive; the Editor getter throws before returning null.
				return (geoLoc == null) ? null : geoLoc.ToString();
			}
			set { _editor.DiagramLocation = value; }
		}

		/// <summary>
		/// Editor Property - VehicleData
		/// </summary>
		/// <remarks>
		/// VehicleData object must at least define makeCode.
		/// </remarks>
		public String VehicleData
		{
			get
			{
				Object vehicleData = _editor.VehicleData;
				return (vehicleData == null) ? null : vehicleData.ToString();
			}
			set { _editor.VehicleData = value; }
		}

		/// <summary>
		/// Editor Property - Manifest
		/// </summary>
		/// <remarks>
		/// Read-only dictionary containing manifest data.
		/// </remarks>
		public String Manifest
		{
			get
			{
				Object manifest = _editor.Manifest;
				return (manifest == null) ? null : manifest.ToString();
			}
		}

		/// <summary>
		/// Editor property that gets state of the diagram - if it was **not** saved.
		/// </summary>
		public Boolean IsDiagramDirty
		{
			get { return _editor.IsDiagramDirty; }
		}

		/// <summary>
		/// Editor property that gets if the editor canvas is empty or has shapes.
		/// </summary>
		public Boolean IsDiagramEmpty
		{
			get { return _editor.IsDiagramEmpty; }
		}

		/// <summary>
		/// Editor property that gets state of the window: open/close.
		/// </summary>
		public Boolean IsWindowOpen
		{
			get { return _editor.IsWindowOpen; }
		}

		/// <summary>
		/// Editor Property - UserSettings
		/// </summary>
		/// <remarks>
		/// UserSettings is required for creating, viewing or editing diagrams.
		/// </remarks>
		public String UserSettings
		{
			get { return _editor.UserSettings.ToString(); }
			set { _editor.UserSettings = value; }
		}
		#endregion

		#region Editor Methods

		/// <summary>
		/// Closes the Editor Window. Editor window method.
		/// </summary>
		public void CloseWindow(Boolean queryUnsavedChanges)
		{ 
			_editor.CloseWindow(queryUnsavedChanges);
		}

		/// <summary>
		/// Erases all the shapes from the Editor canvas. Editor window method
		/// </summary>
		public void EraseEditor()
		{ _editor.Erase(); }

		/// <summary>
		/// Excutes a command recognized by Diagramming Editor. You may get a list of supported commands via manifest object or
		/// by calling GetManifest method which, in turn, returns manifest.  Editor window method.
		/// </summary>
		public void ExecuteCommand(String commandName, String args)
		{ _editor.ExecuteCommand(commandName, new Object[] { Utility.JsonToList(args) }); }

		/// <summary>
		/// Create a temporary .PNG file from current diagram and returns the local filesystem file path. Editor window method.
		/// </summary>
		public String ExportImage(String options)
		{ return _editor.ExportImage(options); }

		/// <summary>
		/// Exports diagram to multiple formats by file path. Editor window method.
		/// </summary>
		/// <param name="filePath">Target file path to save to.</param>
		/// <param name="options">
		/// Export method will use and save diagram as a single diagram casebook even if file extension is .PNG or .SVG,
		/// Export method will export file to multiple formats utlizing file extensions. Editor window method. Valid file extensions: SVG | PNG | JPG | CSB 
		/// </param>
		public void ExportToFile(String filePath, String options)
		{
			_editor.ExportToFile(filePath, options);
		}

		/// <summary>
		/// Get an editor property.
		/// </summary>
		public String GetProperty(String propertyName)
		{
			Object prop = _editor.Get(propertyName);
			// COM clients get an empty string, never null, for an unset property.
			return (prop == null) ? "" : prop.ToString();
		}

		/// <summary>
		/// Gets information about cell sizes for the GIS. Editor method.
		/// </summary>
		public String GetFieldMeasurements()
		{ return _editor.GetFieldMeasurements(); }

		/// <summary>
		/// Loads diagram (SVG) or casebook (CSB) from string. Editor method.
		/// </summary>
		public void Load(String diagram)
		{
			_editor.Load(diagram);
		}

		/// <summary>
		/// Load diagram (SVG) or casebook (CSB) from byte array.Editor method.
		/// </summary>
		public void LoadFromByteArray(Object diagram)
		{
			// COM passes the byte array as a VARIANT; anything other than a byte array throws
			// InvalidCastException.
			_editor.Load((Byte[])diagram);
		}

		/// <summary>
		/// Loads diagram or casebook from a local filesystem file path (.SVG, .CSB, .TGC, .MAC). Editor method.
		/// </summary>
		public void LoadFromFile(string filePath)
		{
			_editor.LoadFromFile(filePath);
		}

		/// <summary>
		/// Open Diagramming Editor window, modeless dialog.
		/// </summary>
		/// <param name="lOwnerWindowHandle">A handle of the owner window.</param>
		/// <remarks>
		/// Will send notification via OnWindowClosed event after editor has been closed by user or by calling CloseWindow method. Editor method.
		/// </remarks>
		public void OpenWindowModeless(int lOwnerWindowHandle, String options)
		{
			// The handle arrives as a 32-bit int; on a 64-bit process this cast sign-extends it.
			IntPtr ownerWindowHandle = (IntPtr)lOwnerWindowHandle;
			_editor.OpenWindowModeless(ownerWindowHandle,
				(bool bSaveChanges) =>
				{
					// Notify of window close, saveChanges indicates whether case data was kept (true) or discarded (false)
					if (!_disposing)
					{
						OnWindowClosed?.Invoke(bSaveChanges);
					}
				},
				(EditorException e) =>
				{
					// Notify of window REALLY got/stayed closed due to error
					if (!_disposing)
					{
						OnWindowError?.Invoke(e.Message);
					}
				}, options);
		}

		/// <summary>
		/// Sets custom Geographic Information Service (GIS) configuration via tile service server.
		/// </summary>
		/// <param name="config">Tile Service Configuration.</param>
		/// <remarks>
		/// Changes GIS configuration settings to set a different GIS for viewing tiles originating from a GIS server.
		/// </remarks>
		public void SetGisConfiguration(String config)
		{
			_editor.GisConfiguration = config;
		}

		/// <summary>
		/// Set an editor property. Editor method.
		/// </summary>
		public void SetProperty(String propertyName, String propertyValue)
		{
			_editor.Set(propertyName, propertyValue);
		}

		/// <summary>
		/// Gets the editor Store view.
		/// </summary>
		public String Store(String options)
		{
			return _editor.Store(options);
		}

		/// <summary>
		/// Gets the editor Store view and saves it to the local filesystem in the specified format.
		/// </summary>
		public void StoreToFile(string filePath, String options)
		{
			_editor.StoreToFile(filePath, options);
		}

		/// <summary>
		/// Returns a data element containing a list of VINs and the corresponding objects for a vehicle. Editor method.
		/// </summary>
		public String LookupVINs(Object vehicleData)
		{
			return _editor.LookupVINs(vehicleData);
		}

		/// <summary>
		/// [alpha] Accepts an array of schematic shape input, composes it into the SVG, and then distributes those shapes onto the diagram
		/// to lay on top of the GIS data. Editor method.
		/// </summary>
		public void AddShapesFromJSON(String shapeData)
		{
			_editor.AddShapesFromJSON(shapeData);
		}
		#endregion
	}
}
