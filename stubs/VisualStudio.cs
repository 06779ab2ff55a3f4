// A stand-in for Visual Studio's automation object (EnvDTE.DTE), which needs Windows and COM.
// It holds a solution and a toolbox in memory and answers only the members that Program.cs calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using Members = System.Collections.Generic.Dictionary<string, System.Func<object[], object>>;

namespace toolboxmgr.Tests
{
    class VisualStudio
    {
        public class Tab { public string Name; public List<string> Items = new List<string>(); public EnvDTE.ToolBoxTab Object; }

        public readonly List<Tab> Tabs = new List<Tab>();
        public Tab ActiveTab;
        /// <summary>The solution's projects, by name, with their destination folders.</summary>
        public readonly Dictionary<string, string> Projects = new Dictionary<string, string>();
        /// <summary>Whether the solution was saved when it was closed; null while it is open.</summary>
        public bool? Saved;
        public readonly EnvDTE.DTE DTE;

        public VisualStudio()
        {
            var solution = Automation.Of<EnvDTE80.Solution2>(new Members
            {
                ["GetProjectTemplate"] = a => Path.Combine((string)a[1], (string)a[0]),
                ["AddFromTemplate"] = a => { Projects.Add((string)a[2], (string)a[1]); return null; },
                ["Close"] = a => { Projects.Clear(); Saved = (bool)a[0]; return null; },
            });
            var tabs = Automation.Of<EnvDTE.ToolBoxTabs>(new Members
            {
                ["GetEnumerator"] = a => Tabs.ConvertAll(tab => tab.Object).GetEnumerator(),
                ["Add"] = a => AddTab((string)a[0]).Object,
            });
            var toolbox = Automation.Of<EnvDTE.ToolBox>(new Members { ["get_ToolBoxTabs"] = a => tabs });
            var window = Automation.Of<EnvDTE.Window>(new Members { ["get_Object"] = a => toolbox });
            var windows = Automation.Of<EnvDTE.Windows>(new Members
            {
                ["Item"] = a => (string)a[0] == EnvDTE.Constants.vsWindowKindToolbox ? window : throw new ArgumentException("No window of kind " + a[0]),
            });
            DTE = Automation.Of<EnvDTE.DTE>(new Members { ["get_Solution"] = a => solution, ["get_Windows"] = a => windows });
        }

        public Tab AddTab(string name)
        {
            var tab = new Tab { Name = name };
            var items = Automation.Of<EnvDTE.ToolBoxItems>(new Members
            {
                // With the .NET component format the data is an assembly's path; a file that is no assembly throws.
                ["Add"] = a => { tab.Items.Add(AssemblyName.GetAssemblyName((string)a[1]).Name); return null; },
            });
            tab.Object = Automation.Of<EnvDTE.ToolBoxTab>(new Members
            {
                ["get_Name"] = a => tab.Name,
                ["Activate"] = a => { ActiveTab = tab; return null; },
                ["Delete"] = a => { Tabs.Remove(tab); return null; },
                ["get_ToolBoxItems"] = a => items,
            });
            Tabs.Add(tab);
            return tab;
        }

        /// <summary>One automation object: each call through its interface is answered from a table of members.</summary>
        class Automation : RealProxy, IRemotingTypeInfo
        {
            readonly Members members;
            Automation(Type type, Members members) : base(type) { this.members = members; }
            public static T Of<T>(Members members) { return (T)new Automation(typeof(T), members).GetTransparentProxy(); }

            public override IMessage Invoke(IMessage message)
            {
                var call = (IMethodCallMessage)message;
                try { return new ReturnMessage(members[call.MethodName](call.Args), null, 0, call.LogicalCallContext, call); }
                catch (Exception ex) { return new ReturnMessage(ex, call); }
            }

            public string TypeName { get; set; }
            public bool CanCastTo(Type fromType, object o) { return true; }
        }
    }
}
