using System;
using System.Collections.Generic;
using Microsoft.Win32;

namespace DiagrammingAPI
{
    /// <summary>
    /// Describes a registered server installed on the machine. Information is obtained from the Windows registry.
    /// Servers are enumerated from the registry key HKEY_CLASSES_ROOT\DiagrammingApiServer and an instance of
    /// ServerRegistryInfo is constructed for every server found. Each AutoSceneDrawNET installation registers its 
    /// own registry entry.
    ///
    /// If installing by script rather than installer, use an "Install" root:
    /// HKEY_CLASSES_ROOT\
    ///   Install: "DiagrammingApiServer"
    /// 
    /// Per server, a subkey:
    ///         "1.9.2": {   // string used to sort best of several installations (descending sort) 
    ///                      // Dotted version: Matches Version resource in AutoSceneDrawNET, which is updated 
    ///                      // with each installation package built 
    ///           "API": "5", // comma-separated list of APIs supported. Strings are used for published values
    ///                       // but all implementation uses integers
    ///           "Server": "" // the server executable full path.
    ///         }
    ///
    /// </summary>
    public class ServerRegistryInfo
    {
      /// <summary>Path to the AutoSceneDrawNET executable</summary>
      public string ServerPath {get; set;}

      
      /// <summary>CSV list of API versions supported by this server.</summary>
      public string SupportedApis
      {
        // Only the numbers that parsed are kept, so "5,x,6" reads back as "5,6".
        get { return string.Join<int>(",", _supportedApiList.ToArray()); }
      }

      /// <summary> List of API versions supported by this server.</summary>
      List<int> _supportedApiList = new List<int>();


      /// <summary>Dotted string of the software version. Used for comparison sorting.</summary>
      public string Version
      {
        // Rebuilt from the parsed parts, so this can differ from the registry key name; for
        // example "1.09.2" becomes "1.9.2".
        get { return string.Join<int>(".", _versionPartsList.ToArray()); }
      }

      /// <summary> Integral (4 parts--Major, Minor, Build, Revisions) numeric version of the software.</summary>
      List<int> _versionPartsList = new List<int>();

      /// <summary>Private constructor. ServerRegistryInfo instances may only be created by its class methods (i.e. factories).</summary>
      private ServerRegistryInfo() { }
      

      // These factory methods wrap a private constructor.

      /// <summary>
      /// Get registration info for the latest version of Diagramming server installed on the machine.
      /// </summary>
      /// <param name="apiVersion">Optional minimum API version number.</param>
      /// <returns>A ServerRegistryInfo instance representing the latest version installed on the machine. Null if none installed.</returns>
      public static ServerRegistryInfo GetCompatibleServerInfo(int apiVersion)
      {
        // may throw exception if registry cannot be accessed
        return GetCompatibleServerInfo(GetEditorServerList(), apiVersion);
      }


      /// <summary>
      /// Find the best server for the requested API from a list of servers.
      /// </summary>
      /// <param name="servers">A list of servers, such as provided by GetEditorServerList()</param>
      /// <param name="apiVersion">The API version that must be supported.</param>
      /// <returns>A ServerRegistryInfo instance.</returns>
      /// <exception cref="ArgumentNullException">Thrown if servers is null.</exception>
      public static ServerRegistryInfo GetCompatibleServerInfo(List<ServerRegistryInfo> servers, int apiVersion)
      {
        if (servers == null)
          throw new ArgumentNullException("servers");

        ServerRegistryInfo retVal = null;
        foreach (var entry in servers)
        {
          // A server only qualifies if it lists the exact API version. Among those, the one with
          // the highest version wins, and the first one seen wins a tie.
          if (entry.SupportsApi(apiVersion))
            if (entry.IsVersionGreaterThan(retVal)) // closest version match if multiple matches
              retVal = entry; // for loop exits w/ this instance for best match.
        }
        return retVal;
      }

      /// <summary>
      /// If you want to list servers, this is the main entry for properly constructed entries.
      /// </summary>
      /// <returns>List of AutoSceneDrawNET servers installed on the machine.</returns>
      public static List<ServerRegistryInfo> GetEditorServerList()
      {
        var retVal = new List<ServerRegistryInfo>();
        RegistryKey parentKey = null;
        try
        {
          // Returns null when the key is absent, which yields an empty list rather than an error.
          parentKey = Microsoft.Win32.Registry.ClassesRoot.OpenSubKey("DiagrammingApiServer");
          if (parentKey != null)
          {
            var installKeyNames = parentKey.GetSubKeyNames();
            foreach (var installKey in installKeyNames)
            {
              var serverInfo = MakeServerRegistryInfo(parentKey, installKey);
              // Subkeys that could not be read (null result) are skipped without a message.
              if (serverInfo != null)
                retVal.Add(serverInfo);
            }
          }
        }
        catch (Exception e)
        {
          // Every registry failure is wrapped, so callers only need to handle EditorException.
          throw new EditorException("Registry access error.", e);
        }
        finally
        {
          if (parentKey != null)
            parentKey.Dispose();
        }
        return retVal;
      }
      
