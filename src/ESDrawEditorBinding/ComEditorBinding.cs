/*
 * Exposes one diagram editor instance through typed members that forward by reflection to the
 * underlying DiagrammingAPI.EditorCI object. Each member passes its own running name to the base
 * helpers, so the C# member name is the remote member name, and renaming one changes what gets
 * called. The constructor wraps an existing editor object and relays the editor's close and error
 * events to the assignable callback properties.
 */
using System;

namespace ESDrawEditorBinding
{
    public class ComEditorBinding : ComObjectWrapper
    {
        /// <summary>
        /// The callbacks are read only when an event fires, so they can be set or replaced after
        /// construction. While a callback is null, its event is received and dropped.
        /// </summary>
        public Action<bool> HandleWindowClosed { get; set; }
        public Action<string> HandleWindowError { get; set; }

        /// <summary>
        /// The editor object is passed through, so the base creates no new instance.
        /// ComEditorManagerBinding.NewEditor is what supplies it.
        /// </summary>
        public ComEditorBinding(object editorObject) : base("DiagrammingAPI.EditorCI", editorObject)
        {
            // Each name must match both an event on the editor type and a method of this class
            // with a compatible signature, because BindEvent looks up the handler by this same
            // string.
            BindEvent("OnWindowClosed");
            BindEvent("OnWindowError");
        }

        private void OnWindowClosed(bool bSaveChanges)
        {
            HandleWindowClosed?.Invoke(bSaveChanges);
        }

        private void OnWindowError(string message)
        {
            HandleWindowError?.Invoke(message);
        }

        /// <summary>
        /// Inside an accessor, GetCurrentMethod().Name gives get_CaseData or set_CaseData. The base
        /// strips that prefix and uses CaseData as the remote property name.
        /// </summary>
        public string CaseData { get { return this.GetStringProperty(System.Reflection.MethodBase.GetCurrentMethod().Name); } set { this.SetStringProperty(System.Reflection.MethodBase.GetCurrentMethod().Name, value); } }
        public bool IsDiagramDirty { get { return this.GetBoolProperty(System.Reflection.MethodBase.GetCurrentMethod().Name); } }
        public bool IsDiagramEmpty { get { return this.GetBoolProperty(System.Reflection.MethodBase.GetCurrentMethod().Name); } }
        public bool IsWindowOpen { get { return this.GetBoolProperty(System.Reflection.MethodBase.GetCurrentMethod().Name); } }
        public string UserSettings { get { return this.GetStringProperty(System.Reflection.MethodBase.GetCurrentMethod().Name); } set { this.SetStringProperty(System.Reflection.MethodBase.GetCurrentMethod().Name, value); } }

        public void CloseWindow(bool queryUnsavedChanges)
        { this.Execute(System.Reflection.MethodBase.GetCurrentMethod().Name, queryUnsavedChanges); }
        public void Dispose()
        { this.Execute(System.Reflection.MethodBase.GetCurrentMethod().Name); }
        public void EraseEditor()
        { this.Execute(System.Reflection.MethodBase.GetCurrentMethod().Name); }
        public void ExecuteCommand(string commandName, string args)
        { this.Execute(System.Reflection.MethodBase.GetCurrentMethod().Name, commandName, args); }
        /// <summary>
        /// The result goes through ToString, so a null return throws NullReferenceException. Store
        /// and GetFieldMeasurements behave the same way.
        /// </summary>
        public string ExportImage(string options)
        { return this.Execute(System.Reflection.MethodBase.GetCurrentMethod().Name, options).ToString(); }
        public void ExportToFile(string filePath, string options)
        { this.Execute(System.Reflection.MethodBase.GetCurrentMethod().Name, filePath, options); }
        /// <summary>
        /// Unlike the other string-returning methods, this one maps a null result to an empty
        /// string instead of throwing.
        /// </summary>
        public string GetProperty(string propertyName)
        { var ob = this.Execute(System.Reflection.MethodBase.GetCurrentMethod().Name, propertyName); if (ob != null) return ob.ToString(); return ""; }
        public string GetFieldMeasurements()
        { return this.Execute(System.Reflection.MethodBase.GetCurrentMethod().Name).ToString(); }
        public void Load(string diagram)
        { this.Execute(System.Reflection.MethodBase.GetCurrentMethod().Name, diagram); }
        public void LoadFromByteArray(object diagram)
        { this.Execute(System.Reflection.MethodBase.GetCurrentMethod().Name, diagram); }
        public void LoadFromFile(string filePath)
        { this.Execute(System.Reflection.MethodBase.GetCurrentMethod().Name, filePath); }
        public void OpenWindowModeless(int lOwnerWindowHandle, string options)
        { this.Execute(System.Reflection.MethodBase.GetCurrentMethod().Name, lOwnerWindowHandle, options); }
        /// <summary>
        /// The editor object has no member named Release; its Dispose is what releases the editor,
        /// so that name is given literally here.
        /// </summary>
        public void Release()
        { this.Execute("Dispose"); }
        public void SetGisConfiguration(string config)
        { this.Execute(System.Reflection.MethodBase.GetCurrentMethod().Name, config); }
        public void SetProperty(string propertyName, string propertyValue)
        { this.Execute(System.Reflection.MethodBase.GetCurrentMethod().Name, propertyName, propertyValue); }
        public string Store(string options)
        { return this.Execute(System.Reflection.MethodBase.GetCurrentMethod().Name, options).ToString(); }
        public void StoreToFile(string filePath, string options)
        { this.Execute(System.Reflection.MethodBase.GetCurrentMethod().Name, filePath, options); }
    }
}
