using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace PylonC.NET
{   	 
	/// <summary>
	/// Class that wraps the GenApi C interface.
	/// </summary>
	public static class GenApi
	{
		/// <summary>
		/// Every import binds to this one library name, so loading fails at the first call if a DLL
		/// with exactly this name cannot be found on the search path.
		/// </summary>
		private const String DLL_NAME = "PylonC_v5_2.dll";

        /// <summary>
        /// Zero is the handle value used to mark an invalid handle.
        /// </summary>
        internal const Int32 cGenApiInvalidHandle = 0;

        /// <summary>
        /// PreserveSig = false on every import: the native function's HRESULT return is checked by
        /// the runtime, and a failure code is thrown as an exception instead of being returned.
        /// Callers therefore see failures as exceptions, and GetLastErrorMessage/GetLastErrorDetail
        /// can supply the text. CharSet.Ansi, together with LPStr, marshals names as single-byte
        /// ANSI strings, so characters outside the system code page may not reach native code
        /// unchanged.
        /// </summary>
        [DllImport (DLL_NAME, EntryPoint = "GenApiNodeMapGetNode", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, PreserveSig = false)]
        private static extern void GenApiNodeMapGetNode(IntPtr hMap, [In, MarshalAs (UnmanagedType.LPStr)] String pName, out IntPtr phNode);

        /// <summary>
        /// Counts and indices are pointer-sized (size_t-like) on the native side, which is why
        /// IntPtr is used here instead of a fixed 32-bit integer.
        /// </summary>
        [DllImport (DLL_NAME, EntryPoint = "GenApiNodeMapGetNumNodes", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, PreserveSig = false)]
        private static extern void GenApiNodeMapGetNumNodes(IntPtr hMap, out IntPtr pValue);

        [DllImport (DLL_NAME, EntryPoint = "GenApiNodeMapGetNodeByIndex", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, PreserveSig = false)]
        private static extern void GenApiNodeMapGetNodeByIndex(IntPtr hMap, IntPtr index, out IntPtr phNode);

        [DllImport (DLL_NAME, EntryPoint = "GenApiNodeMapPoll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, PreserveSig = false)]
        private static extern void GenApiNodeMapPoll(IntPtr hMap, Int64 timestamp);

        [DllImport (DLL_NAME, EntryPoint = "GenApiNodeGetAccessMode", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, PreserveSig = false)]
        private static extern void GenApiNodeGetAccessMode(IntPtr hNode, out int pAccessMode);

        [DllImport (DLL_NAME, EntryPoint = "GenApiNodeGetNameSpace", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, PreserveSig = false)]
        private static extern void GenApiNodeGetNameSpace(IntPtr hNode, out int pNamespace);

        [DllImport (DLL_NAME, EntryPoint = "GenApiNodeGetVisibility", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, PreserveSig = false)]
        private static extern void GenApiNodeGetVisibility(IntPtr hNode, out int pVisibility);

        [DllImport (DLL_NAME, EntryPoint = "GenApiNodeInvalidateNode", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, PreserveSig = false)]
        private static extern void GenApiNodeInvalidateNode(IntPtr hNode);

        [DllImport (DLL_NAME, EntryPoint = "GenApiNodeGetCachingMode", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, PreserveSig = false)]
        private static extern void GenApiNodeGetCachingMode(IntPtr hNode, out int pCachingMode);

        [DllImport (DLL_NAME, EntryPoint = "GenApiNodeGetType", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, PreserveSig = false)]
        private static extern void GenApiNodeGetType(IntPtr hNode, out int pType);

        [DllImport (DLL_NAME, EntryPoint = "GenApiNodeGetPollingTime", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, PreserveSig = false)]
        private static extern void GenApiNodeGetPollingTime(IntPtr hNode, out Int64 pPollingTime);

        [DllImport (DLL_NAME, EntryPoint = "GenApiNodeImposeAccessMode", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, PreserveSig = false)]
        private static extern void GenApiNodeImposeAccessMode(IntPtr hNode, EGenApiAccessMode imposedAccessMode);

        [DllImport (DLL_NAME, EntryPoint = "GenApiNodeImposeVisibility", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, PreserveSig = false)]
        private static extern void GenApiNodeImposeVisibility(IntPtr hNode, EGenApiVisibility imposedVisibility);

        [DllImport (DLL_NAME, EntryPoint = "GenApiNodeFromStringEx", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, PreserveSig = false)]
        private static extern void GenApiNodeFromStringEx(IntPtr hNode, Byte verify, [In, MarshalAs (UnmanagedType.LPStr)] String pString);

        [DllImport (DLL_NAME, EntryPoint = "GenApiNodeFromString", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, PreserveSig = false)]
        private static extern void GenApiNodeFromString(IntPtr hNode, [In, MarshalAs (UnmanagedType.LPStr)] String pString);

        [DllImport (DLL_NAME, EntryPoint = "GenApiNodeGetAlias", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, PreserveSig = false)]
        private static extern void GenApiNodeGetAlias(IntPtr hNode, out IntPtr phNode);

        [DllImport (DLL_NAME, EntryPoint = "GenApiIntegerSetValue", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, PreserveSig = false)]
        private static extern void GenApiIntegerSetValue(IntPtr hNode, Int64 value);

        [DllImport (DLL_NAME, EntryPoint = "GenApiIntegerSetValueEx", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, PreserveSig = false)]
        private static extern void GenApiIntegerSetValueEx(IntPtr hNode, Byte verify, Int64 value);

        [DllImport (DLL_NAME, EntryPoint = "GenApiIntegerGetValue", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, PreserveSig = false)]
        private static extern void GenApiIntegerGetValue(IntPtr hNode, out Int64 pValue);

        [DllImport (DLL_NAME, EntryPoint = "GenApiIntegerGetValueEx", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, PreserveSig = false)]
        private static extern void GenApiIntegerGetValueEx(IntPtr hNode, Byte verify, out Int64 pValue);

        [DllImport (DLL_NAME, EntryPoint = "GenApiIntegerGetMin", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, PreserveSig = false)]
        private static extern void GenApiIntegerGetMin(IntPtr hNode, out Int64 pValue);

        [DllImport (DLL_NAME, EntryPoint = "GenApiIntegerGetMax", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, PreserveSig = false)]
        private static extern void GenApiIntegerGetMax(IntPtr hNode, out Int64 pValue);

        [DllImport (DLL_NAME, EntryPoint = "GenApiIntegerGetInc", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, PreserveSig = false)]
        private static extern void GenApiIntegerGetInc(IntPtr hNode, out Int64 pValue);

        [DllImport (DLL_NAME, EntryPoint = "GenApiIntegerGetRepresentation", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, PreserveSig = false)]
        private static extern void GenApiIntegerGetRepresentation(IntPtr hNode, out int pValue);

        [DllImport (DLL_NAME, EntryPoint = "GenApiBooleanSetValue", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, PreserveSig = false)]
        private static extern void GenApiBooleanSetValue(IntPtr hNode, Byte value);

        [DllImport (DLL_NAME, EntryPoint = "GenApiBooleanGetValue", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, PreserveSig = false)]
        private static extern void GenApiBooleanGetValue(IntPtr hNode, out Byte pValue);

        [DllImport (DLL_NAME, EntryPoint = "GenApiFloatSetValue", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, PreserveSig = false)]
        private static extern void GenApiFloatSetValue(IntPtr hNode, Double value);

        [DllImport (DLL_NAME, EntryPoint = "GenApiFloatSetValueEx", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, PreserveSig = false)]
        private static extern void GenApiFloatSetValueEx(IntPtr hNode, Byte verify, Double value);

        [DllImport (DLL_NAME, EntryPoint = "GenApiFloatGetValue", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, PreserveSig = false)]
        private static extern void GenApiFloatGetValue(IntPtr hNode, out Double pValue);

        [DllImport (DLL_NAME, EntryPoint = "GenApiFloatGetValueEx", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, PreserveSig = false)]
        private static extern void GenApiFloatGetValueEx(IntPtr hNode, Byte verify, out Double pValue);

        [DllImport (DLL_NAME, EntryPoint = "GenApiFloatGetMin", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, PreserveSig = false)]
        private static extern void GenApiFloatGetMin(IntPtr hNode, out Double pValue);

        [DllImport (DLL_NAME, EntryPoint = "GenApiFloatGetMax", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, PreserveSig = false)]
        private static extern void GenApiFloatGetMax(IntPtr hNode, out Double pValue);

        [DllImport (DLL_NAME, EntryPoint = "GenApiFloatGetRepresentation", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, PreserveSig = false)]
        private static extern void GenApiFloatGetRepresentation(IntPtr hNode, out int pValue);

        [DllImport (DLL_NAME, EntryPoint = "GenApiCommandExecute", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, PreserveSig = false)]
        private static extern void GenApiCommandExecute(IntPtr hNode);

        [DllImport (DLL_NAME, EntryPoint = "GenApiCommandIsDone", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, PreserveSig = false)]
        private static extern void GenApiCommandIsDone(IntPtr hNode, out Byte pValue);

        [DllImport (DLL_NAME, EntryPoint = "GenApiEnumerationGetNumEntries", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, PreserveSig = false)]
        private static extern void GenApiEnumerationGetNumEntries(IntPtr hNode, out IntPtr pValue);

        [DllImport (DLL_NAME, EntryPoint = "GenApiEnumerationGetEntryByIndex", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, PreserveSig = false)]
        private static extern void GenApiEnumerationGetEntryByIndex(IntPtr hNode, IntPtr index, out IntPtr pEntry);

        [DllImport (DLL_NAME, EntryPoint = "GenApiEnumerationGetEntryByName", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, PreserveSig = false)]
        private static extern void GenApiEnumerationGetEntryByName(IntPtr hNode, [In, MarshalAs (UnmanagedType.LPStr)] String pName, out IntPtr pEntry);

        [DllImport (DLL_NAME, EntryPoint = "GenApiEnumerationEntryGetValue", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, PreserveSig = false)]
        private static extern void GenApiEnumerationEntryGetValue(IntPtr hNode, out int pValue);

        [DllImport (DLL_NAME, EntryPoint = "GenApiNodeIsImplemented", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, PreserveSig = false)]
        private static extern void GenApiNodeIsImplemented(IntPtr hNode, out Byte pResult);

        [DllImport (DLL_NAME, EntryPoint = "GenApiNodeIsReadable", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, PreserveSig = false)]
        private static extern void GenApiNodeIsReadable(IntPtr hNode, out Byte pResult);

        [DllImport (DLL_NAME, EntryPoint = "GenApiNodeIsWritable", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, PreserveSig = false)]
        private static extern void GenApiNodeIsWritable(IntPtr hNode, out Byte pResult);

        [DllImport (DLL_NAME, EntryPoint = "GenApiNodeIsAvailable", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, PreserveSig = false)]
        private static extern void GenApiNodeIsAvailable(IntPtr hNode, out Byte pResult);

        [DllImport (DLL_NAME, EntryPoint = "GenApiCategoryGetNumFeatures", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, PreserveSig = false)]
        private static extern void GenApiCategoryGetNumFeatures(IntPtr hNode, out IntPtr pValue);

        [DllImport (DLL_NAME, EntryPoint = "GenApiCategoryGetFeatureByIndex", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, PreserveSig = false)]
        private static extern void GenApiCategoryGetFeatureByIndex(IntPtr hNode, IntPtr index, out IntPtr phEntry);

        [DllImport (DLL_NAME, EntryPoint = "GenApiFilesAreSupported", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, PreserveSig = false)]
        private static extern void GenApiFilesAreSupported(IntPtr hMap, out Byte pResult);

        [DllImport (DLL_NAME, EntryPoint = "GenApiFileExists", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, PreserveSig = false)]
        private static extern void GenApiFileExists(IntPtr hMap, [In, MarshalAs (UnmanagedType.LPStr)] String pFileName, out Byte pResult);

        [DllImport (DLL_NAME, EntryPoint = "GenApiFileOpen", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, PreserveSig = false)]
        private static extern void GenApiFileOpen(IntPtr hMap, [In, MarshalAs (UnmanagedType.LPStr)] String pFileName, EGenApiFileAccessMode accessMode, out IntPtr phFile);

        [DllImport (DLL_NAME, EntryPoint = "GenApiFileClose", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, PreserveSig = false)]
        private static extern void GenApiFileClose(IntPtr hFile);

        [DllImport (DLL_NAME, EntryPoint = "GenApiSelectorGetNumSelectingFeatures", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, PreserveSig = false)]
        private static extern void GenApiSelectorGetNumSelectingFeatures(IntPtr hNode, out IntPtr pValue);

        [DllImport (DLL_NAME, EntryPoint = "GenApiSelectorGetSelectingFeatureByIndex", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, PreserveSig = false)]
        private static extern void GenApiSelectorGetSelectingFeatureByIndex(IntPtr hNode, IntPtr index, out IntPtr phNode);

        [DllImport (DLL_NAME, EntryPoint = "GenApiSelectorGetNumSelectedFeatures", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, PreserveSig = false)]
        private static extern void GenApiSelectorGetNumSelectedFeatures(IntPtr hNode, out IntPtr pValue);

        [DllImport (DLL_NAME, EntryPoint = "GenApiSelectorGetSelectedFeatureByIndex", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, PreserveSig = false)]
        private static extern void GenApiSelectorGetSelectedFeatureByIndex(IntPtr hNode, IntPtr index, out IntPtr phNode);

        /// <summary>
        /// BStr out-parameters are allocated by native code. The marshaler copies each one into a
        /// managed String and frees the native BSTR.
        /// </summary>
        [DllImport (DLL_NAME, EntryPoint = "GenApiGetLastErrorMessageBstr", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, PreserveSig = false)]
        private static extern void GenApiGetLastErrorMessageBstr([Out, MarshalAs (UnmanagedType.BStr)] out String pString);

        [DllImport (DLL_NAME, EntryPoint = "GenApiGetLastErrorDetailBstr", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, PreserveSig = false)]
        private static extern void GenApiGetLastErrorDetailBstr([Out, MarshalAs (UnmanagedType.BStr)] out String pString);

        [DllImport (DLL_NAME, EntryPoint = "GenApiNodeGetNameBstr", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, PreserveSig = false)]
        private static extern void GenApiNodeGetNameBstr(IntPtr hNode, [Out, MarshalAs (UnmanagedType.BStr)] out String pString);

        [DllImport (DLL_NAME, EntryPoint = "GenApiNodeGetToolTipBstr", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, PreserveSig = false)]
        private static extern void GenApiNodeGetToolTipBstr(IntPtr hNode, [Out, MarshalAs (UnmanagedType.BStr)] out String pString);

        [DllImport (DLL_NAME, EntryPoint = "GenApiNodeGetDescriptionBstr", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, PreserveSig = false)]
        private static extern void GenApiNodeGetDescriptionBstr(IntPtr hNode, [Out, MarshalAs (UnmanagedType.BStr)] out String pString);

        [DllImport (DLL_NAME, EntryPoint = "GenApiNodeGetDisplayNameBstr", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, PreserveSig = false)]
        private static extern void GenApiNodeGetDisplayNameBstr(IntPtr hNode, [Out, MarshalAs (UnmanagedType.BStr)] out String pString);

        [DllImport (DLL_NAME, EntryPoint = "GenApiNodeToStringBstr", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, PreserveSig = false)]
        private static extern void GenApiNodeToStringBstr(IntPtr hNode, [Out, MarshalAs (UnmanagedType.BStr)] out String pString);

        [DllImport (DLL_NAME, EntryPoint = "GenApiFloatGetUnitBstr", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, PreserveSig = false)]
        private static extern void GenApiFloatGetUnitBstr(IntPtr hNode, [Out, MarshalAs (UnmanagedType.BStr)] out String pValue);

        [DllImport (DLL_NAME, EntryPoint = "GenApiEnumerationEntryGetSymbolicBstr", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, PreserveSig = false)]
        private static extern void GenApiEnumerationEntryGetSymbolicBstr(IntPtr hNode, [Out, MarshalAs(UnmanagedType.BStr)] out String pValue);

        [DllImport (DLL_NAME, EntryPoint = "GenApiNodeToStringExVariantBool", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, PreserveSig = false)]
        private static extern void GenApiNodeToStringExVariantBool(IntPtr hNode, Int16 verify, [Out, MarshalAs (UnmanagedType.BStr)] out String pString);

        [DllImport (DLL_NAME, EntryPoint = "GenApiFileRead", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, PreserveSig = false)]
        private static extern void GenApiFileRead(IntPtr hFile, IntPtr pBuffer, ref IntPtr pLength);

        [DllImport (DLL_NAME, EntryPoint = "GenApiFileWrite", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, PreserveSig = false)]
        private static extern void GenApiFileWrite(IntPtr hFile, IntPtr pBuffer, IntPtr length);

        [DllImport (DLL_NAME, EntryPoint = "GenApiPortRead", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, PreserveSig = false)]
        private static extern void GenApiPortRead(IntPtr hNode, IntPtr pBuffer, Int64 Address, IntPtr Length);

        [DllImport (DLL_NAME, EntryPoint = "GenApiPortWrite", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, PreserveSig = false)]
        private static extern void GenApiPortWrite(IntPtr hNode, IntPtr pBuffer, Int64 Address, IntPtr Length);

        [DllImport (DLL_NAME, EntryPoint = "GenApiNodeDeregisterCallback", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, PreserveSig = false)]
        private static extern void GenApiNodeDeregisterCallback(IntPtr hNode, IntPtr hCb);

        /// <summary>
        /// This callback overload is the only import that marshals a delegate to a native function
        /// pointer. The pointer holds only while the delegate object is alive.
        /// </summary>
        [DllImport(DLL_NAME, EntryPoint = "GenApiNodeRegisterCallback", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, PreserveSig = false)]
        private static extern void GenApiNodeRegisterCallback(IntPtr hNode, NodeCallback cb, out IntPtr h);

        /// <summary>
        /// Signature of the native node callback. The delegate instance handed to
        /// GenApiNodeRegisterCallback must stay reachable for as long as the registration exists,
        /// or native code would call into a collected delegate.
        /// </summary>
        internal delegate void NodeCallback(IntPtr hNode);


		#region Public Interface

		/// <summary>
		/// Returns a handle to the node specified by pName. If no corresponding node exists the method returns a NULL valued handle. 
		/// Applications should always check the returned handle with NodeIsValid(handle).
		/// </summary>
		/// <param name="hMap">Node map handle</param>
		/// <param name="name">The name of the node for which a handle is requested.</param>
		/// <returns>A valid node handle if the node exists.</returns>
		static public NODE_HANDLE NodeMapGetNode(NODEMAP_HANDLE hMap, String name)
		{
            // The handle is filled straight into the field of a new NODE_HANDLE. When no node has
            // that name, the field holds a NULL handle instead of an exception being thrown, so
            // callers must test the result with NodeIsValid.
            NODE_HANDLE res = new NODE_HANDLE();
            GenApiNodeMapGetNode(hMap.handle, name, out res.handle);
			return res;
		}

		/// <summary>
		/// Returns the number of nodes in node map
		/// </summary>
		/// <param name="hMap">Node map handle</param>
		/// <returns>Number of nodes</returns>
		static public uint NodeMapGetNumNodes(NODEMAP_HANDLE hMap)
		{
			IntPtr res;
			GenApiNodeMapGetNumNodes(hMap.handle, out res);
			// The unchecked cast from pointer-sized IntPtr to UInt32 would cut off a count above
			// UInt32.MaxValue on a 64-bit process. The same applies to every count getter in this
			// class.
			return (UInt32)res;
		}

		/// <summary>
		/// Retrieves a node handle to the node specified by its node map index. The index must be smaller than the number of nodes in the map. 
		/// Applications should always check the returned node handle with NodeIsValid(handle). 
		/// The method returns false if a valid node has been returned
		/// </summary>
		/// <param name="hMap">Node map handle</param>
		/// <param name="index">Index of the node for which a handle is requested.</param>
		/// <returns>Node handle</returns>
		static public NODE_HANDLE NodeMapGetNodeByIndex(NODEMAP_HANDLE hMap, uint index)
		{
            NODE_HANDLE res = new NODE_HANDLE();
            // A uint index always fits in IntPtr when widened on 64-bit. On a 32-bit process, the
            // IntPtr conversion is checked and throws for values above Int32.MaxValue.
            GenApiNodeMapGetNodeByIndex(hMap.handle, (IntPtr)index, out res.handle);
			return res;
		}

		/// <summary>
		/// Poll all pollable nodes of a node map
		/// </summary>
		/// <param name="hMap">Node map handle</param>
		/// <param name="timestamp">Timestamp of last poll or change for which new changes must be returned (18.2 fixed point format)</param>
		static public void NodeMapPoll(NODEMAP_HANDLE hMap, Int64 timestamp)
		{
			GenApiNodeMapPoll(hMap.handle, timestamp);
		}

		/// <summary>
		/// Retrieves the current value for the access mode of a node
		/// </summary>
		/// <param name="hNode">Node handle</param>
		/// <returns>Access mode.</returns>
		static public EGenApiAccessMode NodeGetAccessMode(NODE_HANDLE hNode)
		{
			int mode;
			GenApiNodeGetAccessMode(hNode.handle, out mode);
			// The native integer is cast to the enum without a range check, so an unknown value
			// arrives as an undefined enum member instead of an exception. The same applies to the
			// other enum getters.
			return (EGenApiAccessMode) mode;
		}

		/// <summary>
		/// Retrieves the current value for the namespace of a node
		/// </summary>
		/// <param name="hNode">Node handle</param>
		/// <returns>Namespace</returns>
		static public EGenApiNameSpace NodeGetNameSpace(NODE_HANDLE hNode)
		{
			int ns;
			GenApiNodeGetNameSpace(hNode.handle, out ns);
			return (EGenApiNameSpace) ns;
		}

		/// <summary>
		/// Retrieves the current value for the visibility of a node
		/// </summary>
		/// <param name="hNode">Node handle</param>
		/// <returns>Visibility.</returns>
		static public EGenApiVisibility NodeGetVisibility(NODE_HANDLE hNode)
		{
			int vis;
			GenApiNodeGetVisibility(hNode.handle, out vis);
			return (EGenApiVisibility) vis;
		}

		/// <summary>
		/// Triggers a Invalidate event of a node.
		/// </summary>
		/// <param name="hNode">Node handle</param>
		static public void NodeInvalidateNode(NODE_HANDLE hNode)
		{
			GenApiNodeInvalidateNode(hNode.handle);
		}

		/// <summary>
		/// Returns the caching mode of a register node
		/// </summary>
		/// <param name="hNode">Node handle</param>
		/// <returns>Caching mode</returns>
		static public EGenApiCachingMode NodeGetCachingMode(NODE_HANDLE hNode)
		{
			int mode;
			GenApiNodeGetCachingMode(hNode.handle, out mode);
			return (EGenApiCachingMode) mode;
		}

		/// <summary>
		/// Returns the type of a node
		/// </summary>
		/// <param name="hNode">Node handle</param>
		/// <returns>Node type</returns>
		static public EGenApiNodeType NodeGetType(NODE_HANDLE hNode)
		{
			int type;
			GenApiNodeGetType(hNode.handle, out type);
			return (EGenApiNodeType) type;
		}

		/// <summary>
		/// Returns the polling time of node
		/// </summary>
		/// <param name="hNode">Node handle</param>
        /// <returns>Polling time in 18.2 fixed point format</returns>
		static public Int64 NodeGetPollingTime(NODE_HANDLE hNode)
		{
			Int64 time;
			// Polling time is returned raw in 18.2 fixed point format and is not converted here.
			GenApiNodeGetPollingTime(hNode.handle, out time);
			return time;
		}

		/// <summary>
		/// Changes the current access mode of a node and updates all connected nodes
		/// </summary>
		/// <param name="hNode">Node handle</param>
		/// <param name="imposedAccessMode">The imposed access mode.</param>
		static public void NodeImposeAccessMode(NODE_HANDLE hNode, EGenApiAccessMode imposedAccessMode)
		{
			GenApiNodeImposeAccessMode(hNode.handle, imposedAccessMode);
		}

		/// <summary>
		/// Changes the current visibility of a node and updates all connected nodes
		/// </summary>
		/// <param name="hNode">Node handle</param>
		/// <param name="imposedVisibility">Visibility.to impose</param>
		static public void NodeImposeVisibility(NODE_HANDLE hNode, EGenApiVisibility imposedVisibility)
		{
			GenApiNodeImposeVisibility(hNode.handle, imposedVisibility);
		}
		
		/// <summary>
		/// Imports the value of node contained in c-string to a node
		/// </summary>
		/// <param name="hNode">Node handle</param>
        /// <param name="verify">TRUE if value should be verified</param>
		/// <param name="aString">Imported String</param>
		static public void NodeFromStringEx(NODE_HANDLE hNode, Boolean verify, String aString)
		{
            // The native side takes a one-byte boolean, so true is sent as 1 and false as 0. The
            // same mapping is used by every Byte-based verify flag in this class.
            GenApiNodeFromStringEx(hNode.handle, verify ? (Byte)1 : (Byte)0, aString);
		}

		/// <summary>
		/// Imports the value of node contained in c-string to a node
		/// </summary>
		/// <param name="hNode">Node handle</param>
		/// <param name="aString">Imported String</param>
		static public void NodeFromString(NODE_HANDLE hNode, String aString)
		{
			GenApiNodeFromString(hNode.handle, aString);
		}

		/// <summary>
		/// Returns handle to the aliased node if a node is an alias, otherwise returns an invalid node handle.
		/// </summary>
		/// <param name="hNode">Node handle</param>
		/// <returns>Alias node handle</returns>
		static public NODE_HANDLE NodeGetAlias(NODE_HANDLE hNode)
		{
            NODE_HANDLE res = new NODE_HANDLE();
			// When the node is not an alias, the returned handle is invalid, so callers must check
			// it before use.
			GenApiNodeGetAlias(hNode.handle, out res.handle);
			return res;
		}

		#region INTEGER

		/// <summary>
		/// Sets the value of an integer node
		/// </summary>
		/// <param name="hNode">Node handle</param>
		/// <param name="value">Value to set to</param>
		static public void IntegerSetValue(NODE_HANDLE hNode, Int64 value)
		{
			GenApiIntegerSetValue(hNode.handle, value);
		}

		/// <summary>
		/// Sets the value of an integer node.
		/// </summary>
		/// <param name="hNode">Node handle</param>
		/// <param name="verify">True if verification is to be done.</param>
		/// <param name="value">New value</param>
		static public void IntegerSetValueEx(NODE_HANDLE hNode, Boolean verify, Int64 value)
		{
			GenApiIntegerSetValueEx(hNode.handle, verify ? (Byte)1 : (Byte)0, value);
		}


		/// <summary>
		/// Retrieves the value of an integer node
		/// </summary>
		/// <param name="hNode">Node handle</param>
		/// <returns>Value</returns>
		static public Int64 IntegerGetValue(NODE_HANDLE hNode)
		{
			Int64 val;
			GenApiIntegerGetValue(hNode.handle, out val);
			return val;
		}

		/// <summary>
		/// Retrieves the value of an integer node
		/// </summary>
		/// <param name="hNode">Node handle</param>
        /// <param name="verify">True if the value is to be verified. This option is not implemented in pylon, only available for historical reasons.</param>
		/// <returns>Value</returns>
		static public Int64 IntegerGetValueEx(NODE_HANDLE hNode, Boolean verify)
		{
			Int64 val;
			// The verify flag is still marshalled and sent, even though the parameter
			// documentation says it has no effect.
			GenApiIntegerGetValueEx(hNode.handle, verify ? (Byte) 1 : (Byte) 0, out val);
			return val;
		}

		/// <summary>
		/// Retrieves the minimum for the value of an integer node
		/// </summary>
		/// <param name="hNode">Node handle</param>
		/// <returns>Minimum</returns>
		static public Int64 IntegerGetMin(NODE_HANDLE hNode)
		{
			Int64 val;
			GenApiIntegerGetMin(hNode.handle, out val);
			return val;
		}

		/// <summary>
		/// Retrieves the maximum for the value of an integer node.
		/// </summary>
		/// <param name="hNode">Node handle</param>
		/// <returns>Maximum</returns>
		static public Int64 IntegerGetMax(NODE_HANDLE hNode)
		{
			Int64 val;
			GenApiIntegerGetMax(hNode.handle, out val);
			return val;
		}

		/// <summary>
		/// Retrieves the increment for the value of an integer node.
		/// </summary>
		/// <param name="hNode">Node handle</param>
		/// <returns>Increment</returns>
		static public Int64 IntegerGetInc(NODE_HANDLE hNode)
		{
			Int64 val;
			GenApiIntegerGetInc(hNode.handle, out val);
			return val;
		}

		/// <summary>
		/// Retrieves the representation for the value of an integer node
		/// </summary>
		/// <param name="hNode">Node handle</param>
		/// <returns>Representation</returns>
		static public EGenApiRepresentation IntegerGetRepresentation(NODE_HANDLE hNode)
		{
			int rep;
			GenApiIntegerGetRepresentation(hNode.handle, out rep);
			return (EGenApiRepresentation) rep;
		}

		#endregion

		#region BOOLEAN
		/// <summary>
		/// Sets the value of a boolean node
		/// </summary>
		/// <param name="hNode">Node handle</param>
		/// <param name="value">New value</param>
		static public void BooleanSetValue(NODE_HANDLE hNode, Boolean value)
		{
            GenApiBooleanSetValue(hNode.handle, value ? (Byte)1 : (Byte)0);
		}

		/// <summary>
		/// Retrieves the value of a boolean node
		/// </summary>
		/// <param name="hNode">Node handle</param>
		/// <returns>Value</returns>
		static public Boolean BooleanGetValue(NODE_HANDLE hNode)
		{
			Byte val;
			GenApiBooleanGetValue(hNode.handle, out val);
			// Any non-zero byte counts as true, not only 1.
			return val > 0;
		}
		#endregion

		#region FLOAT
		/// <summary>
		/// Sets the value of a float node
		/// </summary>
		/// <param name="hNode">Node handle</param>
		/// <param name="value">New value</param>
		static public void FloatSetValue(NODE_HANDLE hNode, Double value)
		{
			GenApiFloatSetValue(hNode.handle, value);
		}

		/// <summary>
		/// Sets the value of a float node.
		/// </summary>
		/// <param name="hNode">Node handle</param>
        /// <param name="verify">TRUE if set value should be verified</param>
		/// <param name="value">New value</param>
		static public void FloatSetValueEx(NODE_HANDLE hNode, Boolean verify, Double value)
		{
			GenApiFloatSetValueEx(hNode.handle, verify ? (Byte) 1 : (Byte) 0, value);
		}

		/// <summary>
		/// Retrieves the value of a float node.
		/// </summary>
		/// <param name="hNode">Node handle</param>
		/// <returns>Value</returns>
		static public Double FloatGetValue(NODE_HANDLE hNode)
		{
			Double val;
			GenApiFloatGetValue(hNode.handle, out val);
			return val;
		}

		/// <summary>
		/// Retrieves the value of a float node
		/// </summary>
		/// <param name="hNode">Node handle</param>
        /// <param name="verify">True if the value is to be verified. This option is not implemented in pylon, only available for historical reasons.</param>
		/// <returns>Value</returns>
		static public Double FloatGetValueEx(NODE_HANDLE hNode, Boolean verify)
		{
			Double val;
			GenApiFloatGetValueEx(hNode.handle, verify ? (Byte) 1 : (Byte) 0, out val);
			return val;
		}

		/// <summary>
		/// Retrieves the minimum for the value of a float node
		/// </summary>
		/// <param name="hNode">Node handle</param>
		/// <returns>Minimum</returns>
		static public Double FloatGetMin(NODE_HANDLE hNode)
		{
			Double val;
			GenApiFloatGetMin(hNode.handle, out val);
			return val;
		}

		/// <summary>
		/// Retrieves the maximum for the value of a float node
		/// </summary>
		/// <param name="hNode">Node handle</param>
		/// <returns>Maximum</returns>
		static public Double FloatGetMax(NODE_HANDLE hNode)
		{
			Double val;
			GenApiFloatGetMax(hNode.handle, out val);
			return val;
		}

		/// <summary>
		/// Retrieves the representation for the value of a float node
		/// </summary>
		/// <param name="hNode">Node handle</param>
		/// <returns>Representation</returns>
		static public EGenApiRepresentation FloatGetRepresentation(NODE_HANDLE hNode)
		{
			int rep;
			GenApiFloatGetRepresentation(hNode.handle, out rep);
			return (EGenApiRepresentation) rep;
		}
		#endregion

		#region COMMAND
		/// <summary>
		/// Causes a command node to execute its command
		/// </summary>
		/// <param name="hNode">Node handle</param>
		static public void CommandExecute(NODE_HANDLE hNode)
		{
			GenApiCommandExecute(hNode.handle);
		}

		/// <summary>
		/// Retrieve the state of a command node - whether the node has completed execution.
		/// </summary>
		/// <param name="hNode">Node handle</param>
        /// <returns>True if the node is done.</returns>
		static public Boolean CommandIsDone(NODE_HANDLE hNode)
		{
			Byte val;
			GenApiCommandIsDone(hNode.handle, out val);
			// Any non-zero byte counts as true.
			return val > 0;
		}
		#endregion
		
		#region ENUMERATION

		/// <summary>
		/// Returns the number of entries for an enumeration node
		/// </summary>
		/// <param name="hNode">Node handle</param>
		/// <returns>Number of entries.</returns>
		static public UInt32 EnumerationGetNumEntries(NODE_HANDLE hNode)
		{
			IntPtr res;
            GenApiEnumerationGetNumEntries(hNode.handle, out res);
            return (UInt32)res;
		}

		/// <summary>
		/// Retrieves a handle for an entry node of an enumeration node. The aIndex parameter specifies the position of the entry node.
		/// </summary>
		/// <param name="hNode">Node handle</param>
		/// <param name="index">The position of the entry.</param>
		/// <returns>Entry node handle</returns>
		static public NODE_HANDLE EnumerationGetEntryByIndex(NODE_HANDLE hNode, UInt32 index)
		{
            NODE_HANDLE res = new NODE_HANDLE();
            // The index should be below EnumerationGetNumEntries. Nothing is checked on the
            // managed side, so any range error comes from native code as an exception.
            GenApiEnumerationGetEntryByIndex(hNode.handle, (IntPtr) index, out res.handle);
			return res;
		}

		/// <summary>
		/// Retrieves a handle for an entry node of an enumeration node. The name parameter specifies the name of the entry node.
		/// </summary>
		/// <param name="hNode">Node handle</param>
        /// <param name="name">The name of the entry.</param>
		/// <returns>Entry node handle</returns>
		static public NODE_HANDLE EnumerationGetEntryByName(NODE_HANDLE hNode, String name)
		{
            NODE_HANDLE res = new NODE_HANDLE();
            // The name is marshalled as an ANSI LPStr.
            GenApiEnumerationGetEntryByName(hNode.handle, name, out res.handle);
			return res;
		}

		/// <summary>
		/// Retrieves the numeric value of an enumeration entry node
		/// </summary>
		/// <param name="hNode">Node handle</param>
		/// <returns>Value</returns>
		static public int EnumerationEntryGetValue(NODE_HANDLE hNode)
		{
			int res;
			// The native side returns the entry value as a 32-bit int.
			GenApiEnumerationEntryGetValue(hNode.handle, out res);
			return res;
		}
		#endregion
		
		#region BOOLEAN TESTS
		/// <summary>
		/// Checks if a node is implemented
		/// </summary>
		/// <param name="hNode">Node handle</param>
		/// <returns>True if node is implemented</returns>
		static public Boolean NodeIsImplemented(NODE_HANDLE hNode)
		{
			Byte res;
			GenApiNodeIsImplemented(hNode.handle, out res);
			// Any non-zero result byte counts as true. The same test is used by the other NodeIs*
			// checks below.
			return res > 0;
		}

		/// <summary>
		/// Check if the current state of the node allows reading access to its value.
		/// </summary>
		/// <param name="hNode">Node handle</param>
		/// <returns>True if node is readable</returns>
		static public Boolean NodeIsReadable(NODE_HANDLE hNode)
		{
			Byte res;
            GenApiNodeIsReadable(hNode.handle, out res);
            return res > 0;
		}

		/// <summary>
		/// Check if the current state of the node allows writing access to its value.
		/// </summary>
		/// <param name="hNode">Node handle</param>
		/// <returns>True if node is writable</returns>
		static public Boolean NodeIsWritable(NODE_HANDLE hNode)
		{
			Byte res;
			GenApiNodeIsWritable(hNode.handle, out res);
            return res > 0;
		}

		/// <summary>
		/// Checks if a feature node(e.g. an integer node) is available
		/// </summary>
		/// <param name="hNode">Node handle</param>
		/// <returns>True if node is available</returns>
		static public Boolean NodeIsAvailable(NODE_HANDLE hNode)
		{
			Byte res;
			GenApiNodeIsAvailable(hNode.handle, out res);
            return res > 0;
		}
		#endregion

		#region CATEGORY NODES
		/// <summary>
		/// Returns the number of features contained in a category node
		/// </summary>
		/// <param name="hNode">Node handle</param>
		/// <returns>Number of features</returns>
		static public UInt32 CategoryGetNumFeatures(NODE_HANDLE hNode)
		{
			IntPtr res;
            GenApiCategoryGetNumFeatures(hNode.handle, out res);
            return (UInt32)res;
		}

		/// <summary>
		/// Returns the feature node of a category node specified by its index.
		/// </summary>
		/// <param name="hNode">Node handle</param>
        /// <param name="index">Index of feature to get</param>
		/// <returns>Feature node</returns>
		static public NODE_HANDLE CategoryGetFeatureByIndex(NODE_HANDLE hNode, UInt32 index)
		{
            NODE_HANDLE res = new NODE_HANDLE();
            // The index should be below CategoryGetNumFeatures. Only native code checks it.
            GenApiCategoryGetFeatureByIndex(hNode.handle, (IntPtr)index, out res.handle);
			return res;
		}
		#endregion

		#region SELECTORS
		/// <summary>
		/// Returns the number of features selecting a node
		/// </summary>
		/// <param name="hNode">Node handle</param>
		/// <returns>Number of selecting features</returns>
		static public UInt32 SelectorGetNumSelectingFeatures(NODE_HANDLE hNode)
		{
			IntPtr res;
			GenApiSelectorGetNumSelectingFeatures(hNode.handle, out res);
			return (UInt32)res;
		}

		/// <summary>
		/// Returns a feature selecting a node, specified by its index.
		/// </summary>
		/// <param name="hNode">Node handle</param>
		/// <param name="index">Index of the selecting feature</param>
		/// <returns>Selecting feature node</returns>
		static public NODE_HANDLE SelectorGetSelectingFeatureByIndex(NODE_HANDLE hNode, UInt32 index)
		{
			NODE_HANDLE res = new NODE_HANDLE();
			// The index should be below SelectorGetNumSelectingFeatures.
			GenApiSelectorGetSelectingFeatureByIndex(hNode.handle, (IntPtr)index, out res.handle);
			return res;
		}

		/// <summary>
		/// Returns the number of features selected by a node
		/// </summary>
		/// <param name="hNode">Node handle</param>
		/// <returns>Number of selected features</returns>
		static public UInt32 SelectorGetNumSelectedFeatures(NODE_HANDLE hNode)
		{
			IntPtr res;
			GenApiSelectorGetNumSelectedFeatures(hNode.handle, out res);
			return (UInt32)res;
		}

		/// <summary>
		/// Returns a feature selected by a node, specified by its index.
		/// </summary>
		/// <param name="hNode">Node handle</param>
		/// <param name="index">Index of the selected feature</param>
		/// <returns>Selected feature node</returns>
		static public NODE_HANDLE SelectorGetSelectedFeatureByIndex(NODE_HANDLE hNode, UInt32 index)
		{
			NODE_HANDLE res = new NODE_HANDLE();
			// The index should be below SelectorGetNumSelectedFeatures.
			GenApiSelectorGetSelectedFeatureByIndex(hNode.handle, (IntPtr)index, out res.handle);
			return res;
		}
		#endregion

		#region STRINGS
		/// <summary>
		/// Returns the message of the last error
		/// </summary>
		/// <returns>Error message</returns>
		static public String GetLastErrorMessage()
		{
			String res;
			// The result reflects whatever error the native library last recorded.
			GenApiGetLastErrorMessageBstr(out res);
			return res;
		}

		/// <summary>
		/// Returns the detail description of the last error
		/// </summary>
		/// <returns>Error detail</returns>
		static public String GetLastErrorDetail()
		{
			String res;
			GenApiGetLastErrorDetailBstr(out res);
			return res;
		}

		/// <summary>
		/// Returns the name of a node
		/// </summary>
		/// <param name="hNode">Node handle</param>
		/// <returns>Name</returns>
		static public String NodeGetName(NODE_HANDLE hNode)
		{
			String res;
			GenApiNodeGetNameBstr(hNode.handle, out res);
			return res;
		}

		/// <summary>
		/// Returns the tool tip of a node
		/// </summary>
		/// <param name="hNode">Node handle</param>
		/// <returns>Tool tip</returns>
		static public String NodeGetToolTip(NODE_HANDLE hNode)
		{
			String res;
			GenApiNodeGetToolTipBstr(hNode.handle, out res);
			return res;
		}

		/// <summary>
		/// Returns the description of a node
		/// </summary>
		/// <param name="hNode">Node handle</param>
		/// <returns>Description</returns>
		static public String NodeGetDescription(NODE_HANDLE hNode)
		{
			String res;
			GenApiNodeGetDescriptionBstr(hNode.handle, out res);
			return res;
		}

		/// <summary>
		/// Returns the display name of a node
		/// </summary>
		/// <param name="hNode">Node handle</param>
		/// <returns>Display name</returns>
		static public String NodeGetDisplayName(NODE_HANDLE hNode)
		{
			String res;
			GenApiNodeGetDisplayNameBstr(hNode.handle, out res);
			return res;
		}

		/// <summary>
		/// Returns the value of a node as a string
		/// </summary>
		/// <param name="hNode">Node handle</param>
		/// <returns>Value as string</returns>
		static public String NodeToString(NODE_HANDLE hNode)
		{
			String res;
			GenApiNodeToStringBstr(hNode.handle, out res);
			return res;
		}

		/// <summary>
		/// Returns the unit of a float node
		/// </summary>
		/// <param name="hNode">Node handle</param>
		/// <returns>Unit</returns>
		static public String FloatGetUnit(NODE_HANDLE hNode)
		{
			String res;
			GenApiFloatGetUnitBstr(hNode.handle, out res);
			return res;
		}

		/// <summary>
		/// Returns the symbolic name of an enumeration entry node
		/// </summary>
		/// <param name="hNode">Node handle</param>
		/// <returns>Symbolic name</returns>
		static public String EnumerationEntryGetSymbolic(NODE_HANDLE hNode)
		{
			String res;
			GenApiEnumerationEntryGetSymbolicBstr(hNode.handle, out res);
			return res;
		}

		/// <summary>
		/// Returns the value of a node as a string
		/// </summary>
		/// <param name="hNode">Node handle</param>
		/// <param name="verify">TRUE if value should be verified</param>
		/// <returns>Value as string</returns>
		static public String NodeToStringEx(NODE_HANDLE hNode, Boolean verify)
		{
			String res;
			// This entry point takes a VARIANT_BOOL, where true is -1 (all bits set) and false is
			// 0. This differs from the Byte 1/0 used by the other verify flags, so copying the
			// Byte mapping here would pass the wrong value.
			GenApiNodeToStringExVariantBool(hNode.handle, verify ? (Int16)(-1) : (Int16)0, out res);
			return res;
		}
		#endregion
		
		#region FILE TRANSFER

		/// <summary>
		/// Checks whether the camera device supports file operations
		/// </summary>
		/// <param name="hMap">Node map handle</param>
		/// <returns>True if supported</returns>
		static public Boolean FilesAreSupported(NODEMAP_HANDLE hMap)
		{
			Byte res;
			GenApiFilesAreSupported(hMap.handle, out res);
            return res > 0;
		}

		/// <summary>
		/// Checks whether a file exists
		/// </summary>
		/// <param name="hMap">Node map handle</param>
		/// <param name="fileName">File name</param>
		/// <returns></returns>
		static public Boolean FileExists(NODEMAP_HANDLE hMap, String fileName)
		{
			Byte res;
            GenApiFileExists(hMap.handle, fileName, out res);
            return res > 0;
		}

		/// <summary>
		/// Opens a file of the device for reading or writing
		/// </summary>
		/// <param name="hMap">Node map handle</param>
		/// <param name="fileName">File name</param>
		/// <param name="accessMode">Access mode</param>
		/// <returns>File handle</returns>
		static public GENAPI_FILE_HANDLE FileOpen(NODEMAP_HANDLE hMap, String fileName, EGenApiFileAccessMode accessMode)
		{
            GENAPI_FILE_HANDLE res = new GENAPI_FILE_HANDLE();
			// The returned file handle has to be passed to FileClose when done. Nothing in this
			// class closes it automatically.
			GenApiFileOpen(hMap.handle, fileName, accessMode, out res.handle);
            return res;
		}

		/// <summary>
		/// Closes a file
		/// </summary>
		/// <param name="hFile">File handle</param>
		static public void FileClose(GENAPI_FILE_HANDLE hFile)
		{
			GenApiFileClose(hFile.handle);
		}

		///<summary>
		///\brief Reads data from a file of the device
		///\param hFile File handle
        ///\param[in, out] buffer pointer to a buffer the file's contents are written to
		///\returns The number of bytes actually read from the file
		///</summary>
        static public UInt32 FileRead<T>(GENAPI_FILE_HANDLE hFile, PylonBuffer<T> buffer)
		{
            // The buffer size in bytes goes in as the maximum to read, and the native call
            // overwrites the same variable with the byte count actually read. For example, a
            // 4096-byte buffer and a 1000-byte file give 4096 on the way in and 1000 on the way
            // out.
            IntPtr lengthIn_Out = (IntPtr)buffer.SizeByte;
			// The buffer is passed as a raw pointer, so PylonBuffer must keep its memory valid and
			// at a fixed address for the whole call.
			GenApiFileRead(hFile.handle, buffer.Pointer, ref lengthIn_Out);

            // The returned count can be smaller than the buffer size, so callers should use it
            // rather than SizeByte. The cast from IntPtr to UInt32 is unchecked and would cut off
            // a count above UInt32.MaxValue on a 64-bit process.
            return (UInt32)lengthIn_Out;
		}

		/// <summary>
		/// Writes data to file of the device
		/// </summary>
		/// <param name="hFile">File handle</param>
		/// <param name="buffer">Buffer</param>
		/// <param name="length">Length to write</param>
        static public void FileWrite<T>( GENAPI_FILE_HANDLE hFile, PylonBuffer<T> buffer, UInt32 length)
		{
            // This is checked before any native call, so a buffer that is too short never reaches
            // the device. Equal sizes pass, so a length of exactly SizeByte is accepted, and a
            // length of zero always passes.
            if ( buffer.SizeByte < length)
            {
                throw new Exception("Invalid arguments for FileWrite. The size of the passed buffer is smaller than the parameter Length.");
            }
            // Only the first length bytes of the buffer are written, not the whole buffer.
            GenApiFileWrite(hFile.handle, buffer.Pointer, (IntPtr) length);
		}

		/// <summary>
		/// Reads data from a port
		/// </summary>
		/// <param name="hNode">Node handle</param>
		/// <param name="buffer">Buffer (leave buffer empty to determine necessary buffer size)</param>
		/// <param name="Address">Address</param>
		/// <param name="Length">Length</param>
        static public void PortRead<T>(NODE_HANDLE hNode, ref PylonBuffer<T> buffer, Int64 Address, UInt32 Length)
		{
            // A null buffer asks this method to allocate one of exactly Length bytes. Because
            // buffer is a ref parameter, the new allocation is handed back to the caller.
            if (buffer == null)
            {
                // true: Length counts bytes, not elements.
                buffer = new PylonBuffer<T>(Length, true);
            }
            else if ( buffer.SizeByte < Length)
            {
                // A buffer the caller supplies must hold at least Length bytes. It may be larger,
                // and then only the first Length bytes are filled.
                throw new Exception("Invalid arguments for PortRead. The size of the passed buffer is smaller than the parameter Length.");
            }
            // Address is a 64-bit device address passed through unchanged. Length becomes the
            // pointer-sized byte count the native signature expects.
            GenApiPortRead(hNode.handle, buffer.Pointer, Address, (IntPtr) Length);
		}

		/// <summary>
		/// Writes data to a port
		/// </summary>
		/// <param name="hNode">Node handle</param>
		/// <param name="buffer">Buffer</param>
		/// <param name="Address">Address</param>
		/// <param name="Length">Length</param>
        static public void PortWrite<T>(NODE_HANDLE hNode, PylonBuffer<T> buffer, Int64 Address, UInt32 Length)
		{
            // Same size rule as PortRead, but a null buffer is not handled: it fails with a
            // NullReferenceException on SizeByte instead of being allocated.
            if (buffer.SizeByte < Length)
            {
                throw new Exception("Invalid arguments for PortWrite. The size of the passed buffer is smaller than the parameter Length.");
            }
            // Writes the first Length bytes of the buffer to the device address.
            GenApiPortWrite(hNode.handle, buffer.Pointer, Address, (IntPtr) Length);
		}

		#endregion

		#region NODE CALLBACKS
		/// <summary>
		/// Removes the callback function associated with the node callback handle from the Node
		/// </summary>
		/// <param name="hNode">Node handle</param>
		/// <param name="hCb">Node callback handle</param>
		static public void NodeDeregisterCallback( NODE_HANDLE hNode, NODE_CALLBACK_HANDLE hCb)
		{
			// The native side is told first and the managed map entry is dropped second, so the
			// handler object stays referenced for as long as native code can still call it.
			GenApiNodeDeregisterCallback(hNode.handle, hCb.handle);

            // Without this removal the map entry would stay after deregistration and keep the
            // handler object reachable; the lock guards against a concurrent register or
            // deregister mutating the map at the same time.
            lock (NodeHandleToObject.map_lock)
            {
                NodeHandleToObject.map.Remove(hCb.handle);
            }
		}

		/// <summary>
		/// Registers a callback function that should be called every time a value change or invalidation occurs in node
		/// </summary>
		/// <param name="hNode">Node handle</param>
        /// <param name="cbFunction">Callback function to register</param>
		/// <returns>Callback handle</returns>
		static public NODE_CALLBACK_HANDLE NodeRegisterCallback(NODE_HANDLE hNode, NodeCallbackHandler cbFunction)
		{
			// Starts zeroed. If the native call leaves it at zero, no map entry is added below.
			NODE_CALLBACK_HANDLE h = new NODE_CALLBACK_HANDLE();
            // The delegate passed to native code is m_nodeCallbackApi on the handler. The map
            // entry added below keeps that handler reachable from a static field, so the garbage
            // collector cannot collect the delegate while native code still holds its function
            // pointer.
            GenApiNodeRegisterCallback(hNode.handle, cbFunction.m_nodeCallbackApi, out h.handle);

            // The handler is put in the map only when the native call returned a non-zero handle.
            // A zero handle is returned to the caller but has no map entry, and passing it to
            // NodeDeregisterCallback only runs a Remove that finds nothing.
            if (h.handle != IntPtr.Zero)
            {
                // The map is keyed by callback handle, so registering the same handler object
                // twice adds two entries under two different keys. A native handle value handed
                // out again (after its old registration was dropped natively) replaces the stale entry.
                lock (NodeHandleToObject.map_lock)
                {
                    // add the callback handler to the static map
                    NodeHandleToObject.map[h.handle] = cbFunction;
                }
            }
            return h;
        }

        #endregion
        #endregion
    }
}
