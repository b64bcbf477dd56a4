using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Text;

namespace DiagrammingAPI
{
    /// <summary>
    /// Static class including functions not specific to any object or handle.
    /// </summary>
    public static class Utility
    {
        /// <summary>
        /// Ensure an EditManager is created. If not, create a default one.
        /// </summary>
        public static void EnsureEditorManager(ref EditorManager mgr, Action<LogItem> logCallback)
        {
            if (mgr == null)
            {
                if (logCallback != null)
                    logCallback.Invoke(new LogItem(LogEntryType.Info, null, "Preparing to create EditorManager."));

                // The log limit is passed as a byte-style count: 10485760 = 10 × 1024 × 1024.
                mgr = new EditorManager(null, logCallback, LogEntryType.Info, 10485760);
                // In the DevOps build environment, the registry install check is skipped and the
                // exe in the build tree is used.
                if ("TFS".Equals(Environment.GetEnvironmentVariable("RunEnvironment")))
                {
                    if (logCallback != null)
                        logCallback.Invoke(new LogItem(LogEntryType.Info, null, "Run environment is DevOps."));

                    mgr.ServerStartConfig = ServerConfigBuildTree;
                }
                else if (!EditorManager.IsEditorInstalled)
                {
                    if (logCallback != null)
                        logCallback.Invoke(new LogItem(LogEntryType.Error, null, "Failed to create EditorManager. Is " + ServerManager.EditorServerProductName + " installed?"));
                    throw new EditorNotInstalledException(ServerManager.EditorServerProductName + " is not installed.");
                }
                if (logCallback != null)
                    logCallback.Invoke(new LogItem(LogEntryType.Info, null, "Preparing to start the editor server."));
            }
        }

        /// <summary>
        /// Ensure an Editor is created. If not, create a default one.
        /// </summary>
        public static void EnsureEditor(EditorManager mgr, ref Editor editor, Action<LogItem> logCallback)
        {
            if (editor == null)
            {
                if (logCallback != null)
                    logCallback.Invoke(new LogItem(LogEntryType.Info, null, "Preparing to create Editor."));
                try
                {
                    // With no manager, editor stays null. An EditorException is logged, not
                    // rethrown, so callers must still check for null.
                    editor = mgr != null ? mgr.NewEditor(null, null) : null;
                }
                catch (EditorException cne)
                {
                    if (logCallback != null)
                        logCallback.Invoke(new LogItem(LogEntryType.Error, null, cne.Message));
                }
            }
        }

