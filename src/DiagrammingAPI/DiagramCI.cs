/*
 * Declares the COM surface of the diagramming API as dispatch-only interfaces for a diagram, a
 * diagram list, an editor, an editor manager, license status and log items, plus three event
 * interfaces and the enums they share. Because every interface is IDispatch-only, late-bound
 * callers reach each member by its DispId and each interface by its Guid rather than by
 * declaration order. Several members take or return concrete classes such as Diagram, EditorCI and
 * LicenseStatusInfo instead of these interfaces. The remaining enums give numeric codes for log
 * levels, license states, server exit codes and states, transport outcomes and JSON-RPC errors.
 */
using System;
using System.Collections.Concurrent;
using System.Reflection;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DiagrammingAPI
{
	/// <summary>
	/// The Guid is the identity COM clients register and bind against, so changing it or any DispId
	/// below breaks callers that already hold the old values.
	/// </summary>
	[ComVisible(true)]
    [Guid("DC517CF9-A626-49EF-8763-0E9B018D3F2C")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IDiagram
    {
        /// <summary>
        /// Properties take DispIds 1 to 5 and methods start at 10, leaving 6 to 9 unused, so a new
        /// member needs a number not already taken here.
        /// </summary>
        [DispId(1)]
        string Description { get; set; }

        [DispId(2)]
        string Identity { get; }

        [DispId(3)]
        bool IsEditorWindowOpen { get; }

        [DispId(4)]
        string Svg { get; set; }

        [DispId(5)]
        string Title { get; set; }

        [DispId(10)]
        void CloseEditorWindow(bool queryUnsavedChanges);

        [DispId(11)]
        void Dispose();

        [DispId(12)]
        void EditDiagram(int lOwnerWindowHandle, string options);

        [DispId(13)]
        void ExecuteCommand(string commandName, string args);

        [DispId(14)]
        string ExportImage(string options);

        [DispId(15)]
        void ExportToFile(string filePath, string options);

        [DispId(16)]
        string GetFieldMeasurements();

        [DispId(17)]
        bool IsEmpty();

        [DispId(18)]
        string GetEditorProperty(string propName);

        [DispId(19)]
        void SetEditorProperty(string propName, string propValue);

        /// <summary>
        /// Declared as object, the argument is marshalled as a VARIANT, so the caller chooses which
        /// automation type it passes.
        /// </summary>
        [DispId(20)]
        string LookupVINs(object vehicleData);

        [DispId(21)]
        void AddShapesFromJSON(string shapeData);
    }

    /// <summary>
    /// The event members carry no DispId, so their dispatch ids come from the interop layer's
    /// default assignment rather than from fixed numbers.
    /// </summary>
    [ComVisible(true)]
    [Guid("0D630556-65B6-49E4-91DB-B38C8FC437AD")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IDiagramEvents
    {
        void OnEditDiagramComplete();
        void OnEditDiagramError(string message);
        
    }

    [ComVisible(true)]
    [Guid("C1F2A7F4-AFF2-4D48-83AB-F794B0904EF4")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IDiagramList
    {
        [DispId(1)]
        int Count { get; }

        /// <summary>
        /// Add and AddAt return a Diagram, while Insert takes an existing one; all of them use the
        /// concrete Diagram class rather than IDiagram.
        /// </summary>
        [DispId(10)]
        Diagram Add();

        [DispId(11)]
        Diagram AddAt(int index);

        [DispId(12)]
        void Clear();

        [DispId(13)]
        void DeleteAt(int index);

        [DispId(14)]
        Diagram GetDiagram(int index);

        [DispId(15)]
        void Insert(int index, Diagram item);

        [DispId(16)]
        Diagram RemoveAt(int index);
    }

    [ComVisible(true)]
    [Guid("405B6701-74C1-4e3a-B89F-9D97852FC884")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IEditor
    {
        /// <summary>
        /// DispId 2 is unused in this interface.
        /// </summary>
        [DispId(1)]
        string CaseData { get; set; }

        [DispId(3)]
        bool IsDiagramDirty { get; }

        [DispId(4)]
        bool IsDiagramEmpty { get; }

        [DispId(5)]
        bool IsWindowOpen { get; }

        [DispId(6)]
        string UserSettings { get; set; }

        [DispId(7)]
        string DiagramLocation { get; set; }

        [DispId(8)]
        string VehicleData { get; set; }

        [DispId(9)]
        string Preferences { get; set; }

        /// <summary>
        /// Manifest sits with the properties but carries DispId 28, one past the last method's 27;
        /// callers bind by the number, so its position in the source makes no difference.
        /// </summary>
        [DispId(28)]
        string Manifest { get; }

        [DispId(10)]
        void CloseWindow(bool queryUnsavedChanges);

        [DispId(11)]
        void Dispose();

        [DispId(12)]
        void EraseEditor();

        [DispId(13)]
        void ExecuteCommand(string commandName, string args);

        [DispId(14)]
        string ExportImage(string options);

        [DispId(15)]
        void ExportToFile(string filePath, string options);

        [DispId(16)]
        string GetProperty(string propertyName);

        [DispId(17)]
        string GetFieldMeasurements();

        [DispId(18)]
        void Load(string diagram);

        /// <summary>
        /// Declared as object, the argument is marshalled as a VARIANT, the form a script caller
        /// can use to pass byte data.
        /// </summary>
        [DispId(19)]
        void LoadFromByteArray(object diagram);

        [DispId(20)]
        void LoadFromFile(string filePath);

        [DispId(21)]
        void OpenWindowModeless(int ownerWindowHandle, string options);

        [DispId(22)]
        void SetGisConfiguration(string config);

        [DispId(23)]
        void SetProperty(string propertyName, string propertyValue);

        [DispId(24)]
        string Store(string options);

        [DispId(25)]
        void StoreToFile(string filePath, string options);

        [DispId(26)]
        string LookupVINs(object vehicleData);

        [DispId(27)]
        void AddShapesFromJSON(string shapeData);
    }

    [ComVisible(true)]
    [Guid("353C9067-E3F3-4D7A-B7B7-CF2B22B6468E")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IEditorEvents
    {
        void OnWindowClosed(bool saveChanges);

        void OnWindowError(string message);
    }

    [ComVisible(true)]
    [Guid("F0C9CA7B-5EA4-4817-862C-26FF8DEAFDFA")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IEditorManager
    {
        [DispId(1)]
        string AssemblyVersion { get; }

        [DispId(2)]
        string EditorAppPath { get; }

        [DispId(3)]
        string EditorVersion { get; }

        [DispId(4)]
        bool IsEditorInstalled { get; }

        [DispId(5)]
        int RequestTimeout { get; set; }

        [DispId(6)]
        int StartupTimeout { get; set; }

        [DispId(7)]
        bool UIEnabled { get; set; }

        [DispId(8)]
        string ServerStartConfig { get; set;  }

        /// <summary>
        /// The Editor settings form their own DispId block, 50 to 53, apart from properties 1 to 8
        /// and methods 9 to 18.
        /// </summary>
        [DispId(50)]
        string EditorGisConfiguration { get; set; }

        [DispId(51)]
        string EditorStartupOptions { get; set; }

        [DispId(52)]
        string EditorStoreOptions { get; set; }

        [DispId(53)]
        string EditorUserSettings { get; set; }

        [DispId(9)]
        LicenseStatusInfo GetLicenseStatus();

        /// <summary>
        /// logLevel is a LogEntryType, so a COM caller passes its ordinal, from 0 for Error to 5
        /// for Silly.
        /// </summary>
        [DispId(10)]
        void Initialize(string logFilename, LogEntryType logLevel, int logSizeMax, bool blockUntilConnected, int startDelayMs);

        /// <summary>
        /// Returns the concrete EditorCI class rather than the IEditor interface.
        /// </summary>
        [DispId(11)]
        EditorCI NewEditor(string options);

        [DispId(12)]
        void ActivateLicense(int licenseID, string password, string notation);

        [DispId(13)]
        void OpenLicenseWindowModeless(int ownerWindowHandle);

        [DispId(14)]
        void SetTemplateLocation(string templateLocation);

        [DispId(15)]
        void ExecuteCommand(string commandName, string args);

        [DispId(16)]
        void EnableCustomTemplates(bool enableTemplateManagement, string templateLocation, bool successWhenLocationUnavailable);

        [DispId( 17)]
        void DisableCustomTemplates();

        [DispId( 18)]
        void SetNetworkLicenseDir(string dirUNC);
    }

    [ComVisible(true)]
    [Guid("9251AB53-C1F2-4D59-A989-3EB182F8EBF4")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IEditorManagerEvents
    {
        void OnLicenseWindowClosed();

        void OnLicenseWindowError(string message);

        /// <summary>
        /// Each event hands the sink a whole LogItem object rather than separate fields.
        /// </summary>
        void OnLogEvent(LogItem item);
    }


    [ComVisible(true)]
    [Guid("BF74D80D-20E3-4A36-94F4-4F1121ACF5E6")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface ILicenseStatusInfo
    {
        [DispId(1)]
        LicenseState Status { get; }

        [DispId(2)]
        int DaysLeft { get; }

        [DispId(3)]
        string FeatureList { get; }
    }

    [ComVisible(true)]
    [Guid("52DE87D8-7D1E-47E4-9EBC-7091563FE8DA")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface ILogItem
    {
        [DispId(1)]
        DateTime Timestamp { get; }

        [DispId(2)]
        LogEntryType EntryType { get; }

        [DispId(3)]
        string Context { get; }

        [DispId(4)]
        string MessageBody { get; }

        /// <summary>
        /// Declaring ToString with its own DispId exposes it to late-bound callers, which otherwise
        /// could not reach members of System.Object through this dispatch-only interface.
        /// </summary>
        [DispId(11)]
        string ToString();
    }

    /// <summary>
    /// With no explicit values, members are numbered by declaration order: Error is 0, Info 2 and
    /// Silly 5, and inserting a member would renumber every member after it for callers that pass
    /// integers.
    /// </summary>
    [Guid("E9E8E53C-D5EE-462B-8602-283734F91CCE")]
    [ComVisible(true)]
    public enum LogEntryType
    {
        Error,
        Warn,
        Info,
        Verbose,
        Debug,
        Silly
    }

    /// <summary>
    /// The values are explicit and not contiguous, so a caller comparing Status numerically sees 0,
    /// 1 or 10 for the named states.
    /// </summary>
    [Guid("73A7C4D9-9213-4894-9F12-454A873B85B8")]
    [ComVisible(true)]
    public enum LicenseState
    {
        Unlicensed = 0,
        FullNonExpiring = 1,
        TimeLimited = 10
    }

    /// <summary>
    /// Codes 0 to 5 run contiguously, then licensingErrorBase is 100 and exception 200, leaving
    /// gaps between the groups.
    /// </summary>
    internal enum ServerExitCode
    {
        normal = 0,
        forceQuit = 1,
        unlicensed = 2,        
        apiVersionUnsupported = 3,
        apiInitFailed = 4,
        invalidCommandLineArguments = 5,
        licensingErrorBase = 100,
        exception = 200
    }

    /// <summary>
    /// Implicit values continue from the previous explicit one: ServerUnstarted to
    /// ServerOperational are 1 to 4, and after ServerNotInstalled at 100, ServerUnstartable to
    /// ServerTerminated are 101 to 104.
    /// </summary>
    internal enum ServerState
    {
        ServerStateUnknown = 0,
        ServerUnstarted,
        ServerStarting,
        ServerConnected,
        ServerOperational,
        ServerNotInstalled = 100,
        ServerUnstartable,
        ServerNoConnection,
        ServerIncompatible,
        ServerTerminated
    }

    /// <summary>
    /// success is 0 and the failure outcomes are 1 to 3.
    /// </summary>
    public enum TransportResult
    {
        success = 0,
        pipeClosed = 1,
        operationCancelled = 2,
        otherError = 3
    }

    /// <summary>
    /// Parse, Method and Parms use values from the range JSON-RPC 2.0 reserves for predefined
    /// errors, while Boundary, Except and License fall in -32000 to -32099, the range it leaves for
    /// implementation-defined server errors; None at 0 lies outside both ranges.
    /// </summary>
    public enum JsonRpcErrorCode
    {
        None = 0,
        Boundary = -32000,
        Except = -32001,
        License = -32002,
        Method = -32601,
        Parms = -32600,
        Parse = -32700
    }

} // end namespace
