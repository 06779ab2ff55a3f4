/*
 * Drives Visual Studio through its automation object: it either removes a named toolbox tab or
 * rebuilds that tab with the assemblies given on the command line. Main parses the arguments, then
 * constructs Program, which fills the shared static DTE reference. It registers this object as the
 * COM message filter, runs Install or Uninstall, then calls Dispose, which closes the solution,
 * releases the DTE and unregisters the filter. While registered, the filter makes calls the busy
 * IDE rejects with "retry later" be retried instead of failing.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using EnvDTE;

namespace toolboxmgr
{
    class Program : IOleMessageFilter
    {
        #region Fields
        private const string toolboxTabName = "Fabrikam Components";
        #endregion

        #region Private Members
        [DllImport("ole32.dll")]
        static extern int CoRegisterMessageFilter(IOleMessageFilter newFilter, out IOleMessageFilter oldFilter);
        #endregion

        #region Main
        static EnvDTE.DTE designTimeEnvironment;
        [STAThread]
        static void Main(string[] args)
        {
            List<string> assemblyList = new List<string>();
            bool uninstall = false;
            try
            {
                string lcaseArg;
                foreach (string arg in args)
                {
                    lcaseArg = arg.ToLowerInvariant();
                    // The switch is matched case-insensitively and stops parsing, so files listed
                    // before it are ignored; arguments that are not existing files are silently
                    // dropped.
                    if (lcaseArg == "/uninstall") { uninstall = true; break; }
                    if (File.Exists(arg)) assemblyList.Add(arg);
                }
            }
            catch (Exception ex) { MessageBox.Show(ex.Message, "ToolBox Manager: Unable to Parse the Command Line"); return; }
            Program toolboxMgr = new Program();
            // The field stays null when the ProgID is not registered, so the program exits without
            // touching the IDE.
            if (designTimeEnvironment == null) return;
            // The filter must be registered before any DTE call so rejected calls are retried.
            toolboxMgr.Initialize();
            if (uninstall) toolboxMgr.Uninstall();
            else toolboxMgr.Install(assemblyList);
            toolboxMgr.Dispose();
            GC.Collect(); GC.WaitForPendingFinalizers();
        }
        #endregion

        #region Constructor
        public Program()
        {
            // GetTypeFromProgID returns null for an unregistered ProgID; the true argument to
            // CreateInstance allows a non-public constructor.
            Type _EnvDTEType = Type.GetTypeFromProgID("VisualStudio.DTE.8.0");
            if (_EnvDTEType != null) designTimeEnvironment = (EnvDTE.DTE)Activator.CreateInstance(_EnvDTEType, true);
        }
        #endregion

        #region Destructor
        /// <summary>
        /// Dispose suppresses finalization first, so after Main's explicit Dispose this does not
        /// run again.
        /// </summary>
        ~Program() { this.Dispose(); }
        #endregion

        #region Public Methods
        public void Install(List<string> assemblyList)
        {
            // An empty list, for example when no argument names an existing file, only shows a
            // message.
            if (assemblyList.Count == 0) { MessageBox.Show("No assemblies to install.", "ToolBox Manager: Failed to add toolbox items."); return; }
            try
            {
                // The name of a new temp file, such as tmpXXXX, is reused as the project name and
                // as the folder under %TEMP%. The empty file itself is deleted.
                string newFileName = System.IO.Path.GetFileNameWithoutExtension(System.IO.Path.GetTempFileName());
                string tmpLocation = string.Format(@"{0}{1}", System.IO.Path.GetTempPath(), newFileName);
                // GetTempFileName returns a path like temp\tmpAB12.tmp, so tmpLocation plus ".tmp"
                // is exactly that created file.
                File.Delete(tmpLocation + ".tmp");

                EnvDTE80.Solution2 soln = designTimeEnvironment.Solution as EnvDTE80.Solution2;
                string tmpltName = soln.GetProjectTemplate("WindowsApplication.zip", "CSharp");
                // Passing false for the exclusive flag adds the project to the current solution
                // instead of replacing it.
                soln.AddFromTemplate(tmpltName, tmpLocation, newFileName, false);

                Window tbx = designTimeEnvironment.Windows.Item(Constants.vsWindowKindToolbox);
                ToolBox tbxObj = (ToolBox)tbx.Object;

                // Removing an existing tab first makes a rerun replace the tab rather than add a
                // duplicate; the break stops at the first match.
                foreach (ToolBoxTab tab in tbxObj.ToolBoxTabs) { if (tab.Name == toolboxTabName) { tab.Activate(); tab.Delete(); break; } }

                ToolBoxTab newTab = tbxObj.ToolBoxTabs.Add(toolboxTabName);
                newTab.Activate();
                // Each path is added under the tab's name in the .NET component format.
                foreach (string assembly in assemblyList) newTab.ToolBoxItems.Add(toolboxTabName, assembly, vsToolBoxItemFormat.vsToolBoxItemFormatDotNETComponent);
            }
            catch (Exception ex) { MessageBox.Show(ex.Message, "ToolBox Manager: Failed to add toolbox items."); }
        }

        public void Uninstall()
        {
            try
            {
                Window tbx = designTimeEnvironment.Windows.Item(Constants.vsWindowKindToolbox);
                ToolBox tbxObj = (ToolBox)tbx.Object;

                foreach (ToolBoxTab tab in tbxObj.ToolBoxTabs) { if (tab.Name == toolboxTabName) { tab.Activate(); tab.Delete(); break; } }
            }
            catch (Exception ex) { MessageBox.Show(ex.Message, "ToolBox Manager: Failed to remove toolbox items."); }
        }

        public void Initialize() { IOleMessageFilter oldFilter; CoRegisterMessageFilter(this, out oldFilter); }
        public void Dispose()
        {
            try
            {
                GC.SuppressFinalize(this);
                // Closes without saving; any exception here or below, such as a null DTE on the
                // finalizer path, is swallowed.
                designTimeEnvironment.Solution.Close(false);
                Marshal.ReleaseComObject(designTimeEnvironment);
                // Passing null removes this object as the filter.
                IOleMessageFilter oldFilter; CoRegisterMessageFilter(null, out oldFilter);
            }
            catch { }
        }
        #endregion

        #region IOleMessageFilter
        public int HandleInComingCall(int dwCallType, IntPtr hTaskCaller, int dwTickCount, IntPtr lpInterfaceInfo) { return 0; /*SERVERCALL_ISHANDLED;*/ }
        /// <summary>
        /// For a retry-later rejection, 50 asks COM to retry after 50 ms; -1 cancels any other
        /// rejected call.
        /// </summary>
        public int RetryRejectedCall(IntPtr hTaskCallee, int dwTickCount, int dwRejectType) { if (dwRejectType == 2 /*SERVERCALL_RETRYLATER*/) return 50; return -1; }
        public int MessagePending(IntPtr hTaskCallee, int dwTickCount, int dwPendingType) { return 2; /*PENDINGMSG_WAITDEFPROCESS*/ }
        #endregion
    }

    /// <summary>
    /// Managed form of the COM message filter interface; PreserveSig returns the ints directly
    /// instead of mapping them to HRESULT exceptions.
    /// </summary>
    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("00000016-0000-0000-C000-000000000046")]
    interface IOleMessageFilter
    {
        [MethodImpl(MethodImplOptions.PreserveSig)] int HandleInComingCall(int dwCallType, IntPtr hTaskCaller, int dwTickCount, IntPtr lpInterfaceInfo);
        [MethodImpl(MethodImplOptions.PreserveSig)] int RetryRejectedCall(IntPtr hTaskCallee, int dwTickCount, int dwRejectType);
        [MethodImpl(MethodImplOptions.PreserveSig)] int MessagePending(IntPtr hTaskCallee, int dwTickCount, int dwPendingType);
    }
}