        /// <summary>
        /// To find the target directory containing the target item (file or folder) by going up the directory tree recursively.
        /// </summary>
        /// <param name="strStartDir">Start directory.</param>
        /// <param name="strChildDir">The name of the child directory of the target directory.</param>
        /// <param name="strTargetFile">The name of the target file it should contain.</param>
        public static string GetTargetDir(string strStartDir, string strChildDir, string strTargetFile)
        {
            // Current directory on review tree. (Start from execution directory.)
            string retVal = strStartDir;
            while (true)
            {
                // Paths are joined with a backslash, so this search assumes Windows path syntax.
                var targetPath = retVal + @"\" + strChildDir;
                if (System.IO.Directory.Exists(targetPath))
                {
                    if(System.IO.File.Exists(targetPath + @"\" + strTargetFile))
                        return targetPath;
                }
                try
                {
                    var parent = System.IO.Directory.GetParent(retVal);
                    // The drive root has no parent. Reaching it without a match ends the search
                    // with null.
                    if (parent == null)
                    {
                        retVal = null;
                        break;
                    }
                    else
                        retVal = parent.FullName;
                }
                catch (System.Exception)
                {
                    retVal = null;
                    break;
                }
            }
            return retVal;
        }

        /// <summary>
        /// Convenience method. Serialize an object to a JSON string.
        /// </summary>
        /// <param name="ob"></param>
        /// <returns></returns>
        public static string ObjectToJson(object ob)
        {
            // JObject.FromObject throws for values that do not serialize to a JSON object, such as
            // arrays or primitives.
            return JObject.FromObject(ob).ToString(Newtonsoft.Json.Formatting.None);
        }

        /// <summary>
        /// Convenience method to deserialize a JSON string to a list of objects. The JSON string 
        /// may be an empty string, a simple array, an array object, number, string, or boolean.
        /// </summary>
        /// <param name="args"></param>
        /// <returns></returns>
        public static List<object> JsonToList(string args)
        {
            var cmdList = new List<Object>();
            if (!string.IsNullOrEmpty(args))
            {
                JArray myArray = null;
                // first try it as an array, or it will desererialize as a string
                try
                {
                    // An array is tried first so that each element becomes its own list item
                    // rather than one string.
                    myArray = JArray.Parse(args);
                }
                catch (Newtonsoft.Json.JsonException)
                {
                }
                if (myArray == null)
                {
                    // try to parse the JSON single word or number into object
                    JToken tk = null;
                    try
                    {
                        tk = JToken.Parse(args);
                    }
                    catch (Newtonsoft.Json.JsonException)
                    {
                    }

                    // just store the text as a string
                    if (tk == null)
                        cmdList.Add(args);
                    // the text parsed into an object, store that
                    else
                        cmdList.Add(tk.ToObject<Object>());
                }
                else
                {
                    foreach (var item in myArray)
                    {
                        cmdList.Add(item.ToObject<Object>());
                    }
                }
            }
            return cmdList;
        }

        /// <summary>Test if given file is a desktop casebook file.</summary>
        /// <param name="filePath">Path to the file.</param>
        /// <returns>True if the file is a desktop casebook file.</returns>
        public static bool IsDesktopFile(string filePath)
        {
            // A return value of 0 from StgIsStorageFile is taken as meaning the file is a compound
            // storage file.
            if (NativeMethods.StgIsStorageFile(filePath) == 0)
                return true;

            // over-ride and say its okay unless its known not to be
            System.IO.FileStream fs = File.OpenRead(filePath);
            byte[] buffer = new byte[4];
            fs.Read(buffer, 0, 4);
            fs.Close();
            // First char should be 1 for Probe-supported versions. Older casebooks were 0 or 3, and unsupported, almost certainly.
            if (1 == buffer[0])
                return true;

            // handle legacy Casebook caselog documents
            string firstFourChars = Encoding.UTF8.GetString(buffer, 1, 3);
            return "ESD" == firstFourChars || "SSE" == firstFourChars;

        }

        /// <summary>Test if given file is a mobile casebook file. Tests only by file extension.</summary>
        /// <param name="filePath">Path to the file.</param>
        /// <returns>True if the file is a mobile casebook file.</returns>
        public static bool IsMobileCasebook(string filePath)
        {
            // GetExtension returns an empty string when there is no extension, which falls to
            // false. A null path would throw here.
            string ext = Path.GetExtension(filePath).ToLowerInvariant();
            switch (ext)
            {
                case ".atam":
                case ".cbkm":
                case ".dctm":
                case ".esdm":
                case ".fsem":
                case ".scem":
                case ".ssem":
                    return true;

                default:
                    return false;
            }
        }

        /// <summary>Test if given file is an ESD Editor file. Tests only by file extension.</summary>
        /// <param name="filePath">Path to the file.</param>
        /// <returns>True if the file is an ESD Editor diagram file.</returns>
        public static bool IsEsdEditorDiagram(string filePath)
        {
            return ".svg" == Path.GetExtension(filePath).ToLowerInvariant();
        }

        /// <summary>Test if given file is a zipped online casebook file.</summary>
        /// <param name="filePath">Path to the file.</param>
        /// <returns>True if the file is a zipped online casebook file.</returns>
        public static bool IsZipCasebook(string filePath)
        {
            return ".cbkx" == System.IO.Path.GetExtension(filePath).ToLowerInvariant();
        }

        /// <summary>
        /// Use the built-in windows function to locate an Executable. The Node AutoSceneDraw project uses this
        /// as a fallback solution. NET AutoSceneDrawNET uses this to find 'npm' which is called as a microservice
        /// to run the AutoSceneDrawNETNode project.
        /// </summary>
        /// <param name="exeName">Name of the file, including extension.</param>
        /// <returns>The fully qualified path or null.</returns>
        public static string GetFullPathFromWindows(string exeName)
        {
            const int MAX_PATH = 260;
            // PathFindOnPath writes into a buffer of MAX_PATH characters, so the name itself must
            // leave room for the found path.
            if (exeName.Length >= MAX_PATH)
                throw new ArgumentException(string.Format("The executable name '{0}' must have less than {1} characters.",
                    exeName, MAX_PATH), "exeName");

            var sb = new StringBuilder(exeName, MAX_PATH);
            return (NativeMethods.PathFindOnPath(sb, null)) ? sb.ToString() : null;
        }

        /// <summary>
        /// Create a ServerStartProfile for "Dev" builds. For NPM, this attempts to find the 
        /// AutoSceneDrawNET.sln on the file system and resolves the profile from there.
        /// </summary>
        public static ServerStartProfile ServerConfigDev
        {
            get
            {
                // search up the directory tree from the current executable directory
                string targetDir = Utility.GetTargetDir(AppDomain.CurrentDomain.BaseDirectory, "AutoSceneDrawNET", "AutoSceneDrawNET.sln");
                // No solution folder found up the tree means there is no dev profile; null is
                // returned.
                if (string.IsNullOrEmpty(targetDir))
                    return null;

                // project path is the net NPM node project.
                return new ServerStartProfile("", Path.GetFullPath(Path.Combine(targetDir, "AutoSceneDrawNETNode")));

            }
        }

        /// <summary>
        /// Create a ServerStartProfile for "Dev" builds. For NPM, this attempts to find the 
        /// AutoSceneDrawNET.sln on the file system, starting from the entry assembly, and resolves the profile from there.
        /// </summary>
        public static ServerStartProfile ServerConfigNpmStart
        {
            get
            {
                // GetEntryAssembly returns null when called from unmanaged hosts, so this getter
                // assumes a managed entry point.
                var codeBase = System.Reflection.Assembly.GetEntryAssembly().Location;
                Uri uri = new Uri(codeBase);

                // search up the directory tree from the current executable directory
                var fileInfo = new FileInfo(uri.LocalPath);
                var targetDir = Utility.GetTargetDir(fileInfo.Directory.FullName, "AutoSceneDrawNET", "AutoSceneDrawNET.sln");

                if (string.IsNullOrEmpty(targetDir))
                    return null;

                // project path is JS project.
                return new ServerStartProfile("", Path.GetFullPath(Path.Combine(targetDir, "AutoSceneDrawNETNode")));

            }
        }

        /// <summary>
        /// Create a ServerStartProfile for Dev builds on AutoDeploy TFS build server
        /// </summary>
        public static ServerStartProfile ServerConfigBuildTree
        {
            get
            {
                // A fixed relative path from the build output to the unpacked Electron exe; if the
                // build layout changes, it must change too.
                var autoDrawSolnPath = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"..\..\..\..\..\AutoSceneDrawNET\AutoSceneDrawNETNode\dist\win-unpacked\AutoSceneDrawNET.exe"));

                return new ServerStartProfile(autoDrawSolnPath, "", "");

            }
        }

