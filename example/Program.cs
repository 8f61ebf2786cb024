/*
 * Runs the Wrapi add-in once from the command line, outside Visual Studio. It reads the add-in's
 * assembly and class name from the Wrapi.AddIn file beside the executable, creates that class and
 * connects it to an Ide object. It then opens the sample document built for the chosen language
 * and caret, and asks the add-in whether its first registered command is enabled. If it is, it
 * runs the command and prints whatever text it left on the clipboard.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using System.Xml;
using Extensibility;
using EnvDTE;
using VisualStudio.Stubs;

namespace WrapiHost
{
    /// <summary>
    /// Does the host's part for Wrapi with the stand-in IDE: loads the add-in that Wrapi.AddIn
    /// names, opens a sample document and runs the command the add-in registered.
    /// </summary>
    static class Program
    {
        /// <summary>
        /// Clipboard calls need a single-threaded apartment and throw ThreadStateException without
        /// one.
        /// </summary>
        [STAThread]
        static int Main(string[] args)
        {
            // The second argument is optional; a missing one defaults to "field" when the document
            // is built.
            if (args.Length < 1 || Array.IndexOf(new[] { "CSharp", "VB", "VC", "MC" }, args[0]) < 0) {
                Console.Error.WriteLine("Usage: WrapiHost <CSharp|VB|VC|MC> [field|parameter|none]");
                return 1;
            }

            String folder = AppDomain.CurrentDomain.BaseDirectory;
            XmlDocument addInFile = new XmlDocument();
            addInFile.Load(Path.Combine(folder, "Wrapi.AddIn"));
            XmlNamespaceManager ns = new XmlNamespaceManager(addInFile.NameTable);
            // XPath has no default namespace, so the file's elements can only be matched through a
            // prefix bound to their namespace.
            ns.AddNamespace("x", "http://schemas.microsoft.com/AutomationExtensibility");
            String className = addInFile.SelectSingleNode("//x:Addin/x:FullClassName", ns).InnerText;
            String assembly = addInFile.SelectSingleNode("//x:Addin/x:Assembly", ns).InnerText;
            object addIn = Assembly.LoadFrom(Path.Combine(folder, assembly)).CreateInstance(className);

            Ide ide = new Ide();
            Array custom = new object[0];
            ((IDTExtensibility2)addIn).OnConnection(ide.Dte, ext_ConnectMode.ext_cm_UISetup, Ide.AddIn(className), ref custom);
            // The add-in is connected with ProgID set to its class name, and Ide names each
            // command ProgID + "." + the name the add-in gave.
            String command = new List<String>(ide.Commands.Keys)[0];

            ide.ActiveDocument = Sample.Document(args[0], args.Length > 1 ? args[1] : "field");
            IDTCommandTarget target = (IDTCommandTarget)addIn;
            vsCommandStatus status = vsCommandStatus.vsCommandStatusUnsupported;
            object text = null;
            target.QueryStatus(command, vsCommandStatusTextWanted.vsCommandStatusTextWantedNone, ref status, ref text);
            if ((status & vsCommandStatus.vsCommandStatusEnabled) == 0) {
                Console.WriteLine("The command " + command + " is not available here.");
                return 0;
            }

            // Clearing first means leftover text is never printed as if the command had copied it.
            Clipboard.Clear();
            object varIn = null, varOut = null;
            bool handled = false;
            target.Exec(command, vsCommandExecOption.vsCommandExecOptionDoDefault, ref varIn, ref varOut, ref handled);
            Console.WriteLine(Clipboard.ContainsText() ? Clipboard.GetText() : "Nothing was copied.");
            return 0;
        }
    }
}
