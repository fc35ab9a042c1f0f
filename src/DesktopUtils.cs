/*
 * Builds descriptions that let a desktop UI element be found again, using Active Accessibility
 * (IAccessible) element chains, window-handle chains and UI Automation chains, and also looks up
 * process names and paths. A native helper library is loaded once into the static AA instance.
 * Most AA wrappers call its export first and, when the status is nonzero, fall back to managed
 * code: either a breadth-first search over SystemAccessibleObject children matched with
 * StringWildcardMatch, or a direct Oleacc call. GetControlAttrList and GetWindowAttrList climb
 * from an element or window towards the top and record, for each kept level, the attributes and
 * the zero-based index among matching siblings. Each list ends with entries relative to the root
 * or top-level windows. AA is the only state the class keeps between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Automation;
using System.Runtime.InteropServices;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using System.Text.RegularExpressions;
using Accessibility;
using System.Diagnostics;
using System.IO;
using System.Management;

namespace UIRobotCore
{
    /// <summary>
    /// Static helpers only. Lists built here run from the innermost element outward, so entry 0
    /// describes the starting element or window, and the last entries describe the window root or
    /// top-level windows.
    /// </summary>
    class DesktopUtils
    {
        /// <summary>
        /// Flag for GetWindow that asks for the enabled popup owned by a window. GetWindow returns
        /// the window itself when it owns none, so callers compare the result with the queried
        /// handle.
        /// </summary>
        internal const uint GW_ENABLEDPOPUP = 6;

        /// <summary>
        /// Created by the class's static initializer on first use of DesktopUtils. The native
        /// library stays loaded as long as this field holds the instance, and every AA*Wrapper goes
        /// through it.
        /// </summary>
        private static AANative AA = new AANative();
        /// <summary>
        /// Use a dll library
        /// </summary>
        private class AANative
        {
            //IEPort.dll
            // Creates a handle for the library specified by the path.
            [DllImport("kernel32.dll", EntryPoint = "LoadLibrary", CharSet = CharSet.Unicode)]
            protected static extern IntPtr LoadLibrary(string path);

            // Gets the address from the library.
            [DllImport("kernel32.dll", EntryPoint = "GetProcAddress", CharSet = CharSet.Ansi)]
            protected static extern IntPtr GetProcAddress(IntPtr hModule, string procedureName);

            // Dereferences the library.
            [DllImport("kernel32.dll", EntryPoint = "FreeLibrary")]
            [return: MarshalAs(UnmanagedType.Bool)]
            protected static extern bool FreeLibrary(IntPtr lib);

            /// <summary>
            /// Module handle returned by LoadLibrary, or IntPtr.Zero if loading failed. In that
            /// case every GetProcAddress below also yields zero, and
            /// Marshal.GetDelegateForFunctionPointer throws on a zero pointer, so every AA call
            /// then throws instead of returning a status.
            /// </summary>
            protected IntPtr _hLib;

            /// <summary>
            /// Create a new insance and load the library based on the sytem architecture (x64|x86).
            /// </summary>
            public AANative()
            {
                // Check if the system is 64 bit or 32 bit.
                if (IntPtr.Size == 8)
                {   // It's a 64 bit system. Load the 64 bit DLL.
                    // IntPtr.Size reflects the bitness of this process, not of Windows, so a
                    // 32-bit process on 64-bit Windows loads the 32-bit library. The library is
                    // loaded by file name, so the normal DLL search order decides which file is
                    // used.
                    _hLib = LoadLibrary("IEPort_x64.dll");
                }
                else
                {   // It's a 32 bit system. Load the 32 bit DLL.
                    _hLib = LoadLibrary("IEPort.dll");
                }
            }

            /// <summary>
            /// Destructor
            /// </summary>
            ~AANative()
            {
                // Free the library when the object is disposed/finalized.
                FreeLibrary(_hLib);
            }

            // .Net wrapper for the Native functions in the Native DLL

            public int AAElementFromPointStub(IntPtr hWnd, int x, int y, int findMode, [MarshalAs(UnmanagedType.Interface)] out IAccessible ppAcc, out object pChild, out int pLeft, out int pTop, out int pWidth, out int pHeight)
            {
                // Each wrapper resolves its export again on every call; nothing is cached. The two
                // branches differ only in the export name, because 32-bit stdcall exports carry
                // decorated names and 64-bit exports do not.
                IntPtr pAddressOfFunctionToCall = IntPtr.Zero;
                if (IntPtr.Size == 8)
                { // 64-bits.
                    pAddressOfFunctionToCall = GetProcAddress(_hLib, "AAElementFromPointStub");
                }
                else
                { // 32-bits.
                    pAddressOfFunctionToCall = GetProcAddress(_hLib, "_AAElementFromPointStub@40");
                }
                // The delegate type carries the StdCall convention and the parameter marshaling,
                // and both must match the native export's signature, or the stack and the out
                // values will be corrupted.
                AAElementFromPointStubDelegate AAElementFromPointStub = (AAElementFromPointStubDelegate)Marshal.GetDelegateForFunctionPointer(pAddressOfFunctionToCall, typeof(AAElementFromPointStubDelegate));
                // Returns the native status unchanged. The managed wrappers treat 0 as success and
                // any other value as a reason to try their fallback.
                return AAElementFromPointStub(hWnd, x, y, findMode, out ppAcc, out pChild, out pLeft, out pTop, out pWidth, out pHeight);
            }

            /// <summary>
            /// calcIndex is passed through to the native export as an int flag. The managed
            /// fallback in AAElementGetIdWrapper reads it the same way: 0 skips the index search
            /// and any other value computes pIndex.
            /// </summary>
            public int AAElementGetIdStub(IntPtr hWnd, [MarshalAs(UnmanagedType.Interface)] IAccessible pParent, [MarshalAs(UnmanagedType.Interface)] IAccessible pAcc, object vChild, int calcIndex, out object pRole, [MarshalAs(UnmanagedType.BStr)] out string pAutoId, [MarshalAs(UnmanagedType.BStr)] out string pName, [MarshalAs(UnmanagedType.BStr)] out string pText, out int pIndex)
            {
                IntPtr pAddressOfFunctionToCall = IntPtr.Zero;
                if (IntPtr.Size == 8)
                { // 64-bits.
                    pAddressOfFunctionToCall = GetProcAddress(_hLib, "AAElementGetIdStub");
                }
                else
                { // 32-bits.
                    pAddressOfFunctionToCall = GetProcAddress(_hLib, "_AAElementGetIdStub@52");
                }
                AAElementGetIdStubDelegate AAElementGetIdStub = (AAElementGetIdStubDelegate)
                Marshal.GetDelegateForFunctionPointer(pAddressOfFunctionToCall, typeof(AAElementGetIdStubDelegate));
                // The out values come straight from the native call. AAElementGetIdWrapper
                // overwrites them with managed reads only when the returned status is nonzero.
                return AAElementGetIdStub(hWnd, pParent, pAcc, vChild, calcIndex, out pRole, out pAutoId, out pName, out pText, out pIndex);
            }

            /// <summary>
            /// Compares two element references (an IAccessible plus a child id) through the native
            /// export. pBEQ receives the result flag that AAElementAreEqualWrapper also produces as
            /// 0 or 1 in its fallback.
            /// </summary>
            public int AAElementAreEqualStub(IntPtr hWnd, [MarshalAs(UnmanagedType.Interface)] IAccessible pAcc1, object vChild1, [MarshalAs(UnmanagedType.Interface)] IAccessible pAcc2, object vChild2, out int pBEQ)
            {
                IntPtr pAddressOfFunctionToCall = IntPtr.Zero;
                if (IntPtr.Size == 8)
                { // 64-bits.
                    pAddressOfFunctionToCall = GetProcAddress(_hLib, "AAElementAreEqualStub");
                }
                else
                { // 32-bits.
                    pAddressOfFunctionToCall = GetProcAddress(_hLib, "_AAElementAreEqualStub@48");
                }

                AAElementAreEqualStubDelegate AAElementAreEqualStub =
                (AAElementAreEqualStubDelegate)Marshal.GetDelegateForFunctionPointer(
                pAddressOfFunctionToCall, typeof(AAElementAreEqualStubDelegate));

                return AAElementAreEqualStub(hWnd, pAcc1, vChild1, pAcc2, vChild2, out pBEQ);
            }

            /// <summary>
            /// items receives a string produced by the native code. The managed fallback in
            /// AAElementGetAllItemsWrapper produces a JSON array of item names in the same out
            /// parameter.
            /// </summary>
            public int AAElementGetAllItemsStub(IntPtr hWnd, [MarshalAs(UnmanagedType.Interface)] IAccessible pAcc, object vChild, [MarshalAs(UnmanagedType.BStr)] out string items)
            {
                IntPtr pAddressOfFunctionToCall = IntPtr.Zero;
                if (IntPtr.Size == 8)
                { // 64-bits.
                    pAddressOfFunctionToCall = GetProcAddress(_hLib, "AAElementGetAllItemsStub");
                }
                else
                { // 32-bits.
                    pAddressOfFunctionToCall = GetProcAddress(_hLib, "_AAElementGetAllItemsStub@28");
                }

                AAElementGetAllItemsStubDelegate AAElementGetAllItemsStub =
                (AAElementGetAllItemsStubDelegate)Marshal.GetDelegateForFunctionPointer(
                pAddressOfFunctionToCall, typeof(AAElementGetAllItemsStubDelegate));

                return AAElementGetAllItemsStub(hWnd, pAcc, vChild, out items);
            }

            /// <summary>
            /// Used only by AAElementSelectItemsWrapper, which has no managed fallback, so the
            /// status returned here reaches the caller unchanged. iMode is passed through without
            /// being checked.
            /// </summary>
            public int AAElementSelectItemsStub(IntPtr hWnd, [MarshalAs(UnmanagedType.Interface)] IAccessible pAcc, object vChild, [MarshalAs(UnmanagedType.BStr)] string items, int iMode)
            {
                IntPtr pAddressOfFunctionToCall = IntPtr.Zero;
                if (IntPtr.Size == 8)
                { // 64-bits.
                    pAddressOfFunctionToCall = GetProcAddress(_hLib, "AAElementSelectItemsStub");
                }
                else
                { // 32-bits.
                    pAddressOfFunctionToCall = GetProcAddress(_hLib, "_AAElementSelectItemsStub@32");
                }

                AAElementSelectItemsStubDelegate AAElementSelectItemsStub =
                (AAElementSelectItemsStubDelegate)Marshal.GetDelegateForFunctionPointer(
                pAddressOfFunctionToCall, typeof(AAElementSelectItemsStubDelegate));

                return AAElementSelectItemsStub(hWnd, pAcc, vChild, items, iMode);
            }

            /// <summary>
            /// Used only by AAElementGetText2Wrapper, which also has no fallback. pText2 is
            /// whatever BSTR the native code writes, marshaled to a managed string.
            /// </summary>
            public int AAElementGetText2Stub(IntPtr hWnd, [MarshalAs(UnmanagedType.Interface)] IAccessible pAcc, object vChild, [MarshalAs(UnmanagedType.BStr)] out string pText2)
            {
                IntPtr pAddressOfFunctionToCall = IntPtr.Zero;
                if (IntPtr.Size == 8)
                { // 64-bits.
                    pAddressOfFunctionToCall = GetProcAddress(_hLib, "AAElementGetText2Stub");
                }
                else
                { // 32-bits.
                    pAddressOfFunctionToCall = GetProcAddress(_hLib, "_AAElementGetText2Stub@28");
                }

                AAElementGetText2StubDelegate AAElementGetText2Stub =
                (AAElementGetText2StubDelegate)Marshal.GetDelegateForFunctionPointer(
                pAddressOfFunctionToCall, typeof(AAElementGetText2StubDelegate));

                return AAElementGetText2Stub(hWnd, pAcc, vChild, out pText2);
            }

            /// <summary>
            /// Finds the element at position index among the matches under pParent. The managed
            /// fallback in AAElementFindByIdWrapper repeats this search breadth-first when the
            /// status is nonzero.
            /// </summary>
            public int AAElementFindById1Stub(IntPtr hWnd, [MarshalAs(UnmanagedType.Interface)] IAccessible pParent, object vRole, [MarshalAs(UnmanagedType.BStr)] string sAutoId, [MarshalAs(UnmanagedType.BStr)] string sName, [MarshalAs(UnmanagedType.BStr)] string sText, int index, [MarshalAs(UnmanagedType.Interface)] out IAccessible ppAcc, out object pChild, out int pLeft, out int pTop, out int pWidth, out int pHeight)
            {
                IntPtr pAddressOfFunctionToCall = IntPtr.Zero;
                if (IntPtr.Size == 8)
                { // 64-bits.
                    pAddressOfFunctionToCall = GetProcAddress(_hLib, "AAElementFindById1Stub");
                }
                else
                { // 32-bits.
                    pAddressOfFunctionToCall = GetProcAddress(_hLib, "_AAElementFindById1Stub@64");
                }

                AAElementFindById1StubDelegate AAElementFindById1Stub =
                (AAElementFindById1StubDelegate)Marshal.GetDelegateForFunctionPointer(
                pAddressOfFunctionToCall, typeof(AAElementFindById1StubDelegate));

                return AAElementFindById1Stub(hWnd, pParent, vRole, sAutoId, sName, sText, index, out ppAcc, out pChild, out pLeft, out pTop, out pWidth, out pHeight);
            }

            /// <summary>
            /// Counterpart of AAElementFindById1Stub. Given the element, it reports its position
            /// among the matches, which AAElementGetIndexLocal computes in the managed fallback.
            /// </summary>
            public int AAElementGetIndexStub(IntPtr hWnd, IAccessible pParent, IAccessible pAcc, object vChild, object vRole, [MarshalAs(UnmanagedType.BStr)] string sAutoId, [MarshalAs(UnmanagedType.BStr)] string sName, [MarshalAs(UnmanagedType.BStr)] string sText, out int pIndex)
            {
                IntPtr pAddressOfFunctionToCall = IntPtr.Zero;
                if (IntPtr.Size == 8)
                { // 64-bits.
                    pAddressOfFunctionToCall = GetProcAddress(_hLib, "AAElementGetIndexStub");
                }
                else
                { // 32-bits.
                    pAddressOfFunctionToCall = GetProcAddress(_hLib, "_AAElementGetIndexStub@60");
                }

                AAElementGetIndexStubDelegate AAElementGetIndexStub =
                (AAElementGetIndexStubDelegate)Marshal.GetDelegateForFunctionPointer(
                pAddressOfFunctionToCall, typeof(AAElementGetIndexStubDelegate));

                return AAElementGetIndexStub(hWnd, pParent, pAcc, vChild, vRole, sAutoId, sName, sText, out pIndex);
            }

            /// <summary>
            /// Declared void, so the int status returned by the native export is discarded here.
            /// Callers can only see the name that comes back in pName.
            /// </summary>
            public void AAWindowNameStub(IntPtr hWnd, [MarshalAs(UnmanagedType.BStr)] out string pName)
            {
                IntPtr pAddressOfFunctionToCall = IntPtr.Zero;
                if (IntPtr.Size == 8)
                { // 64-bits.
                    pAddressOfFunctionToCall = GetProcAddress(_hLib, "AAWindowNameStub");
                }
                else
                { // 32-bits.
                    pAddressOfFunctionToCall = GetProcAddress(_hLib, "_AAWindowNameStub@8");
                }

                AAWindowNameStubDelegate AAWindowNameStub =
                (AAWindowNameStubDelegate)Marshal.GetDelegateForFunctionPointer(
                pAddressOfFunctionToCall, typeof(AAWindowNameStubDelegate));

                AAWindowNameStub(hWnd, out pName);
            }


            // Native Delegates:
            // Delegate Function type for: int AAElementAreEqualStub(hWnd, pAcc1, vChild1, pAcc2, vChild2, &pBEQ)
            [UnmanagedFunctionPointer(CallingConvention.StdCall)]
            [return: MarshalAs(UnmanagedType.I4)]
            private delegate int AAElementAreEqualStubDelegate(
            IntPtr hWnd,
            [MarshalAs(UnmanagedType.Interface)] IAccessible pAcc1,
            object vChild1,
            [MarshalAs(UnmanagedType.Interface)] IAccessible pAcc2,
            object vChild2,
            out int pBEQ);

            //Delegate for: AAElementFindById1Stub
            [UnmanagedFunctionPointer(CallingConvention.StdCall)]
            [return: MarshalAs(UnmanagedType.I4)]
            private delegate int AAElementFindById1StubDelegate(
               IntPtr hWnd,
               IAccessible pParent,
               object vRole,
               [MarshalAs(UnmanagedType.BStr)] string sAutoId,
               [MarshalAs(UnmanagedType.BStr)] string sName,
               [MarshalAs(UnmanagedType.BStr)] string sText,
               int index,
               [MarshalAs(UnmanagedType.Interface)] out IAccessible ppAcc,
               out object pChild,
               out int pLeft,
               out int pTop,
               out int pWidth,
               out int pHeight);


            //Delegate for: AAElementFromPoint
            [UnmanagedFunctionPointer(CallingConvention.StdCall)]
            [return: MarshalAs(UnmanagedType.I4)]
            private delegate int AAElementFromPointStubDelegate(
            IntPtr hWnd,
            int x,
            int y,
            int findMode,
            [MarshalAs(UnmanagedType.Interface)] out IAccessible ppAcc,
            out object pChild,
            out int pLeft,
            out int pTop,
            out int pWidth,
            out int pHeight);

            //Delegate for: AAElementGetAllItemsStub
            [UnmanagedFunctionPointer(CallingConvention.StdCall)]
            [return: MarshalAs(UnmanagedType.I4)]
            private delegate int AAElementGetAllItemsStubDelegate(
            IntPtr hWnd,
            [MarshalAs(UnmanagedType.Interface)] IAccessible pAcc,
            object vChild,
            [MarshalAs(UnmanagedType.BStr)] out string items);


            //Delegate for: AAElementGetIdStub
            [UnmanagedFunctionPointer(CallingConvention.StdCall)]
            [return: MarshalAs(UnmanagedType.I4)]
            private delegate int AAElementGetIdStubDelegate(
            IntPtr hWnd,
            [MarshalAs(UnmanagedType.Interface)] IAccessible pParent,
            [MarshalAs(UnmanagedType.Interface)] IAccessible pAcc,
            object vChild,
            int calcIndex,
            out object pRole,
            [MarshalAs(UnmanagedType.BStr)] out string pAutoId,
            [MarshalAs(UnmanagedType.BStr)] out string pName,
            [MarshalAs(UnmanagedType.BStr)] out string pText,
            out int pIndex);

            //Delegate for: AAElementGetIndexStub
            [UnmanagedFunctionPointer(CallingConvention.StdCall)]
            [return: MarshalAs(UnmanagedType.I4)]
            private delegate int AAElementGetIndexStubDelegate(
            IntPtr hWnd,
            IAccessible pParent,
            IAccessible pAcc,
            object vChild,
            object vRole,
            [MarshalAs(UnmanagedType.BStr)] string sAutoId,
            [MarshalAs(UnmanagedType.BStr)] string sName,
            [MarshalAs(UnmanagedType.BStr)] string sText,
            out int pIndex);

            //Delegate for: AAElementGetText2Stub
            [UnmanagedFunctionPointer(CallingConvention.StdCall)]
            [return: MarshalAs(UnmanagedType.I4)]
            private delegate int AAElementGetText2StubDelegate(
            IntPtr hWnd,
            [MarshalAs(UnmanagedType.Interface)] IAccessible pAcc,
            object vChild,
            [MarshalAs(UnmanagedType.BStr)] out string pText2);

            //Delegate for: AAElementSelectItemsStub
            [UnmanagedFunctionPointer(CallingConvention.StdCall)]
            [return: MarshalAs(UnmanagedType.I4)]
            private delegate int AAElementSelectItemsStubDelegate(
            IntPtr hWnd,
            [MarshalAs(UnmanagedType.Interface)] IAccessible pAcc,
            object vChild,
            [MarshalAs(UnmanagedType.BStr)] string items,
            int iMode);

            /// <summary>
            /// Matches the native window-name export. Its int return is declared but ignored by
            /// AAWindowNameStub.
            /// </summary>
            [UnmanagedFunctionPointer(CallingConvention.StdCall)]
            [return: MarshalAs(UnmanagedType.I4)]
            private delegate int AAWindowNameStubDelegate(
            IntPtr hWnd,
            [MarshalAs(UnmanagedType.BStr)]out string pName);

        }

        /// <summary>
        /// Climbs the accessibility parents of iAcc inside the same window and records one
        /// ControlDescription per kept level, each relative to the parent at which it was kept. pl
        /// holds the kept elements, and pl.Last() is the element to describe next. When a level is
        /// not kept, pl does not grow, so the same element is tried against the next ancestor up.
        /// The list ends with a root-relative entry; an empty list is returned when that entry
        /// cannot be indexed.
        /// </summary>
        public static List<ControlDescription> GetControlAttrList(IntPtr hWnd, SystemAccessibleObject iAcc)
        {
            List<ControlDescription> hl = new List<ControlDescription>();

            // Seeded with iAcc, so pl.Last() is the starting element until some parent is kept.
            List<SystemAccessibleObject> pl = new List<SystemAccessibleObject>();
            pl.Add(iAcc);
            SystemAccessibleObject p = iAcc;
            while (p != null)
            {
                SystemAccessibleObject pNext = null;
                try
                {
                    // Reading Parent can throw a COM exception for a stale or out-of-process
                    // object; the walk then ends as if the top had been reached.
                    pNext = p.Parent;
                }
                catch (Exception e){
                    break;
                }
                // Stops at a parent that belongs to another window handle, so every recorded level
                // lies inside the starting element's window.
                if (pNext == null || p.Window != pNext.Window)
                {
                    break;
                }

                try
                {
                    // Stops below the window object itself, because the final entry after the loop
                    // already describes the element relative to the window root. A failed role
                    // read is only printed, and the walk goes on.
                    if (pNext.RoleIndex == (int)AccRoles.ROLE_SYSTEM_WINDOW)
                    {
                        break;
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                }
                object role;
                string autoId, name, text;
                int nIndex = 0;
                // With calcIndex 0 the managed fallback does not search for an index; this first
                // call only checks whether the element has an automation id.
                AAElementGetIdWrapper(hWnd, pNext.IAccessible, pl.Last().IAccessible, pl.Last().ChildID, 0, out role, out autoId, out name, out text, out nIndex);
                if (!String.IsNullOrEmpty(autoId))
                {
                    // The element has an automation id, so it is asked again with calcIndex 1 and
                    // kept whatever index comes back. In the managed fallback pAutoId is always
                    // empty, so this branch depends on the native export.
                    AAElementGetIdWrapper(hWnd, pNext.IAccessible, pl.Last().IAccessible, pl.Last().ChildID, 1, out role, out autoId, out name, out text, out nIndex);
                    ControlDescription cd = new ControlDescription();
                    cd.role = role;
                    cd.autoId = autoId;
                    cd.name = name;
                    cd.text = text;
                    cd.index = nIndex;
                    hl.Add(cd);
                    pl.Add(pNext);
                }
                else
                {
                    // A name read that throws leaves parentName empty, so the element is not kept
                    // at this level and is tried against the next ancestor.
                    string parentName = "";
                    try
                    {
                        parentName = pNext.Name;
                    }
                    catch (Exception ex)
                    {
                    }
                    if (!String.IsNullOrEmpty(parentName))
                    {
                        // Without an automation id, the element is located under a named parent by
                        // role and name plus its index among those matches.
                        AAElementGetIdWrapper(hWnd, pNext.IAccessible, pl.Last().IAccessible, pl.Last().ChildID, 1, out role, out autoId, out name, out text, out nIndex);
                        // A negative index means the element was not found among the matches under
                        // pNext. It is then not kept, and p still advances, so the next ancestor
                        // up becomes the reference.
                        if (nIndex >= 0)
                        {
                            ControlDescription cd = new ControlDescription();
                            cd.role = role;
                            cd.autoId = autoId;
                            cd.name = name;
                            cd.text = text;
                            cd.index = nIndex;
                            hl.Add(cd);
                            pl.Add(pNext);

                            object r;
                            string n;
                            string v;
                            string ai;
                            int idx = -1;
                            // Now that pNext has been kept, pl.Last() is pNext. It is described
                            // against the window root (null parent). If it is the first match by
                            // role and name (idx 0) and also the first element of its role alone
                            // (indexByRole 0), the chain can stop here instead of climbing
                            // further.
                            AAElementGetIdWrapper(hWnd, null, pl.Last().IAccessible, pl.Last().ChildID, 1, out r, out ai, out n, out v, out idx);
                            if (idx == 0)
                            {
                                int indexByRole = -1;
                                // Null autoId, name and text leave the fallback's attribute map
                                // empty, so the match is on role alone. For example, if pNext is
                                // the first push button under the window, indexByRole is 0.
                                AAElementGetIndexWrapper(hWnd, null, pl.Last().IAccessible, pl.Last().ChildID, r, null, null, null, out indexByRole);
                                if (indexByRole == 0)
                                {
                                    // The kept element is described once more, relative to the
                                    // window root, after its description relative to the parent.
                                    cd = new ControlDescription();
                                    cd.role = r;
                                    cd.autoId = ai;
                                    cd.name = n;
                                    cd.text = v;
                                    cd.index = idx;
                                    hl.Add(cd);

                                    return hl;
                                }
                            }
                        }

                    }
                }
                // Advances even when nothing was kept at this level, so the next pass compares the
                // same pl.Last() with a higher ancestor.
                p = pNext;
            }
            if (pl.Count > 0)
            {
                object r;
                string n;
                string v;
                string ai;
                int idx = 0;
                // The last kept element is described once more relative to the window root (null
                // parent). This root-relative entry becomes the final item of the chain.
                AAElementGetIdWrapper(hWnd, null, pl.Last().IAccessible, pl.Last().ChildID, 1, out r, out ai, out n, out v, out idx);
                // If the last kept element cannot be indexed from the window root, the whole chain
                // is dropped. Callers then receive an empty list, never a chain without its root
                // entry.
                if (idx < 0)
                {
                    return new List<ControlDescription>();
                }
                ControlDescription cd = new ControlDescription();
                cd.role = r;
                cd.autoId = ai;
                cd.name = n;
                cd.text = v;
                cd.index = idx;
                hl.Add(cd);
            }
            return hl;
        }

        /// <summary>
        /// Counts the windows in hl whose native window name equals aaname, stopping at the second
        /// match. Zero or one match, including an empty hl, returns true. Each comparison makes one
        /// call into the native library per handle.
        /// </summary>
        internal static bool IsUniqueAAName(List<IntPtr> hl, string aaname)
        {
            int i = 0;
            foreach (var hWnd in hl)
            {
                if (aaname == DesktopUtils.AAWindowNameWrapper(hWnd))
                {
                    i++;
                    if (i > 1)
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Same count, but on the UI Automation AutomationId of each handle. A handle whose
        /// AutomationElement lookup throws is skipped and does not count as a match.
        /// </summary>
        internal static bool IsUniqueCtrlName(List<IntPtr> hl, string ctrlname)
        {
            int i = 0;
            foreach (var hWnd in hl)
            {
                try
                {
                    if (ctrlname == AutomationElement.FromHandle(hWnd).Current.AutomationId)
                    {
                        i++;
                        if (i > 1)
                        {
                            return false;
                        }
                    }
                }
                catch (Exception e)
                {
                }
            }
            return true;
        }

        /// <summary>
        /// Walks GetParent from hWnd up to hWndMain and records one WindowDescription per kept
        /// window: its class, title and index among the matching windows under its parent. The list
        /// then ends with one or more top-level entries. As in GetControlAttrList, a window that
        /// cannot be indexed is not kept, and the same window is retried against the next parent
        /// up.
        /// </summary>
        public static List<WindowDescription> GetWindowAttrList(IntPtr hWndMain, IntPtr hWnd)
        {
            List<WindowDescription> wl = new List<WindowDescription>();

            List<IntPtr> pl = new List<IntPtr>();
            pl.Add(hWnd);
            IntPtr p = hWnd;
            while (p != IntPtr.Zero && p != hWndMain)
            {
                // The loop ends when GetParent returns zero or when p reaches hWndMain. The window
                // described is always pl.Last(), not p.
                IntPtr pNext = User32.GetParent(p);
                if (pNext != IntPtr.Zero)
                {
                    // The second argument is true only when the window being described is
                    // hWndMain.
                    WindowDescription wd = new WindowDescription(pl.Last(), pl.Last() == hWndMain);
                    if (pl.Last() != hWnd)
                    {
                        // Only the starting window keeps its control id. Every higher level is
                        // described without one.
                        wd.ctrlid = 0;
                    }
                    // FindChildren lists only direct children matching the class and title. When
                    // the window is not among them, the deeper matches from FindDescendants are
                    // appended after them, so the index counts past the children. For example,
                    // with 3 matching children, a window found second in the descendant part gets
                    // index 3 + 1 = 4.
                    List<IntPtr> hl = FindChildren(pNext, wd.cls, wd.title);
                    int index = hl.IndexOf(pl.Last());
                    if (index < 0)
                    {
                        hl.AddRange(FindDescendants(pNext, wd.cls, wd.title));
                        index = hl.IndexOf(pl.Last());
                    }
                    // An accessible name is kept only if no other candidate in hl, descendants
                    // included, has the same name; otherwise it is blanked so it is not used for
                    // matching.
                    if (!String.IsNullOrEmpty(wd.aaname) && !IsUniqueAAName(hl, wd.aaname))
                    {
                        wd.aaname = "";
                    }
                    if (!String.IsNullOrEmpty(wd.ctrlname) && !IsUniqueCtrlName(hl, wd.ctrlname))
                    {
                        wd.ctrlname = "";
                    }
                    // Assigns the index and tests it in one step. A window found nowhere under
                    // pNext is not kept, and pl does not grow.
                    if ((wd.index = index) >= 0)
                    {
                        wl.Add(wd);
                        pl.Add(pNext);
                    }
                }
                // Moves up even when the level was skipped; a zero parent ends the loop.
                p = pNext;
            }
            if (pl.Count > 0)
            {
                List<IntPtr> topLevels = new List<IntPtr>();
                // The last kept window is the first top-level entry, with hWndMain added after it
                // when the walk did not end there.
                topLevels.Add(pl.Last());
                if (pl.Last() != hWndMain)
                {
                    Console.WriteLine("....not main");
                    topLevels.Add(hWndMain);

                }
                // out-of-process app 
                try{
                    // If hWndMain's raw UI Automation parent is neither missing nor the desktop
                    // root, hWndMain may be hosted inside another window. In that case, when
                    // hWndMain is also not a direct child of the desktop, its UIA ancestors'
                    // native handles are added until one of them is a real top-level window. Any
                    // UIA exception leaves topLevels with what was added so far.
                    AutomationElement ae = AutomationElement.FromHandle(hWndMain);
                    TreeWalker walker = TreeWalker.RawViewWalker;
                    AutomationElement a2 = walker.GetParent(ae);
                    if (a2 != null && a2 != AutomationElement.RootElement)
                    {
                        // The "*" class with a null title takes the wildcard path of FindChildren,
                        // which enumerates every direct child of the desktop window, that is, the
                        // top-level windows.
                        List<IntPtr> allTopLevelWindowHandles = FindChildren(User32.GetDesktopWindow(), "*", null);
                        if (allTopLevelWindowHandles.IndexOf(hWndMain) < 0)
                        {
                            do
                            {
                                topLevels.Add((IntPtr)a2.Current.NativeWindowHandle);
                                if (allTopLevelWindowHandles.IndexOf((IntPtr)a2.Current.NativeWindowHandle) >= 0)
                                {
                                    break;
                                }
                                ae = a2;
                                a2 = walker.GetParent(ae);
                            } while (a2 != null && a2 != AutomationElement.RootElement);
                        }
                    }
                }catch(Exception e){
                }


                // Each top-level entry is built with the top-level flag and its accessible name
                // blanked. No index is assigned here, unlike the levels recorded in the walk.
                foreach (var hWndTop in topLevels)
                {
                    WindowDescription wd = new WindowDescription(hWndTop, true);
                    wd.aaname = "";
                    wl.Add(wd);
                }
            }
            return wl;
        }

        /// <summary>
        /// className and Name accept * and ? wildcards, anchored only at the start; for example
        /// "Edit*" matches "EditBox". A null or empty Name matches any title. The enabled popup
        /// owned by hWnd is checked first and listed before the children; GetWindow answers hWnd
        /// itself when it owns none, and hWnd is not its own child.
        /// </summary>
        public static List<IntPtr> FindChildren(IntPtr hWnd, string className, string Name)
        {
            List<IntPtr> hl = new List<IntPtr>();
            // Regex.Escape turns * and ? into \* and \?, which the Replace calls then turn into .*
            // and . before the ^ anchor is added. A null className makes Regex.Escape throw
            // ArgumentNullException.
            string sclass = "^" + Regex.Escape(className).Replace("\\*", ".*").Replace("\\?", ".");
            string sname = null;
            if (!String.IsNullOrEmpty(Name))
            {
                sname = "^" + Regex.Escape(Name).Replace("\\*", ".*").Replace("\\?", ".");
            }
            IntPtr x = User32.GetWindow(hWnd, GW_ENABLEDPOPUP);
            if (x != IntPtr.Zero && x != hWnd)
            {
                // Class names and titles are read into 256-character buffers, so longer text is
                // cut off before matching.
                StringBuilder sb = new StringBuilder(256);
                User32.GetClassName(x, sb, 256);
                if (Regex.IsMatch(sb.ToString(), sclass))
                {
                    StringBuilder sb2 = new StringBuilder(256);
                    User32.GetWindowText(x, sb2, 256);
                    if (String.IsNullOrEmpty(sname) || Regex.IsMatch(sb2.ToString(), sname) || Name == "*")
                    {
                        hl.Add(x);
                    }
                }
            }

            // Without any wildcard, FindWindowEx does the matching. It compares the whole class
            // and title, unlike the prefix regex used on the other path, so "Edit" finds only
            // windows of class Edit. A null or empty title is passed as null, which matches any
            // title.
            if ((className + Name).IndexOfAny(new[] { '*', '?' }) == -1)
            {
                string name = Name != null && Name.Length > 0 ? Name : null;
                IntPtr childAfter = IntPtr.Zero;
                while (true)
                {
                    x = User32.FindWindowEx(hWnd, childAfter, className, name);
                    if (x == IntPtr.Zero)
                        break;
                    hl.Add(x);
                    // Passing the last window found as childAfter continues the search after it,
                    // so every matching child is listed once, in Z order.
                    childAfter = x;
                }
            }
            else
            {
                // The wildcard path walks the direct children in Z order through GW_CHILD and
                // GW_HWNDNEXT and applies both regexes to each child.
                for (x = User32.GetWindow(hWnd, User32.GW_CHILD); x != IntPtr.Zero; x = User32.GetWindow(x, User32.GW_HWNDNEXT))
                {
                    StringBuilder sb = new StringBuilder(256);
                    User32.GetClassName(x, sb, 256);
                    if (Regex.IsMatch(sb.ToString(), sclass))
                    {
                        StringBuilder sb2 = new StringBuilder(256);
                        User32.GetWindowText(x, sb2, 256);
                        if (String.IsNullOrEmpty(sname) || Regex.IsMatch(sb2.ToString(), sname) || Name == "*")
                        {
                            hl.Add(x);
                        }
                    }
                }
            }
            return hl;
        }

        /// <summary>
        /// Breadth-first walk from hWnd over child windows and owned enabled popups. For each
        /// window dequeued, FindChildren is run on each of its children and on its popup. The
        /// result therefore holds matches among hWnd's grandchildren and deeper, plus the children
        /// of popups, but not hWnd's direct children. GetWindowAttrList relies on this when it
        /// appends this list after FindChildren without repeating entries.
        /// </summary>
        public static List<IntPtr> FindDescendants(IntPtr hWnd, string className, string Name)
        {
            List<IntPtr> hl = new List<IntPtr>();
            Queue<IntPtr> ql = new Queue<IntPtr>();
            ql.Enqueue(hWnd);
            while (ql.Any())
            {
                IntPtr h = ql.Dequeue();
                IntPtr x = User32.GetWindow(h, GW_ENABLEDPOPUP);
                if (x != IntPtr.Zero && x != h)     // h itself when it owns no enabled popup
                {
                    hl.AddRange(DesktopUtils.FindChildren(x, className, Name));
                    ql.Enqueue(x);
                }
                for (x = User32.GetWindow(h, User32.GW_CHILD); x != IntPtr.Zero; x = User32.GetWindow(x, User32.GW_HWNDNEXT))
                {
                    hl.AddRange(DesktopUtils.FindChildren(x, className, Name));
                    ql.Enqueue(x);
                }
            }
            return hl;
        }

        /// <summary>
        /// Looks among the direct UI Automation children of element for a control type given by its
        /// numeric id, and optionally by name and automation id. A non-empty automation id returns
        /// at most one element, through FindFirst. Otherwise every match is returned in tree order,
        /// and the list position serves as the index.
        /// </summary>
        public static List<AutomationElement> UIAControlFindChildren(AutomationElement element, int cid, string name, string aid)
        {
            List<AutomationElement> l = new List<AutomationElement>();

            List<Condition> conditions = new List<Condition>();
            conditions.Add(new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.LookupById(cid)));
            if (name != null && name.Length > 0)
            {
                conditions.Add(new PropertyCondition(AutomationElement.NameProperty, name));
            }
            if (aid != null && aid.Length > 0)
            {
                conditions.Add(new PropertyCondition(AutomationElement.AutomationIdProperty, aid));
                AutomationElement a = element.FindFirst(TreeScope.Children, new AndCondition(conditions.ToArray()));
                if (a != null)
                {
                    l.Add(a);
                }
                return l;
            }
            // With only the control-type condition, that condition is used alone, since this path
            // builds an AndCondition only when there are at least two conditions.
            Condition condition = conditions.First();
            if (conditions.Count > 1)
            {
                condition = new AndCondition(conditions.ToArray());
            }

            AutomationElementCollection cl = element.FindAll(TreeScope.Children, condition);
            if (cl != null && cl.Count > 0)
            {
                foreach (AutomationElement a in cl)
                {
                    l.Add(a);
                }
            }
            return l;
        }

        /// <summary>
        /// Same search as UIAControlFindChildren but over all descendants. GetOldControlAttrList
        /// calls it only when the element is not a direct child, and appends its results after the
        /// child matches.
        /// </summary>
        public static List<AutomationElement> UIAControlFindDescendants(AutomationElement element, int cid, string name, string aid)
        {
            List<AutomationElement> l = new List<AutomationElement>();

            List<Condition> conditions = new List<Condition>();
            conditions.Add(new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.LookupById(cid)));
            if (name != null && name.Length > 0)
            {
                conditions.Add(new PropertyCondition(AutomationElement.NameProperty, name));
            }
            if (aid != null && aid.Length > 0)
            {
                conditions.Add(new PropertyCondition(AutomationElement.AutomationIdProperty, aid));
                AutomationElement a = element.FindFirst(TreeScope.Descendants, new AndCondition(conditions.ToArray()));
                if (a != null)
                {
                    l.Add(a);
                }
                return l;
            }
            Condition condition = conditions.First();
            if (conditions.Count > 1)
            {
                condition = new AndCondition(conditions.ToArray());
            }

            AutomationElementCollection cl = element.FindAll(TreeScope.Descendants, condition);
            foreach (AutomationElement a in cl)
            {
                l.Add(a);
            }

            return l;
        }

        /// <summary>
        /// Describes a UI Automation element that has no native window handle. It climbs the raw
        /// view to the nearest ancestor that has one and records one OldControlDescription per kept
        /// level, innermost first. An element that already has a handle yields an empty list, with
        /// that handle in hCurrent. If an exception occurs, it is logged and hCurrent stays zero.
        /// </summary>
        internal static List<OldControlDescription> GetOldControlAttrList(AutomationElement element, out IntPtr hCurrent)
        {
            List<OldControlDescription> hl = new List<OldControlDescription>();

            IntPtr hWnd = (IntPtr)element.Current.NativeWindowHandle;
            if (hWnd == IntPtr.Zero)
            {
                List<AutomationElement> pl = new List<AutomationElement>();
                pl.Add(element);
                try
                {
                    TreeWalker walker = TreeWalker.RawViewWalker;
                    AutomationElement a1 = element;
                    AutomationElement a2;
                    while (a1.Current.NativeWindowHandle == 0)
                    {
                        a2 = walker.GetParent(a1);
                        // Stops when there is no parent or when the current element is already the
                        // desktop root.
                        if (a2 == null || a1 == AutomationElement.RootElement)
                        {
                            break;
                        }
                        // An element with an automation id is kept without an index search, using
                        // only what the OldControlDescription constructor records.
                        if (!String.IsNullOrEmpty(pl.Last().Current.AutomationId))
                        {
                            OldControlDescription cd = new OldControlDescription(pl.Last());
                            hl.Add(cd);
                            pl.Add(a2);
                        }
                        else if (!String.IsNullOrEmpty(a2.Current.Name))
                        {
                            OldControlDescription cd = new OldControlDescription(pl.Last());
                            List<AutomationElement> cl = UIAControlFindChildren(a2, cd.cid, cd.name, cd.autoId);
                            int index = cl.IndexOf(pl.Last());
                            if (index < 0)
                            {
                                cl.AddRange(UIAControlFindDescendants(a2, cd.cid, cd.name, cd.autoId));
                                index = cl.IndexOf(pl.Last());
                            }
                            if ((cd.index = index) >= 0)
                            {
                                hl.Add(cd);
                                pl.Add(a2);
                            }
                        }
                        a1 = a2;
                    }
                    if (pl.Count > 0)
                    {
                        // The final entry describes the last kept element relative to a1, the
                        // first ancestor with a native handle, or the element at which the walk
                        // stopped. Unlike GetControlAttrList, a negative index here only omits
                        // this entry and keeps the rest.
                        OldControlDescription cd = new OldControlDescription(pl.Last());
                        List<AutomationElement> cl = UIAControlFindChildren(a1, cd.cid, cd.name, cd.autoId);
                        int index = cl.IndexOf(pl.Last());
                        if (index < 0)
                        {
                            cl.AddRange(UIAControlFindDescendants(a1, cd.cid, cd.name, cd.autoId));
                            index = cl.IndexOf(pl.Last());
                        }
                        if ((cd.index = index) >= 0)
                        {
                            hl.Add(cd);
                        }
                    }
                    // hCurrent becomes the handle of the windowed ancestor reached by the walk.
                    // The returned descriptions are relative to that window.
                    hWnd = (IntPtr)a1.Current.NativeWindowHandle;
                }
                catch (Exception e)
                {
                    Logger.Instance.E("", "UIA!" + e);
                }
            }

            hCurrent = hWnd;
            return hl;
        }

        /// <summary>
        /// Three lookups are tried in order. First, the image path is read with limited query
        /// rights, which can work on processes that refuse fuller access. If that fails, WMI
        /// Win32_Process is queried. The last resort is Process.GetProcessById, which throws
        /// ArgumentException when no process has that id. For example, a path ending in notepad.exe
        /// gives notepad.
        /// </summary>
        public static string GetProcessName(int processId)
        {
            IntPtr hProcess = Kernel32.OpenProcess(AccessFlags.PROCESS_QUERY_LIMITED_INFORMATION, false, processId);
            if (hProcess != IntPtr.Zero)
            {
                StringBuilder buffer = new StringBuilder(1024);
                // size goes in as the buffer capacity in characters and comes back as the length
                // written. The handle is closed on both the success and the failure path.
                uint size = (uint)buffer.Capacity;
                if (Kernel32.QueryFullProcessImageName(hProcess, 0, buffer, ref size))
                {
                    Kernel32.CloseHandle(hProcess);
                    return Path.GetFileNameWithoutExtension(buffer.ToString());
                }
                Kernel32.CloseHandle(hProcess);
            }
            try
            {
                // processId is an int, so only digits are concatenated into the WQL query.
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("Select * From Win32_Process Where ProcessID = " + processId))
                using (ManagementObjectCollection procs = searcher.Get())
                {
                    foreach (ManagementObject proc in procs)
                    {
                        if (proc["Name"] != null)
                        {
                            try
                            {
                                string fileName = proc["Name"].ToString();
                                if (!String.IsNullOrEmpty(fileName))
                                {
                                    // A name without a dot makes LastIndexOf return -1, and
                                    // Substring then throws. The inner catch swallows that, and
                                    // the lookup moves on to the next result or the final
                                    // fallback.
                                    return fileName.Substring(0, fileName.LastIndexOf('.'));
                                }
                            }
                            catch
                            {
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
            }
            return Process.GetProcessById(processId).ProcessName;
        }

        /// <summary>
        /// Same order of lookups as GetProcessName, but returns the full image path. It returns an
        /// empty string instead of throwing when neither lookup yields a path.
        /// </summary>
        public static string GetProcessExecutablePath(int processId)
        {
            IntPtr hProcess = Kernel32.OpenProcess(AccessFlags.PROCESS_QUERY_LIMITED_INFORMATION, false, processId);
            if (hProcess != IntPtr.Zero)
            {
                StringBuilder buffer = new StringBuilder(1024);
                uint size = (uint)buffer.Capacity;
                if (Kernel32.QueryFullProcessImageName(hProcess, 0, buffer, ref size))
                {
                    Kernel32.CloseHandle(hProcess);
                    return buffer.ToString();
                }
                Kernel32.CloseHandle(hProcess);
            }
            try
            {
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("Select * From Win32_Process Where ProcessID = " + processId))
                using (ManagementObjectCollection procs = searcher.Get())
                {
                    foreach (ManagementObject proc in procs)
                    {
                        if (proc["ExecutablePath"] != null)
                        {
                            try
                            {
                                string str = proc["ExecutablePath"].ToString();
                                if (!String.IsNullOrEmpty(str))
                                {
                                    return str;
                                }
                            }
                            catch
                            {
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
            }
            return "";
        }
        /// <summary>
        /// An int role that AccRoles defines becomes its enum member name; any other int becomes
        /// its decimal text. A string role is returned as is, and null gives null. Any other boxed
        /// type makes the cast throw InvalidCastException. Because int roles and their names map to
        /// the same string, AAElementMatch can compare the two forms.
        /// </summary>
        public static string Role2String(object role)
        {
            if (role is int)
            {
                if (Enum.IsDefined(
                typeof(AccRoles), role))
                {
                    return Enum.GetName(typeof(AccRoles), role);
                }
                else
                {
                    return role.ToString();
                }
            }
            else
            {
                return (string)role;
            }
        }

        /// <summary>
        /// Reverses Role2String. Enum.TryParse accepts a member name and also decimal text, so both
        /// forms come back as an int, and any other text is returned unchanged as a string. The
        /// match is case-sensitive. A null str passes TryParse as false, and Regex.IsMatch then
        /// throws ArgumentNullException.
        /// </summary>
        public static object String2Role(string str)
        {
            AccRoles roleValue;
            if (Enum.TryParse<AccRoles>(str, out roleValue))
            {
                return (int)roleValue;
            }
            if (Regex.IsMatch(str, @"^-?\d+$"))
            {
                return int.Parse(str);
            }
            return str;
        }

        internal static int AAElementFromPointWrapper(IntPtr hWnd, int x, int y, int findMode, out Accessibility.IAccessible ppAcc, out object pChild, out int pLeft, out int pTop, out int pWidth, out int pHeight)
        {
            // A zero status is not enough on its own: the returned object must also answer
            // accLocation. A null or unresponsive object throws, which forces the fallback.
            int ret = AA.AAElementFromPointStub(hWnd, x, y, findMode, out ppAcc, out pChild, out pLeft, out pTop, out pWidth, out pHeight);
            try
            {
                int pL, pT, pW, pH;
                ppAcc.accLocation(out pL, out pT, out pW, out pH, pChild);
            }
            catch
            {
                ret = 1;
            }
            if (ret != 0)
            {
                // The fallback asks Oleacc for the object at the screen point, ignoring hWnd and
                // findMode. When it finds none, the nonzero status and the native call's out
                // values are left as they were.
                Oleacc.AccessibleObjectFromPoint(new User32.POINT(x, y), out ppAcc, out pChild);
                if (ppAcc != null)
                {
                    ppAcc.accLocation(out pLeft, out pTop, out pWidth, out pHeight, pChild);
                    ret = 0;
                }
            }
            return ret;
        }

        /// <summary>
        /// c1 is the pattern character, so '?' matches any single text character, while a '?' in
        /// the text matches only a '?' in the pattern.
        /// </summary>
        private static bool MatchChars(char c1, char c2)
        {
            return ((c1 == '?') || (c1 == c2));
        }

        /// <summary>
        /// Matches the whole of s2 against the pattern s1, where * matches any run (including an
        /// empty one) and ? matches one character. The match is case-sensitive. An empty pattern or
        /// empty text gives false, so an attribute whose value is empty never matches, even "*".
        /// </summary>
        private static bool StringWildcardMatch(string s1, string s2)
        {
            int idx1 = 0;
            int idx2 = 0;
            int wildIdx = -1;

            int buflen1;
            int buflen2;
            bool wildcardFoundSinceMatch = false;
            bool matchingContinues = true;


            if ((String.IsNullOrEmpty(s1)) || (String.IsNullOrEmpty(s2)))
            {
                return false;
            }

            // Each buffer gets one extra slot that stays '\0'. The terminator stops the
            // star-skipping loop at the end of the pattern, and the two ends are compared like
            // ordinary characters, so "ab" against "abc" fails on '\0' versus 'c'.
            char[] wpattern = new char[s1.Length + 1];
            char[] wtext = new char[s2.Length + 1];

            Array.Copy(s1.ToCharArray(), wpattern, s1.Length);
            Array.Copy(s2.ToCharArray(), wtext, s2.Length);

            buflen1 = wpattern.Length;
            buflen2 = wtext.Length;
            while ((matchingContinues) && (idx1 < buflen1) && (idx2 < buflen2))
            {
                // Consecutive stars collapse into one. wildIdx then points at the first pattern
                // character after them, which may be the terminator.
                if (wpattern[idx1] == '*')
                {
                    while (wpattern[++idx1] == '*') ;
                    wildIdx = idx1;
                    wildcardFoundSinceMatch = true;
                }

                if (wildcardFoundSinceMatch)
                {
                    // After a star, a mismatch either skips one text character (when still at
                    // wildIdx) or rewinds the pattern to wildIdx without consuming text. Trace
                    // "a*c" against "abc": a matches, the star sets wildIdx to c, c≠b skips b, c=c
                    // matches, then both terminators match, and the result is true.
                    if (!MatchChars(wpattern[idx1], wtext[idx2]))
                    {
                        if (idx1 == wildIdx)
                        {
                            ++idx2;
                        }
                        else
                        {
                            idx1 = wildIdx;
                        }
                    }
                    else
                    {
                        ++idx1;
                        ++idx2;
                    }
                }
                else
                {
                    // Before any star, a single mismatch ends the loop. The indices still advance,
                    // but they cannot both reach the end unless the match had already succeeded.
                    if (!MatchChars(wpattern[idx1], wtext[idx2]))
                    {
                        matchingContinues = false;
                    }
                    ++idx1;
                    ++idx2;
                }
            }

            // Both strings, terminators included, must be fully consumed. For "a*" against "abc",
            // the pattern's '\0' after the star skips b and c and then matches the text's '\0'.
            return ((idx1 >= buflen1) && (idx2 >= buflen2));
        }

        /// <summary>
        /// Only the keys "name" and "text" are read, mapping to the object's Name and Value. Any
        /// other key, or a read that throws, gives an empty string, which StringWildcardMatch never
        /// matches.
        /// </summary>
        private static String AAElementAttribute(SystemAccessibleObject acc, string attrName)
        {
            try
            {
                if (attrName == "name")
                {
                    return acc.Name;
                }
                else if (attrName == "text")
                {
                    return acc.Value;
                }
            }
            catch
            {
            }
            return "";
        }

        /// <summary>
        /// Both roles go through Role2String before the comparison. Every entry in attrMap must
        /// then wildcard-match its attribute, so an empty map matches on role alone.
        /// </summary>
        private static bool AAElementMatch(SystemAccessibleObject acc, object vRole, Dictionary<String, String> attrMap)
        {
            if (Role2String(acc.Role) != Role2String(vRole))
            {
                return false;
            }
            foreach (KeyValuePair<string, string> p in attrMap)
            {
                if (!StringWildcardMatch(p.Value, AAElementAttribute(acc, p.Key)))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Returns the zero-based position of the target among matches found breadth-first under
        /// the parent, or under the window object when pParent is null. It returns -1 when the
        /// target is not among the matches.
        /// </summary>
        private static int AAElementGetIndexLocal(IntPtr hWnd, Accessibility.IAccessible pParent, Accessibility.IAccessible pAcc, object vChild, object vRole, Dictionary<String, String> attrMap)
        {
            // vChild must be a boxed int, or this cast throws InvalidCastException.
            SystemAccessibleObject iAcc = new SystemAccessibleObject(pAcc, (int)vChild);
            SystemAccessibleObject pp;
            if (pParent == null)
            {
                pp = SystemAccessibleObject.FromWindow(hWnd, AccessibleObjectID.OBJID_WINDOW);
            }
            else
            {
                pp = new SystemAccessibleObject(pParent, 0);
            }
            Queue<SystemAccessibleObject> q = new Queue<SystemAccessibleObject>();
            q.Enqueue(pp);
            List<SystemAccessibleObject> hl = new List<SystemAccessibleObject>();
            // Breadth-first over children. Only entries with ChildID 0 are full objects and are
            // expanded further; simple children are matched but not descended into.
            while (q.Any())
            {
                foreach (SystemAccessibleObject acc in q.Dequeue().Children)
                {
                    if (AAElementMatch(acc, vRole, attrMap))
                    {
                        hl.Add(acc);
                        // Stops at the first match equal to the target, so hl ends with the target
                        // and its position counts every match found before it. For example,
                        // matches A, B and then the target give 2.
                        if (iAcc.QuickEquals(acc))
                        {
                            q.Clear();
                            break;
                        }
                    }
                    if (acc.ChildID == 0)
                    {
                        q.Enqueue(acc);
                    }
                }
            }
            // If the walk ends without finding the target, hl.Last() is some other match (or hl is
            // empty), and the result is -1.
            if (hl.Count > 0 && iAcc.QuickEquals(hl.Last()))
            {
                return hl.Count - 1;
            }
            return -1;
        }
        internal static int AAElementGetIdWrapper(IntPtr hWnd, Accessibility.IAccessible pParent, Accessibility.IAccessible pAcc, object vChild, int calcIndex, out object pRole, out string pAutoId, out string pName, out string pText, out int pIndex)
        {
            // Native status 0 returns the native values untouched. Any other status fills the
            // outputs from IAccessible directly and then reports success.
            int ret = AA.AAElementGetIdStub(hWnd, pParent, pAcc, vChild, calcIndex, out pRole, out pAutoId, out pName, out pText, out pIndex);
            if (ret != 0)
            {
                try
                {
                    // Each read is guarded separately. A read that throws keeps whatever the
                    // native call left in that out value, so the other values can still be filled.
                    pRole = pAcc.get_accRole(vChild);
                }
                catch
                {
                }
                // The fallback has no way to read an automation id and always reports it as empty.
                // GetControlAttrList therefore never takes its automation-id branch when this
                // fallback runs.
                pAutoId = "";
                try
                {
                    pName = pAcc.get_accName(vChild);
                }
                catch
                {
                }
                try
                {
                    pText = pAcc.get_accValue(vChild);
                }
                catch
                {
                }
                pIndex = 0;
                if (calcIndex != 0)
                {
                    // The fallback index matches on role and name only (not on value), counted
                    // under pParent or, when pParent is null, under the window object.
                    Dictionary<string, string> d = new Dictionary<string, string>();
                    if (!String.IsNullOrEmpty(pName))
                    {
                        d.Add("name", pName);
                    }
                    pIndex = AAElementGetIndexLocal(hWnd, pParent, pAcc, vChild, pRole, d);
                }
                ret = 0;
            }
            return ret;
        }

        internal static int AAElementFindByIdWrapper(IntPtr hWnd, Accessibility.IAccessible pParent, object vRole, string sAutoId, string sName, string sText, int index, out Accessibility.IAccessible ppAcc, out object pChild, out int pLeft, out int pTop, out int pWidth, out int pHeight)
        {
            // Native status 0 returns the native result. Otherwise the target is searched for
            // breadth-first by role, name and text; sAutoId plays no part in that search.
            int ret = AA.AAElementFindById1Stub(hWnd, pParent, vRole, sAutoId, sName, sText, index, out ppAcc, out pChild, out pLeft, out pTop, out pWidth, out pHeight);
            if (ret != 0)
            {
                try
                {
                    Dictionary<string, string> d = new Dictionary<string, string>();
                    if (!String.IsNullOrEmpty(sName))
                    {
                        d.Add("name", sName);
                    }
                    if (!String.IsNullOrEmpty(sText))
                    {
                        d.Add("text", sText);
                    }

                    SystemAccessibleObject iAcc;
                    if (pParent == null)
                    {
                        iAcc = SystemAccessibleObject.FromWindow(hWnd, AccessibleObjectID.OBJID_WINDOW);
                    }
                    else
                    {
                        iAcc = new SystemAccessibleObject(pParent, 0);
                    }
                    Queue<SystemAccessibleObject> q = new Queue<SystemAccessibleObject>();
                    q.Enqueue(iAcc);
                    List<SystemAccessibleObject> hl = new List<SystemAccessibleObject>();
                    while (q.Any())
                    {
                        foreach (SystemAccessibleObject acc in q.Dequeue().Children)
                        {
                            if (AAElementMatch(acc, vRole, d))
                            {
                                hl.Add(acc);
                                // index is the zero-based position wanted among the matches, so
                                // the search stops as soon as the match count reaches index + 1. A
                                // negative index is never reached; the whole tree is then walked,
                                // and the search ends as not found.
                                if (index == hl.Count - 1)
                                {
                                    q.Clear();
                                    break;
                                }
                            }
                            if (acc.ChildID == 0)
                            {
                                q.Enqueue(acc);
                            }
                        }
                    }
                    if (hl.Count > 0 && index == hl.Count - 1)
                    {
                        ppAcc = hl[hl.Count - 1].IAccessible;
                        pChild = hl[hl.Count - 1].ChildID;
                        // The location is truncated from the Rect's double values to whole pixels.
                        System.Windows.Rect r = hl[hl.Count - 1].Location;
                        pLeft = (int)r.Left;
                        pTop = (int)r.Top;
                        pWidth = (int)r.Width;
                        pHeight = (int)r.Height;
                        ret = 0;
                    }
                    else
                    {
                        // Not found: the outputs are cleared, and the nonzero native status is
                        // returned. If an exception occurs instead, the native call's outputs and
                        // status are kept.
                        ppAcc = null;
                        pChild = 0;
                        pLeft = 0;
                        pTop = 0;
                        pWidth = 0;
                        pHeight = 0;
                    }
                }
                catch
                {

                }
            }
            return ret;
        }

        internal static int AAElementAreEqualWrapper(IntPtr hWnd, Accessibility.IAccessible pAcc1, object vChild1, Accessibility.IAccessible pAcc2, object vChild2, out int pBEQ)
        {
            // The fallback compares the two references with SystemAccessibleObject.QuickEquals.
            // Both child ids must be boxed ints; a cast that throws leaves the native outputs and
            // status in place.
            int ret = AA.AAElementAreEqualStub(hWnd, pAcc1, vChild1, pAcc2, vChild2, out pBEQ);
            if (ret != 0)
            {
                try
                {
                    pBEQ = 0;
                    if (new SystemAccessibleObject(pAcc1, (int)vChild1).QuickEquals(new SystemAccessibleObject(pAcc2, (int)vChild2)))
                    {
                        pBEQ = 1;
                    }
                    ret = 0;
                }
                catch
                {
                }
            }
            return ret;
        }

        internal static int AAElementGetAllItemsWrapper(IntPtr hWnd, Accessibility.IAccessible pAcc, object vChild, out string items)
        {
            // The fallback returns the names of list items as a JSON array, for example
            // ["Red","Green"], with status 0.
            int ret = AA.AAElementGetAllItemsStub(hWnd, pAcc, vChild, out items);
            if (ret != 0)
            {
                try
                {
                    JArray ja = new JArray();
                    SystemAccessibleObject root = new SystemAccessibleObject(pAcc, (int)vChild);
                    // When the element is neither a combo box nor a list, its parent is tried
                    // instead, so an item inside the list can also be passed.
                    if (root.RoleIndex != (int)AccRoles.ROLE_SYSTEM_COMBOBOX && root.RoleIndex != (int)AccRoles.ROLE_SYSTEM_LIST)
                    {
                        root = root.Parent;
                    }
                    if (root != null && (root.RoleIndex == (int)AccRoles.ROLE_SYSTEM_COMBOBOX || root.RoleIndex == (int)AccRoles.ROLE_SYSTEM_LIST))
                    {
                        // The root's default action runs before the walk, so the items are read in
                        // whatever state that action leaves the control.
                        root.DoDefaultAction();
                        Queue<SystemAccessibleObject> q = new Queue<SystemAccessibleObject>();
                        q.Enqueue(root);
                        while (q.Any())
                        {
                            foreach (var acc in q.Dequeue().Children)
                            {
                                // Items are collected breadth-first in child order, at any depth
                                // under the root. A null name is serialized as JSON null.
                                if (acc.RoleIndex == (int)AccRoles.ROLE_SYSTEM_LISTITEM)
                                {
                                    ja.Add(acc.Name);
                                }
                                if (acc.ChildID == 0)
                                {
                                    q.Enqueue(acc);
                                }
                            }
                        }
                    }
                    // When no list or combo box root is found, the result is an empty array "[]"
                    // with status 0, not a failure.
                    items = JsonConvert.SerializeObject(ja);
                    ret = 0;
                }
                catch
                {
                }
            }
            return ret;
        }

        internal static int AAElementSelectItemsWrapper(IntPtr hWnd, Accessibility.IAccessible pAcc, object vChild, string items, int iMode)
        {
            // No managed fallback; the native status and behavior reach the caller unchanged.
            return AA.AAElementSelectItemsStub(hWnd, pAcc, vChild, items, iMode);
        }

        internal static int AAElementGetText2Wrapper(IntPtr hWnd, Accessibility.IAccessible pAcc, object vChild, out string pText2)
        {
            // No managed fallback either. pText2 is exactly what the native export wrote.
            return AA.AAElementGetText2Stub(hWnd, pAcc, vChild, out pText2);
        }

        internal static int AAElementGetIndexWrapper(IntPtr hWnd, IAccessible pParent, IAccessible pAcc, object vChild, object vRole, string sAutoId, string sName, string sText, out int pIndex)
        {
            // The fallback finds the element's index through AAElementGetIndexLocal, matching on
            // role plus optional name and text wildcards; sAutoId plays no part in it.
            // GetControlAttrList passes nulls for all three strings to get the index by role
            // alone.
            int ret = AA.AAElementGetIndexStub(hWnd, pParent, pAcc, vChild, vRole, sAutoId, sName, sText, out pIndex);
            if (ret != 0)
            {
                try
                {
                    Dictionary<string, string> d = new Dictionary<string, string>();
                    if (!String.IsNullOrEmpty(sName))
                    {
                        d.Add("name", sName);
                    }
                    if (!String.IsNullOrEmpty(sText))
                    {
                        d.Add("text", sText);
                    }
                    pIndex = AAElementGetIndexLocal(hWnd, pParent, pAcc, vChild, vRole, d);
                    ret = 0;
                }
                catch
                {
                }
            }
            return ret;
        }

        internal static string AAWindowNameWrapper(IntPtr hWnd)
        {
            string name = "";
            // The native out value replaces the initial empty string, so the result is whatever
            // the native code wrote, possibly null. IsUniqueAAName compares these results with ==.
            AA.AAWindowNameStub(hWnd, out name);
            return name;
        }

    }
}