        /// <summary>
        /// Reduce length of string, adding "..." if too long to end, so must be at least 4 chars
        /// </summary>
        public static string TruncateString(string str, int length)
        {
            if (string.IsNullOrEmpty(str) || str.Length <= length)
                return str;
            // Below 4 there is no room for "..." plus a character, so the string is just cut. For
            // example, ("abcdef", 5) gives "ab...", and ("abcdef", 3) gives "abc".
            if (length >= 4)
                return str.Substring(0, length - 3) + "...";

            return str.Substring(0, length);
        }

        /// <summary>
        /// Convenience method to get a JToken that is an int. If an error occurs, returns defaultValue.
        /// </summary>
        /// <param name="hashItem">The JObject to get the item from.</param>
        /// <param name="key">The JSON lookup key.</param>
        /// <param name="defaultValue">The default value (optional).</param>
        /// <returns>The key's value. If an error occurs, returns defaultValue (-1 by default).</returns>
        public static int TryGetInt(JObject hashItem, string key, int defaultValue = -1)
        {
            if (hashItem != null && !string.IsNullOrEmpty(key))
            {
                JToken element;
                // The type must match exactly; a float like 2.0 or the string "2" returns the
                // default.
                if (hashItem.TryGetValue(key, out element) && element.Type == JTokenType.Integer)
                    return element.Value<int>();
            }
            return defaultValue;
        }

        /// <summary>
        /// Convenience method to get a JToken that is a boolean. If an error occurs, returns defaultValue.
        /// </summary>
        /// <param name="hashItem">The JObject to get the item from.</param>
        /// <param name="key">The JSON lookup key.</param>
        /// <param name="defaultValue">The default value (optional).</param>
        /// <returns>The hashItem[key] value, or defaultValue (true by default) if an error occurs.</returns>
        public static bool TryGetBool(JObject hashItem, string key, bool defaultValue = true)
        {
            if (hashItem != null && !string.IsNullOrEmpty(key))
            {
                JToken element;
                if (hashItem.TryGetValue(key, out element) && element.Type == JTokenType.Boolean)
                    return element.Value<bool>();
            }
            return defaultValue;
        }


        /// <summary>
        /// Convenience method to get a JToken that is a string. Returns empty or defaultValue if an error occurs.
        /// </summary>
        /// <param name="hashItem">The JObject to get the item from.</param>
        /// <param name="key">The JSON lookup key.</param>
        /// <param name="defaultValue">The default value (optional).</param>
        /// <returns>The hashItem[key] value, Returns empty by default, or defaultValue if an error occurs.</returns>
        public static string TryGetString(JObject hashItem, string key, string defaultValue = "")
        {
            if (hashItem != null && !string.IsNullOrEmpty(key))
            {
                JToken element;
                if (hashItem.TryGetValue(key, out element) && element.Type == JTokenType.String)
                    return element.Value<string>();
            }
            return defaultValue;
        }


        /// <summary>
        /// Convenience method to get a JToken that is an array of strings. Returns an empty list if an error occurs.
        /// </summary>
        /// <param name="hashItem">The JObject to get the item from.</param>
        /// <param name="key">The JSON lookup key.</param>
        /// <returns>The items.</returns>
        public static List<string> TryGetStringList(JObject hashItem, string key)
        {
            var retVal = new List<string>();

            if (hashItem != null)
            {
                // Value<JArray> throws if the key holds a value that is not an array. Null array
                // items become null strings.
                var stringArray = hashItem.Value<JArray>(key);
                if (stringArray != null)
                    foreach (var stringItem in stringArray)
                        retVal.Add((string)stringItem);
            }
            return retVal;
        }
    }
}
