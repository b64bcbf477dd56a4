/*
 * Declares the dispatch interface a casebook exposes to COM: a DiagramList, a description and a
 * dirty flag, an Initialize that takes an EditorManagerCI, and load and store pairs for a string,
 * a byte object and a file.
 */
using System;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DiagrammingAPI
{
    // ****************************************************************************************
#region Casebook

    [ComVisible(true)]
    [Guid("FD5380AC-DBCA-4B14-9BBE-8F43CF034B79")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface ICasebook
    {
        /// <summary>
        /// DispId 2 is unused, and the numbers jump from 5 to 10 between the properties and the
        /// methods.
        /// </summary>
        [DispId(1)]
        string CasebookPath { get; }

        [DispId(3)]
        string Description { get; set; }

        [DispId(4)]
        DiagramList Diagrams { get; }

        [DispId(5)]
        bool IsDirty { get; }

        [DispId(10)]
        void Dispose();

        [DispId(11)]
        void EraseCasebook();

        [DispId(12)]
        void Initialize(EditorManagerCI manager);

        [DispId(13)]
        void Load(string diagram);

        [DispId(14)]
        void LoadBytes(object casebookBytes);

        [DispId(15)]
        void LoadFromFile(string filePath);

        [DispId(16)]
        string Store();

        [DispId(17)]
        object StoreBytes();

        [DispId(18)]
        void StoreToFile(string filePath);
    }
#endregion

} // end namespace