      /// <summary>
      /// Find the best available API version between a minimum and a full-function version, preferring the highest.
      /// </summary>
      /// <param name="ApiVersionMinimum">The lowest acceptable API version.</param>
      /// <param name="ApiVersionFullFunction">The most advanced API version planned for use.</param>
      /// <returns>The highest supported API version in the range.</returns>
      /// <exception cref="ArgumentException">Thrown if ApiVersionMinimum is greater than ApiVersionFullFunction.</exception>
      /// <exception cref="EditorException">Thrown if no API version in the range is supported.</exception>
      public int GetTargetApi(int ApiVersionMinimum, int ApiVersionFullFunction)
      {
        if (ApiVersionMinimum > ApiVersionFullFunction)
          throw new ArgumentException("ApiVersionMinimum must be <= ApiVersionFullFunction");

        // Walks down from the full-function version, so the highest supported version wins. For
        // example, with min 3, full 6 and support {4,5}, the result is 5.
        for (int apiVersion = ApiVersionFullFunction; apiVersion >= ApiVersionMinimum; apiVersion--)
        {
          if (_supportedApiList.Contains(apiVersion))
            return apiVersion;
        }
        throw new EditorException("Requested API version is not supported.");

      }

      /// <summary>
      /// Compare this instance to another instance.
      /// </summary>
      /// <param name="other">The other version to compare with.</param>
      /// <returns>True if this instance has a higher version than other, or if other is null.</returns>
      public bool IsVersionGreaterThan(ServerRegistryInfo other)
      {
        // Any entry beats null, which lets GetCompatibleServerInfo start from a null best match.
        if (other == null)
          return true;
 
        // Compares part by part on the common length. For example, 1.10 is greater than 1.9, and
        // 1.9 is greater than 1.8.5.
        for (int index = 0; index < _versionPartsList.Count && index < other._versionPartsList.Count; index++)
          if (_versionPartsList[index] != other._versionPartsList[index])
            return _versionPartsList[index] > other._versionPartsList[index];

        // When the common parts are equal, the longer version is greater: 1.9.2 is greater than
        // 1.9. Versions that are equal in every part return false.
        return _versionPartsList.Count > other._versionPartsList.Count;
      }

      /// <summary>
      /// Make a ServerRegistryInfo by reading the named sub-key in given parent key.
      /// </summary>
      /// <param name="serverParentKey">The parent registry key</param>
      /// <param name="serverKeyname">The child key name (which is a version string).</param>
      /// <returns>A ServerRegistryInfo instance.</returns>
      /// <exception cref="ArgumentNullException">Thrown if either argument is null or empty.</exception>
      internal static ServerRegistryInfo MakeServerRegistryInfo(RegistryKey serverParentKey, string serverKeyname)
      {
        if (serverParentKey == null)
          throw new ArgumentNullException("serverParentKey");
        if (string.IsNullOrEmpty(serverKeyname))
          throw new ArgumentNullException("serverKeyname");

        ServerRegistryInfo retVal = null;
        try
        {
          using (RegistryKey serverKey = serverParentKey.OpenSubKey(serverKeyname))
          {
            // A sub-key without an "API" or "Server" value gives null, and is skipped by
            // GetEditorServerList.
            if (serverKey != null && serverKey.GetValue("API") != null && serverKey.GetValue("Server") != null)
            {
              retVal = MakeServerRegistryInfo(serverKeyname, serverKey.GetValue("API").ToString(), serverKey.GetValue("Server").ToString());
            }
          }
        }
        catch (System.ObjectDisposedException)
        {
        }
        catch (System.Security.SecurityException)
        {
        }
        return retVal;
      }

      /// <summary>
      /// Make a ServerRegistryInfo by with given parameters. Useful as a test helper.
      /// </summary>
      /// <param name="version">A dotted integers. Typical format is Major.Minor.Build.Revision</param>
      /// <param name="supportedApis">A comma separated list of integer API versions.</param>
      /// <param name="serverPath">Path to the server executable.</param>
      /// <returns>A ServerRegistryInfo instance.</returns>
      public static ServerRegistryInfo MakeServerRegistryInfo(string version, string supportedApis, string serverPath)
      {
        return new ServerRegistryInfo()
        {
          _supportedApiList = StringToNumberList(supportedApis, ','),
          _versionPartsList = StringToNumberList(version, '.'),
          ServerPath = serverPath
        };
      }

      /// <summary>
      /// Convert a delimited list of numbers in a string to a list of integers.
      /// </summary>
      /// <param name="segmented"></param>
      /// <param name="delim"></param>
      /// <returns></returns>
      /// <exception cref="ArgumentNullException">Thrown if "segmented" is null.</exception>
      public static List<int> StringToNumberList(string segmented, char delim)
      {
        if (segmented == null)
          throw new ArgumentNullException("segmented");
        string[] versionSplit = segmented.Split(new char[] { delim });
        var parts = new List<int>();
        foreach (var item in versionSplit)
        {
          Int32 number;
          // Segments that are not numbers, or are empty, are dropped silently. An empty string
          // therefore gives an empty list.
          if (Int32.TryParse(item, out number))
            parts.Add(number);
        }
        return parts;
      }


      /// <summary>
      /// Test if an API version is supported by this registry entry.
      /// </summary>
      /// <param name="apiVer">The API version to test.</param>
      /// <returns>True if supported.</returns>
      public bool SupportsApi(int apiVer)
      {
        return _supportedApiList.Contains(apiVer);
      }
    }
}
