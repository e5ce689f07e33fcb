// Stand-in for Revit.exe, written for this project: it does the host's part and no more. It reads a .addin manifest,
// loads the add-in it names, calls OnStartup with the stand-in UIControlledApplication, prints the ribbon the add-in
// built, and for each --click runs that button's command from its assembly with a stand-in document.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Evdefen.Stubs
{
    /// <summary>
    /// Loads only the first AddIn entry whose Type is Application and ignores any other entries,
    /// unlike Revit, which loads every AddIn the manifest lists, Command entries included.
    /// </summary>
    internal static class RevitHost
    {
        private static int Main(string[] args)
        {
            if (args.Length == 0 || !File.Exists(args[0]))
            {
                Console.Error.WriteLine("usage: RevitHost <manifest.addin> [--click <ButtonId> ...]");
                return 2;
            }
            var manifest = Path.GetFullPath(args[0]);
            var addin = XDocument.Load(manifest).Descendants("AddIn").First(a => (string)a.Attribute("Type") == "Application");
            var assemblyPath = Resolve(Path.GetDirectoryName(manifest), (string)addin.Element("Assembly"));
            var className = ((string)addin.Element("FullClassName")).Trim();
            var folder = Path.GetDirectoryName(assemblyPath);
            AppDomain.CurrentDomain.AssemblyResolve += (sender, e) =>
            {
                var candidate = Path.Combine(folder, new AssemblyName(e.Name).Name + ".dll");
                return File.Exists(candidate) ? Assembly.LoadFrom(candidate) : null;
            };

            var document = new Document { Title = "RevitHost" };
            var uiApplication = new UIApplication(document);
            var controlled = new UIControlledApplication(uiApplication) { ControlledApplication = new ControlledApplication() };
            Console.WriteLine("Loading " + className + " from " + assemblyPath);
            IExternalApplication application = null;
            try
            {
                application = (IExternalApplication)Assembly.LoadFrom(assemblyPath).CreateInstance(className);
                Console.WriteLine("OnStartup: " + application.OnStartup(controlled));
                controlled.ControlledApplication.RaiseApplicationInitialized();
            }
            catch (Exception ex)
            {
                Console.WriteLine("OnStartup stopped: " + Describe(ex));
            }
            controlled.Ribbon.Write(Console.Out);

            for (var i = 1; i < args.Length - 1; i++)
            {
                if (args[i] != "--click") continue;
                Click(controlled, uiApplication, args[++i]);
            }

            if (application != null)
            {
                try
                {
                    Console.WriteLine("OnShutdown: " + application.OnShutdown(controlled));
                }
                catch (Exception ex)
                {
                    Console.WriteLine("OnShutdown stopped: " + Describe(ex));
                }
            }
            return 0;
        }

        private static void Click(UIControlledApplication controlled, UIApplication uiApplication, string buttonId)
        {
            var item = controlled.Ribbon.Find(buttonId);
            if (item == null || item.ClassName == null)
            {
                Console.WriteLine(buttonId + ": no such button");
                return;
            }
            try
            {
                controlled.Ribbon.Activate(item);
                var command = (IExternalCommand)Assembly.LoadFrom(item.AssemblyName).CreateInstance(item.ClassName);
                var message = string.Empty;
                var result = command.Execute(new ExternalCommandData(uiApplication), ref message, new ElementSet());
                Console.WriteLine(buttonId + ": " + result + (string.IsNullOrEmpty(message) ? "" : " (" + message + ")"));
            }
            catch (Exception ex)
            {
                Console.WriteLine(buttonId + " stopped: " + Describe(ex));
            }
        }

        /// <summary>A manifest names its assembly relative to itself, with Windows separators.</summary>
        private static string Resolve(string manifestFolder, string path)
        {
            path = path.Trim().Replace('\\', Path.DirectorySeparatorChar);
            return Path.GetFullPath(Path.IsPathRooted(path) ? path : Path.Combine(manifestFolder, path));
        }

        private static string Describe(Exception ex)
        {
            while (ex is TargetInvocationException && ex.InnerException != null) ex = ex.InnerException;
            return ex.GetType().FullName + ": " + ex.Message;
        }
    }
}
