using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Windows.Forms;
using Xunit;

namespace toolboxmgr.Tests
{
    public class ProgramTests
    {
        const string TabName = "Fabrikam Components";
        const string FailedCaption = "ToolBox Manager: Failed to add toolbox items.";

        // Does the part of COM activation that Mono lacks: the stand-in becomes the program's IDE.
        static Program Start(VisualStudio ide)
        {
            typeof(Program).GetField("designTimeEnvironment", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, ide.DTE);
            return (Program)FormatterServices.GetUninitializedObject(typeof(Program));
        }

        // Runs a job and returns the caption of the message box it shows, closing the box; null when none shows.
        static string MessageBoxCaption(Action job)
        {
            string caption = null;
            var timer = new Timer { Interval = 100 };
            // A WinForms timer ticks only while a message loop runs, such as a modal box's own
            // loop, so the box is found and closed while job is still blocked.
            timer.Tick += (sender, e) => { if (Application.OpenForms.Count > 0) { caption = Application.OpenForms[0].Text; Application.OpenForms[0].Close(); } };
            timer.Start();
            job();
            timer.Stop();
            return caption;
        }

        [Fact]
        public void MessageFilterRetriesOnlyBusyRejections()
        {
            var program = Start(new VisualStudio());
            // Per COM's IMessageFilter, reject type 2 is "retry later" and gets a 50 ms retry,
            // while type 1, a plain rejection, gets -1 to cancel.
            Assert.Equal(50, program.RetryRejectedCall(IntPtr.Zero, 0, 2));
            Assert.Equal(-1, program.RetryRejectedCall(IntPtr.Zero, 0, 1));
            Assert.Equal(0, program.HandleInComingCall(0, IntPtr.Zero, 0, IntPtr.Zero));
            Assert.Equal(2, program.MessagePending(IntPtr.Zero, 0, 0));
            program.Dispose();
        }

        [Fact]
        public void InstallWithoutAssembliesShowsFailureAndLeavesTheIde()
        {
            var ide = new VisualStudio();
            var program = Start(ide);
            Assert.Equal(FailedCaption, MessageBoxCaption(() => program.Install(new List<string>())));
            Assert.Empty(ide.Projects);
            Assert.Empty(ide.Tabs);
            program.Dispose();
        }

        [Fact]
        public void InstallReplacesTheTabWithTheAssemblies()
        {
            var ide = new VisualStudio();
            ide.AddTab(TabName).Items.Add("Old");
            var other = ide.AddTab("Other");
            var program = Start(ide);
            var assemblies = new List<string> { typeof(Program).Assembly.Location, typeof(Assert).Assembly.Location };

            Assert.Null(MessageBoxCaption(() => program.Install(assemblies)));

            var tab = ide.Tabs.Single(t => t.Name == TabName);
            // Other stays first and the named tab comes after it, so the old tab was deleted and a
            // new one added rather than reused.
            Assert.Equal(new[] { other, tab }, ide.Tabs);
            Assert.Same(tab, ide.ActiveTab);
            // Item names come from the stub reading each file's assembly name, in the order
            // passed.
            Assert.Equal(new[] { "toolboxmgr", "xunit.assert" }, tab.Items);
            var project = ide.Projects.Single();
            // The stub records each project under its name, with its destination folder as the
            // value.
            Assert.Equal(Path.GetTempPath() + project.Key, project.Value);
            Assert.False(File.Exists(project.Value + ".tmp"));
            program.Dispose();
            Assert.Empty(ide.Projects);
            Assert.False(ide.Saved);
        }

        [Fact]
        public void InstallOfAFileThatIsNoAssemblyShowsFailure()
        {
            var ide = new VisualStudio();
            var program = Start(ide);
            // GetTempFileName yields an empty file, which the stub's item Add rejects by throwing,
            // yet the tab itself is still created.
            Assert.Equal(FailedCaption, MessageBoxCaption(() => program.Install(new List<string> { Path.GetTempFileName() })));
            Assert.Empty(ide.Tabs.Single(t => t.Name == TabName).Items);
            program.Dispose();
        }

        [Fact]
        public void UninstallRemovesOnlyTheTab()
        {
            var ide = new VisualStudio();
            ide.AddTab(TabName);
            var other = ide.AddTab("Other");
            var program = Start(ide);
            program.Uninstall();
            Assert.Equal(new[] { other }, ide.Tabs);
            program.Dispose();
        }
    }
}
