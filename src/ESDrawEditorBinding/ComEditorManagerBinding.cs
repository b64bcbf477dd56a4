/*
 * Creates the editor manager object from its ProgID, configures it, and hands out editor bindings
 * from it. Calls and property reads go through the base reflection helpers, mostly keyed by each
 * member's own name. The manager's log and license-window events are relayed to optional callback
 * properties. NewEditor is the path by which ComEditorBinding instances get the editor object they
 * wrap.
 */
using System;

namespace ESDrawEditorBinding
{
    public class ComEditorManagerBinding : ComObjectWrapper
    {
        public Action<DiagrammingAPI.LogItem> HandleLogEvent { get; set; }
        public Action HandleLicenseWindowClosed { get; set; }
        public Action<string> HandleLicenseWindowError { get; set; }

        /// <summary>
        /// Only a ProgID is passed, so the base's object argument stays null and it creates a new
        /// instance with Activator.CreateInstance.
        /// </summary>
        public ComEditorManagerBinding() : base("DiagrammingAPI.EditorManagerCI")
        {
            //A parameterless default constructor (pulled from the registry)
            BindEvent("OnLogEvent");
            BindEvent("OnLicenseWindowClosed");
            BindEvent("OnLicenseWindowError");
        }

        private void OnLogEvent(DiagrammingAPI.LogItem item)
        {
            HandleLogEvent?.Invoke(item);
        }

        private void OnLicenseWindowClosed()
        {
            HandleLicenseWindowClosed?.Invoke();
        }

        private void OnLicenseWindowError(string message)
        {
            HandleLicenseWindowError?.Invoke(message);
        }

        /// <summary>
        /// The arguments are forwarded in exactly this order. The remote name is written as a
        /// literal that equals this method's name.
        /// </summary>
        public void Initialize(string logFilename, DiagrammingAPI.LogEntryType logLevel, int logSizeMax, bool blockUntilConnected, int startDelayMs)
        { this.Execute("Initialize", logFilename, logLevel, logSizeMax, blockUntilConnected, startDelayMs); }

        public string AssemblyVersion { get { return this.GetStringProperty(System.Reflection.MethodBase.GetCurrentMethod().Name); } }
        public string EditorAppPath { get { return this.GetStringProperty(System.Reflection.MethodBase.GetCurrentMethod().Name); } }
        public string EditorVersion { get { return this.GetStringProperty(System.Reflection.MethodBase.GetCurrentMethod().Name); } }
        public bool IsEditorInstalled { get { return this.GetBoolProperty(System.Reflection.MethodBase.GetCurrentMethod().Name); } }
        /// <summary>
        /// GetIntProperty unboxes with an int cast, so the remote value must be a boxed Int32 or an
        /// InvalidCastException is thrown.
        /// </summary>
        public int RequestTimeout { get { return this.GetIntProperty(System.Reflection.MethodBase.GetCurrentMethod().Name); } set { this.SetIntProperty(System.Reflection.MethodBase.GetCurrentMethod().Name, value); } }
        public int StartupTimeout { get { return this.GetIntProperty(System.Reflection.MethodBase.GetCurrentMethod().Name); } set { this.SetIntProperty(System.Reflection.MethodBase.GetCurrentMethod().Name, value); } }
        public bool UIEnabled { get { return this.GetBoolProperty(System.Reflection.MethodBase.GetCurrentMethod().Name); } set { this.SetBoolProperty(System.Reflection.MethodBase.GetCurrentMethod().Name, value); } }
        public string ServerStartConfig { get { return this.GetStringProperty(System.Reflection.MethodBase.GetCurrentMethod().Name); } set { this.SetStringProperty(System.Reflection.MethodBase.GetCurrentMethod().Name, value); } }

        public void ActivateLicense(int licenseID, string password, string notation)
        { this.Execute(System.Reflection.MethodBase.GetCurrentMethod().Name, licenseID, password, notation); }
        public void ExecuteCommand(string commandName, string args)
        { this.Execute(System.Reflection.MethodBase.GetCurrentMethod().Name, commandName, args); }
        /// <summary>
        /// The result is cast with as, so a value of any other type, or null, yields null rather
        /// than an exception.
        /// </summary>
        public DiagrammingAPI.LicenseStatusInfo GetLicenseStatus()
        { return this.Execute(System.Reflection.MethodBase.GetCurrentMethod().Name) as DiagrammingAPI.LicenseStatusInfo; }
        /// <summary>
        /// The manager's returned object is wrapped without creating a new instance, and the
        /// wrapper's constructor attaches that editor's window events.
        /// </summary>
        public ComEditorBinding NewEditor(string options)
        { return new ComEditorBinding(this.Execute(System.Reflection.MethodBase.GetCurrentMethod().Name, options)); }
        public void OpenLicenseWindowModeless(int ownerWindowHandle)
        { this.Execute(System.Reflection.MethodBase.GetCurrentMethod().Name, ownerWindowHandle); }
        public void SetTemplateLocation(string templateLocation)
        { this.Execute(System.Reflection.MethodBase.GetCurrentMethod().Name, templateLocation); }
    }
}
