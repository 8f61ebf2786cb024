/*
 * Turns the variable or parameter under the editor caret into wrapper members that forward to it,
 * as a Visual Studio add-in command. OnConnection puts the command on the code window's context
 * menu, QueryStatus enables it only when the caret sits on a variable or parameter, and Exec does
 * the work. Exec walks the variable's type, its bases and its implemented interfaces through the
 * Fill methods into a dictionary keyed by member signature, and loads that into the FuncSelector
 * tree. After an OK it reads back the checked nodes and passes them to the C#, Visual Basic or C++
 * generator, whose text goes to the clipboard. The fields set by Exec (_CurrentLanguage,
 * _TypeSeparator, _Types, _Form) are shared by all the helpers, so the helpers only work within an
 * Exec run.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text;
using Extensibility;
using EnvDTE;
using EnvDTE80;
using Microsoft.VisualStudio.CommandBars;
using System.Windows.Forms;
using System.Runtime.InteropServices;

namespace Wrapi
{
    /// <summary>The object for implementing an Add-in.</summary>
    /// <seealso class='IDTExtensibility2' />
	public partial class Connect : IDTExtensibility2, IDTCommandTarget
	{
        /// <summary>
        /// Source language of the file being wrapped, picked in Exec from the file code model's
        /// language GUID. FillFunctions reads it to recognize constructors and finalizers, and Exec
        /// reads it to choose the default for SurroundWithRegion.
        /// </summary>
        public enum Language : ushort {
            CSharp,
            MC,
            VB,
            VC
        }

        
        #region Private Variables

        /// <summary>
        /// Host automation root, kept from OnConnection. QueryStatus and Exec use it to reach the
        /// active document, and setup uses it to reach the command and command bar collections.
        /// </summary>
        private DTE2 _ApplicationObject;
        /// <summary>
        /// Add-in instance passed to AddNamedCommand2 so that the created command belongs to this
        /// add-in.
        /// </summary>
        private AddIn _AddInInstance;
        /// <summary>
        /// Set near the start of each Exec that finds an element. If the file's language GUID
        /// matches none of the four cases, the value from the previous run stays.
        /// </summary>
        private Language _CurrentLanguage;
        /// <summary>
        /// Text between a type name and a member name in a code element's FullName: "." for C# and
        /// Visual Basic, "::" for both C++ kinds. LoadToTreeNodes and every generator cut FullName
        /// at its last occurrence to get the declaring type, so "N.List.Add" gives "N.List".
        /// </summary>
        private String _TypeSeparator;

        /// <summary>
        /// FullNames of variables whose wrappers have been copied to the clipboard. Nothing is ever
        /// removed, so the list spans every command run in the session. In C++ an entry turns off
        /// the default banner the next time that variable is wrapped.
        /// </summary>
        private List<String> _Variables;
        /// <summary>
        /// Every type element visited by FillTypeFunctions in the current scan, keyed by FullName.
        /// It is cleared before each scan, and LoadToTreeNodes reads it to pick the icon of a group
        /// node.
        /// </summary>
        private Dictionary<String, CodeElement> _Types;

        /// <summary>
        /// Selection dialog, created on the first Exec and reused afterwards. Its counters, items
        /// and prefix are reset at the start of each Exec, while PrefixList keeps growing.
        /// </summary>
        private FuncSelector _Form;
        #endregion

        /// <summary>Implements the constructor for the Add-in object. Place your initialization code within this method.</summary>
		public Connect()
		{
            // Both collections live as long as the add-in object. _Variables accumulates across
            // commands, while _Types is cleared at the start of each scan.
            _Variables = new List<String>();
            _Types = new Dictionary<String, CodeElement>();
		}

        #region IDTExtensibility2 Members
        /// <summary>Implements the OnConnection method of the IDTExtensibility2 interface. Receives notification that the Add-in is being loaded.</summary>
        /// <param term='application'>Root object of the host application.</param>
        /// <param term='connectMode'>Describes how the Add-in is being loaded.</param>
        /// <param term='addInInst'>Object representing this Add-in.</param>
        /// <param term='custom'>Array of parameters that are host application specific.</param>
        /// <seealso class='IDTExtensibility2' />
        public void OnConnection(object application, ext_ConnectMode connectMode, object addInInst, ref System.Array custom)
        {
            // The host passes itself and the add-in object as plain objects. The casts assume the
            // DTE2 and AddIn interfaces, and both fields are used later by QueryStatus and Exec.
            _ApplicationObject = (DTE2)application;
            _AddInInstance = (AddIn)addInInst;
            // The host names the command after the add-in's ProgID, "Wrapi.Connect.Wrapi", and
            // puts it on the editor's context menu so a right-click on a variable reaches it.
            if(connectMode == ext_ConnectMode.ext_cm_UISetup) {
                // The API takes the context list by reference, so an empty array is built for it.
                object[] contextGUIDS = new object[] { };
                Commands2 commands = (Commands2)_ApplicationObject.Commands;
                try {
                    // The command is created as supported and enabled, styled as a button with
                    // picture and text. QueryStatus later decides whether it is enabled at a given
                    // caret position.
                    Command command = commands.AddNamedCommand2(_AddInInstance, "Wrapi", "Wrapi", "Creates wrappers for the members of the variable's type", true, 59, ref contextGUIDS,
                        (int)vsCommandStatus.vsCommandStatusSupported + (int)vsCommandStatus.vsCommandStatusEnabled, (int)vsCommandStyle.vsCommandStylePictAndText, vsCommandControlType.vsCommandControlTypeButton);
                    // Position 1 puts the control at the top of the "Code Window" command bar, the
                    // editor's right-click menu.
                    command.AddControl(((CommandBars)_ApplicationObject.CommandBars)["Code Window"], 1);
                } catch(ArgumentException) {
                    // The command already exists from an earlier setup.
                }
            }
        }

        /// <summary>Implements the OnDisconnection method of the IDTExtensibility2 interface. Receives notification that the Add-in is being unloaded.</summary>
        /// <param term='disconnectMode'>Describes how the Add-in is being unloaded.</param>
        /// <param term='custom'>Array of parameters that are host application specific.</param>
        /// <seealso class='IDTExtensibility2' />
        public void OnDisconnection(ext_DisconnectMode disconnectMode, ref System.Array custom)
        {
        }

        /// <summary>Implements the OnAddInsUpdate method of the IDTExtensibility2 interface. Receives notification when the collection of Add-ins has changed.</summary>
        /// <param term='custom'>Array of parameters that are host application specific.</param>
        /// <seealso class='IDTExtensibility2' />		
        public void OnAddInsUpdate(ref System.Array custom)
        {
        }

        /// <summary>Implements the OnStartupComplete method of the IDTExtensibility2 interface. Receives notification that the host application has completed loading.</summary>
        /// <param term='custom'>Array of parameters that are host application specific.</param>
        /// <seealso class='IDTExtensibility2' />
        public void OnStartupComplete(ref System.Array custom)
        {
        }

        /// <summary>Implements the OnBeginShutdown method of the IDTExtensibility2 interface. Receives notification that the host application is being unloaded.</summary>
        /// <param term='custom'>Array of parameters that are host application specific.</param>
        /// <seealso class='IDTExtensibility2' />
        public void OnBeginShutdown(ref System.Array custom)
        {
        }
        #endregion
        
        #region IDTCommandTarget Members

        /// <summary>Implements the QueryStatus method of the IDTCommandTarget interface. This is called when the command's availability is updated</summary>
        /// <param term='commandName'>The name of the command to determine state for.</param>
        /// <param term='neededText'>Text that is needed for the command.</param>
        /// <param term='status'>The state of the command in the user interface.</param>
        /// <param term='commandText'>Text requested by the neededText parameter.</param>
        /// <seealso class='Exec' />
        public void QueryStatus(string commandName, vsCommandStatusTextWanted neededText, ref vsCommandStatus status, ref object commandText)
        {
            // Availability depends only on the caret point, not on the selection span. The lookup
            // is the same variable-then-parameter sequence that Exec uses, so with the same
            // document and caret, the command is enabled exactly when Exec would find an element.
            Document doc = _ApplicationObject.ActiveDocument;
            TextSelection txtSel = null;
            TextPoint txtPt = null;

            // Only plain status requests are answered here. For text requests, the status argument
            // stays as the host passed it.
            if (neededText == vsCommandStatusTextWanted.vsCommandStatusTextWantedNone) {
                if (commandName == "Wrapi.Connect.Wrapi") {
                    // Status is first set to supported only, so the command shows in the menu but
                    // stays disabled unless an element is found below.
                    status = vsCommandStatus.vsCommandStatusSupported;

                    if (doc != null) {
                        txtSel = (TextSelection)doc.Selection;
                        // ActivePoint is the end of the selection where the caret sits. A
                        // selection that spans several members is still judged by that single
                        // point.
                        if ((txtSel != null) && (txtPt = txtSel.ActivePoint) != null) {

                            CodeElement element = null;

                            try {
                                // A miss by the lookup, and a document with no project item or
                                // code model, both surface as exceptions. The nested catches turn
                                // a failure for a variable into a try for a parameter, and a
                                // second failure into a null element.
                                element = doc.ProjectItem.FileCodeModel.CodeElementFromPoint(txtPt, vsCMElement.vsCMElementVariable);
                            } catch {
                                try {
                                    element = doc.ProjectItem.FileCodeModel.CodeElementFromPoint(txtPt, vsCMElement.vsCMElementParameter);
                                } catch {
                                    element = null;
                                }
                            }

                            if (element != null) {
                                // Enabled is OR-ed onto Supported. This bit is the only difference
                                // between a variable under the caret and anything else.
                                status |= vsCommandStatus.vsCommandStatusEnabled;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>Implements the Exec method of the IDTCommandTarget interface. This is called when the command is invoked.</summary>
        /// <param term='commandName'>The name of the command to execute.</param>
        /// <param term='executeOption'>Describes how the command should be run.</param>
        /// <param term='varIn'>Parameters passed from the caller to the command handler.</param>
        /// <param term='varOut'>Parameters passed from the command handler to the caller.</param>
        /// <param term='handled'>Informs the caller if the command was handled or not.</param>
        /// <seealso class='Exec' />
        public void Exec(string commandName, vsCommandExecOption executeOption, ref object varIn, ref object varOut, ref bool handled)
        {
            // handled stays false for other command names and for non-default execution options,
            // so the host can pass those on.
            handled = false;
            if(executeOption == vsCommandExecOption.vsCommandExecOptionDoDefault)
            {
                if(commandName == "Wrapi.Connect.Wrapi")
                {
                    handled = true;
                    // The element lookup repeats QueryStatus step by step. If it fails here, Exec
                    // returns with handled set to true and does nothing else.
                    Document doc = _ApplicationObject.ActiveDocument;
                    TextSelection txtSel = null;
                    TextPoint txtPt = null;

                    if (doc != null) {
                        txtSel = (TextSelection)doc.Selection;
                        if ((txtSel != null) && (txtPt = txtSel.ActivePoint) != null) {

                            CodeElement element = null;

                            try {
                                element = doc.ProjectItem.FileCodeModel.CodeElementFromPoint(txtPt, vsCMElement.vsCMElementVariable);
                            } catch {
                                try {
                                    element = doc.ProjectItem.FileCodeModel.CodeElementFromPoint(txtPt, vsCMElement.vsCMElementParameter);
                                } catch {
                                    element = null;
                                }
                            }

                            if (element != null) {

                                // The language GUID sets both the language that FillFunctions uses
                                // for its constructor tests and the separator that LoadToTreeNodes
                                // uses to split FullName. Both must be set before the scan and the
                                // tree load below.
                                switch (doc.ProjectItem.FileCodeModel.Language) {
                                    case "{B5E9BD34-6D3E-4B5D-925E-8A43B79820B4}":        // CSharp
                                        _CurrentLanguage = Language.CSharp;
                                        _TypeSeparator = ".";
                                        break;
                                    case "{B5E9BD36-6D3E-4B5D-925E-8A43B79820B4}":        // Managed C++
                                        _CurrentLanguage = Language.MC;
                                        _TypeSeparator = "::";
                                        break;
                                    case "{B5E9BD33-6D3E-4B5D-925E-8A43B79820B4}":        // Visual Basic
                                        _CurrentLanguage = Language.VB;
                                        _TypeSeparator = ".";
                                        break;
                                    case "{B5E9BD32-6D3E-4B5D-925E-8A43B79820B4}":        // C++
                                        _CurrentLanguage = Language.VC;
                                        _TypeSeparator = "::";
                                        break;
                                }

                                // The dialog is built once and kept hidden. Later runs reuse the
                                // same instance, which is why every per-run property is reset just
                                // below before use.
                                if (_Form == null) {
                                    _Form = new FuncSelector();
                                    _Form.Visible = false;
                                }

                                // The counters are zeroed because the Fill methods and
                                // LoadToTreeNodes only increment them. Without this reset, totals
                                // from the previous variable would carry over into this one.
                                _Form.Items.Clear();
                                _Form.Header = "Wrappings for \"" + element.Name + "\"";
                                _Form.VariableType = null;
                                _Form.TotalCount = 0;
                                _Form.PublicsCount = 0;
                                _Form.SelectedCount = 0;
                                _Form.BasesCount = 0;
                                _Form.InterfacesCount = 0;

                                // Default for the surrounding region or banner. For C#, Visual
                                // Basic and managed C++ it is on every time. For C++ it is on only
                                // while this variable's FullName has not yet been wrapped, so
                                // wrapping the same C++ member twice gives the banner on the first
                                // pass only.
                                _Form.SurroundWithRegion = (!_Variables.Contains(element.FullName) || _CurrentLanguage != Language.VC);

                                // The prefix is cleared for each run, and the variable's short
                                // name is offered in PrefixList. A name is added only once, so
                                // repeated runs on one variable do not duplicate it.
                                _Form.Prefix = "";
                                if(!_Form.PrefixList.Contains(element.Name)) {
                                    _Form.PrefixList.Add(element.Name);
                                }

                                // funcs maps a scan key to a member element: "Name@type1,type2"
                                // for methods, and the bare name for properties and events. The
                                // same keys become the tree node keys and come back from
                                // LoadFromTreeNodes.
                                Dictionary<String, CodeElement> funcs = new Dictionary<string, CodeElement>();
                                // A parameter does not support CodeVariable, so its type is read
                                // through CodeParameter.
                                CodeTypeRef varType = (element.Kind == vsCMElement.vsCMElementParameter) ? ((CodeParameter)element).Type : ((CodeVariable)element).Type;
      
                                // _Types must be emptied before the scan because FillTypeFunctions
                                // only adds to it, and LoadToTreeNodes reads it for the icons of
                                // this run.
                                _Types.Clear();
                                // When the declared type has no code type of its own, the element
                                // type's code type is used instead. For example, a Foo[] or Foo*
                                // variable is scanned as Foo.
                                CodeType ct = varType.CodeType;
                                if (ct == null) {
                                    ct = varType.ElementType.CodeType;
                                }
                                // A null ct makes FillTypeFunctions return at once, leaving funcs
                                // empty and the dialog showing no members.
                                FillTypeFunctions(funcs, (CodeElement)ct);

                                // A typedef or a primitive pointer has no code type, so its
                                // type is shown as written.
                                _Form.VariableType = (ct != null) ? ct.Name : varType.AsString;
                                    
                                // TotalCount is taken from funcs before the tree is built.
                                // PublicsCount is raised inside LoadToTreeNodes, once for each
                                // public member.
                                _Form.TotalCount = funcs.Count;
                                    
                                // Members are placed under one node per declaring type. Expanding
                                // everything afterwards shows all members without the user opening
                                // each group node.
                                LoadToTreeNodes(funcs, _Form.Items);
                                _Form.FunctionsBox.ExpandAll();

                                // Code is produced only when the dialog returns OK. Any other
                                // result leaves the clipboard and _Variables untouched.
                                if (_Form.ShowDialog() == DialogResult.OK) {
                                    // The scan result is discarded. Only the nodes checked in the
                                    // dialog, keyed by their scan keys, go to the generator.
                                    funcs.Clear();

                                    LoadFromTreeNodes(funcs, _Form.Items);

                                    // A fresh builder is made for each run. The generators only
                                    // append to it and never clear it.
                                    StringBuilder code = new StringBuilder();

                                    // The separator is set again next to each generator so that
                                    // the generator's FullName splitting matches its language.
                                    // Managed C++ goes through the C++ generator, which also needs
                                    // the variable's type reference to choose between "->" and
                                    // ".".
                                    switch (doc.ProjectItem.FileCodeModel.Language) {
                                        case "{B5E9BD34-6D3E-4B5D-925E-8A43B79820B4}":        // CSharp
                                            _TypeSeparator = ".";
                                            CreateCodeCSharp(funcs, code, element);
                                            break;
                                        case "{B5E9BD36-6D3E-4B5D-925E-8A43B79820B4}":        // Managed C++
                                            _TypeSeparator = "::";
                                            CreateCodeMC(funcs, code, element, varType);
                                            break;
                                        case "{B5E9BD33-6D3E-4B5D-925E-8A43B79820B4}":        // Visual Basic
                                            _TypeSeparator = ".";
                                            CreateCodeVB(funcs, code, element);
                                            break;
                                        case "{B5E9BD32-6D3E-4B5D-925E-8A43B79820B4}":        // C++
                                            _TypeSeparator = "::";
                                            CreateCodeVC(funcs, code, element, varType);
                                            break;
                                    }


                                    // The clipboard is written only when a generator produced
                                    // text. A file language outside the four cases, or an empty
                                    // selection with the region turned off, leaves the clipboard
                                    // unchanged.
                                    if (code != null && code.Length > 0) {
                                        Clipboard.SetText(code.ToString(), TextDataFormat.UnicodeText);

                                        // The variable is remembered only after its code is
                                        // copied, so the C++ banner default at the top of Exec
                                        // turns off on the next run for this variable.
                                        if (!_Variables.Contains(element.FullName)) {
                                            _Variables.Add(element.FullName);
                                        }
                                    }
                                }

                            }
                        }
                    }
                }
            }
        }
        #endregion

        /// <summary>
        /// Records the type in _Types and hands it to the member walker for its kind. Kinds other
        /// than class, interface and struct are recorded but add no members. Each walker comes back
        /// here for base types, so the whole base chain is visited.
        /// </summary>
        private void FillTypeFunctions(Dictionary<String, CodeElement> funcs, CodeElement elm) {
            if (elm == null) {                    // in case variable is derived from some typedef
                return;
            }

            // A type reached twice, for example through two bases, is stored once, but the member
            // walk below still runs again for it. The duplicate members are then dropped by the
            // key checks in FillFunctions.
            if (!_Types.ContainsKey(elm.FullName)) {
                _Types.Add(elm.FullName, elm);
            }

            switch (elm.Kind) {
                case vsCMElement.vsCMElementClass:
                    FillClassFunctions(funcs, (CodeClass)elm);
                    break;
                case vsCMElement.vsCMElementInterface:
                    FillInterfaceFunctions(funcs, (CodeInterface)elm);
                    break;
                case vsCMElement.vsCMElementStruct:
                    FillStructFunctions(funcs, (CodeStruct)elm);
                    break;
            }
        }

        /// <summary>
        /// Members are walked before bases, so when a derived type and a base declare the same
        /// signature, the derived element claims the key in funcs. Bases go back through
        /// FillTypeFunctions and add one to BasesCount for each edge walked. Implemented interfaces
        /// bypass FillTypeFunctions, so they are counted in InterfacesCount but not recorded in
        /// _Types.
        /// </summary>
        private void FillStructFunctions(Dictionary<String, CodeElement> funcs, CodeStruct elm) {
            if (elm != null) {
                foreach (CodeElement func in elm.Members) {
                    FillFunctions(funcs, func, (CodeElement)elm);
                }

                foreach (CodeElement bse in elm.Bases) {
                    _Form.BasesCount++;
                    FillTypeFunctions(funcs, bse);
                }

                foreach (CodeElement impl in elm.ImplementedInterfaces) {
                    if (impl.Kind == vsCMElement.vsCMElementInterface) {
                        _Form.InterfacesCount++;
                        FillInterfaceFunctions(funcs, (CodeInterface)impl);
                    }
                }
            }
        }

        /// <summary>
        /// Same walk as for structs: own members first, then bases through FillTypeFunctions, then
        /// implemented interfaces directly. Among ImplementedInterfaces, only elements whose Kind
        /// is interface are followed and counted.
        /// </summary>
        private void FillClassFunctions(Dictionary<String, CodeElement> funcs, CodeClass elm) {
            if(elm != null) {
                foreach(CodeElement func in elm.Members) {
                    FillFunctions(funcs, func, (CodeElement)elm);
                }

                foreach(CodeElement bse in elm.Bases) {
                    _Form.BasesCount++;
                    FillTypeFunctions(funcs, bse);
                }

                foreach(CodeElement impl in elm.ImplementedInterfaces) {
                    if(impl.Kind == vsCMElement.vsCMElementInterface) {
                        _Form.InterfacesCount++;
                        FillInterfaceFunctions(funcs, (CodeInterface)impl);
                    }
                }
            }
        }

        /// <summary>
        /// An interface's Bases are its inherited interfaces. They are counted in BasesCount, not
        /// InterfacesCount, and FillTypeFunctions records them in _Types.
        /// </summary>
        private void FillInterfaceFunctions(Dictionary<String, CodeElement> funcs, CodeInterface elm) {
            if(elm != null) {
                foreach(CodeElement func in elm.Members) {
                    FillFunctions(funcs, func, (CodeElement)elm);
                }

                foreach(CodeElement bse in elm.Bases) {
                    _Form.BasesCount++;
                    FillTypeFunctions(funcs, bse);
                }
            }
        }

        /// <summary>
        /// Entry point used by the type walkers. Passing false means the member's overloads are
        /// still to be expanded.
        /// </summary>
        private void FillFunctions(Dictionary<String, CodeElement> funcs, CodeElement func, CodeElement elm) {
            FillFunctions(funcs, func, elm, false);
        }

        /// <summary>
        /// By operator precedence, the test reads as: a named method that is neither constructor
        /// nor finalizer, or any property, or any event. Outside VB, a constructor is a method
        /// named like the type being walked and a finalizer starts with "~"; in VB they are "New"
        /// and "Finalize". Fields, nested types and every other kind are left out.
        /// </summary>
        private void FillFunctions(Dictionary<String, CodeElement> funcs, CodeElement func, CodeElement elm, bool overloading) {
            if(!String.IsNullOrEmpty(func.Name) &&
                 func.Kind == vsCMElement.vsCMElementFunction &&
                 ( _CurrentLanguage != Language.VB && func.Name != elm.Name
               || _CurrentLanguage == Language.VB && func.Name != "New" ) &&
                 ( _CurrentLanguage != Language.VB && !func.Name.StartsWith("~")
               || _CurrentLanguage == Language.VB && func.Name != "Finalize" )
               || func.Kind == vsCMElement.vsCMElementProperty
               || func.Kind == vsCMElement.vsCMElementEvent
              ) {
                if(func.Kind == vsCMElement.vsCMElementFunction) {
                    CodeFunction function = (CodeFunction)func;
                    StringBuilder parameters = new StringBuilder();
                    String comma = "";
                    // The key lists only the parameter types, joined by a bare comma, and ignores
                    // parameter names. As a result, a signature redeclared in a derived type and
                    // inherited from a base maps to one key.
                    foreach(CodeElement parameter in function.Parameters) {
                        if(parameter.Kind == vsCMElement.vsCMElementParameter) {
                            CodeParameter2 param = (CodeParameter2)parameter;
                            parameters.Append(comma);
                            parameters.Append(param.Type.AsString);
                            comma = ",";
                        }
                    }

                    // For example, Add(int index, string text) becomes "Add@int,string", and a
                    // parameterless Clear becomes "Clear@". The first element to claim a key keeps
                    // it.
                    String fName = function.Name + "@" + parameters.ToString();
                    if(!funcs.ContainsKey(fName)) {
                        funcs.Add(fName, func);
                    }

                    // Overloads are expanded only from the first call. Each overload is passed in
                    // with overloading set to true, so its own Overloads list is not walked again
                    // and the expansion does not recurse.
                    if(!overloading) {
                        // If reading Overloads fails with a COM or cast error, the failure is
                        // ignored and only the member itself stays in funcs.
                        try {
                            if(function.Overloads != null) {
                                foreach(CodeElement overload in function.Overloads) {
                                    FillFunctions(funcs, overload, elm, true);
                                }
                            }
                        } catch(COMException) {
                        } catch(InvalidCastException) {
                        }
                    }
                } else {
                    // Properties and events are keyed by name alone. A property or event
                    // redeclared along the base chain is therefore listed once, from the type
                    // walked first.
                    String name = func.Name;
                    if(!funcs.ContainsKey(name)) {
                        funcs.Add(name, func);
                    }
                }
            }
        }

        /// <summary>
        /// Builds a two-level tree. Each declaring type gets one group node, keyed and labeled with
        /// the type's FullName. Under it, each member gets one checkbox node, keyed by its scan
        /// key. Public members start checked and raise PublicsCount, and each member node stores
        /// its element in Tag for LoadFromTreeNodes.
        /// </summary>
        private void LoadToTreeNodes(Dictionary<String, CodeElement> funcs, TreeNodeCollection tnc) {
            foreach(String name in funcs.Keys) {
                // Cutting FullName at the last separator yields the declaring type, so
                // "N.List.Add" gives "N.List". If no separator is found, t keeps the whole
                // FullName.
                String t = funcs[name].FullName;
                int index = -1;
                if((index = t.LastIndexOf(_TypeSeparator)) != -1) {
                    t = t.Substring(0, index);
                }

                TreeNodeCollection ctnc = tnc;
                if(t != null) {
                    // ContainsKey and the indexer look nodes up by Name, which the Add below sets
                    // to t. This is how members of one type share a single group node.
                    if(ctnc.ContainsKey(t)) {
                        ctnc = ctnc[t].Nodes;
                    } else {
                        String imgKey = null;
                        // Types recorded during the scan get their icon from their code model
                        // kind. Types not recorded, such as interfaces reached through
                        // ImplementedInterfaces, fall through to the name test below.
                        if (_Types.ContainsKey(t)) {
                            switch (_Types[t].Kind) {
                                case vsCMElement.vsCMElementClass:
                                    imgKey = "class";
                                    break;
                                case vsCMElement.vsCMElementInterface:
                                    imgKey = "interface";
                                    break;
                                case vsCMElement.vsCMElementStruct:
                                    imgKey = "struct";
                                    break;
                            }
                        }
                        if (imgKey == null) {
                            String typeName = t;
                            int separator = 0;
                            // Both separators are tried so that a name written with "::" is still
                            // split in a "." language. After a match the index is moved to the
                            // separator's last character, so the Substring(+1) below skips both
                            // colons of a "::". For example, "A::IFoo" gives "IFoo".
                            if ((separator = t.LastIndexOf(_TypeSeparator)) > -1 && (separator = separator + _TypeSeparator.Length - 1) > -1 || ((separator = t.LastIndexOf("::")) > -1 && (separator = separator + 1) > 0)) {
                                typeName = t.Substring(separator + 1);
                            }
                            // The name test treats "I" followed by an uppercase letter as an
                            // interface: "IList" gives interface, "Item" gives class.
                            if (typeName[0] == 'I' && typeName[1] >= 'A' && typeName[1] <= 'Z') {
                                imgKey = "interface";
                            } else {
                                imgKey = "class";
                            }
                        }
                        // The key, the text and both image keys are set on the new group node. Its
                        // child collection becomes the target for this member.
                        ctnc = ctnc.Add(t, t, imgKey, imgKey).Nodes;
                    }
                }

                if(funcs[name].Kind == vsCMElement.vsCMElementFunction) {
                    CodeFunction func = (CodeFunction)funcs[name];

                    // pars builds the node label from parameter types only. tpars builds the
                    // tooltip from modifiers, types and names. Both join parameters with ", ",
                    // unlike the bare comma in the scan key.
                    StringBuilder pars = new StringBuilder();
                    StringBuilder tpars = new StringBuilder();
                    String comma = "";
                    foreach(CodeElement parameter in func.Parameters) {
                        if(parameter.Kind == vsCMElement.vsCMElementParameter) {
                            CodeParameter2 param = (CodeParameter2)parameter;
                            pars.Append(comma);
                            tpars.Append(comma);
                            // When the code model does not implement ParameterKind, the
                            // NotImplementedException is ignored and that parameter's tooltip
                            // shows no modifier.
                            try {
                                switch(param.ParameterKind) {
                                    case vsCMParameterKind.vsCMParameterKindIn:
                                        tpars.Append("in ");
                                        break;
                                    case vsCMParameterKind.vsCMParameterKindOut:
                                        tpars.Append("out ");
                                        break;
                                    case vsCMParameterKind.vsCMParameterKindRef:
                                        tpars.Append("ref ");
                                        break;
                                    case vsCMParameterKind.vsCMParameterKindParamArray:
                                        tpars.Append("params ");
                                        break;
                                }
                            } catch(NotImplementedException) {
                            }

                            pars.Append(param.Type.AsString);
                            tpars.Append(param.Type.AsString);

                            tpars.Append(' ');
                            tpars.Append(param.Name);
                            comma = ", ";
                        }
                    }

                    // The node key is the scan key, so LoadFromTreeNodes returns the same keys to
                    // the generators. For example, Add(int index, string text) is labeled "Add(
                    // int, string )", and its tooltip reads "virtual void Add( int index, string
                    // text )" when it can be overridden.
                    TreeNode node = ctnc.Add(name, func.Name + "( " + pars.ToString() + " )");
                    // static is chosen over virtual when both apply. A non-overridable instance
                    // method gets neither word.
                    node.ToolTipText = (func.IsShared ? "static " : (func.CanOverride ? "virtual " : "")) + func.Type.AsString + " " + func.Name + "( " + tpars.ToString() + " )";
                    // Only public members start checked and count toward PublicsCount. Protected
                    // and assembly-or-family members share the protected icon, and private members
                    // are grayed. Any other access value keeps the tree's default color and image.
                    if(func.Access == vsCMAccess.vsCMAccessPublic) {
                        node.Checked = true;
                        node.ForeColor = System.Drawing.Color.Black;
                        node.ImageKey = "methodpub";
                        node.SelectedImageKey = "methodpub";
                        _Form.PublicsCount++;
                    } else if(func.Access == vsCMAccess.vsCMAccessProtected) {
                        node.ForeColor = System.Drawing.Color.Black;
                        node.ImageKey = "methodpro";
                        node.SelectedImageKey = "methodpro";
                    } else if(func.Access == vsCMAccess.vsCMAccessAssemblyOrFamily) {
                        node.ForeColor = System.Drawing.Color.Black;
                        node.ImageKey = "methodpro";
                        node.SelectedImageKey = "methodpro";
                    } else if (func.Access == vsCMAccess.vsCMAccessPrivate) {
                        node.ForeColor = System.Drawing.Color.Gray;
                        node.ImageKey = "methodpriv";
                        node.SelectedImageKey = "methodpriv";
                    }
                    // Tag carries the element back to LoadFromTreeNodes. Group nodes have no Tag,
                    // which is how they are skipped there.
                    node.Tag = func;
                } else if(funcs[name].Kind == vsCMElement.vsCMElementProperty) {
                    CodeProperty prop = (CodeProperty)funcs[name];

                    TreeNode node = null;
                    // A property named "@this" is labeled "this [ ]". The C# generator tests the
                    // same name to write indexer syntax.
                    if(prop.Name == "@this") {
                        node = ctnc.Add(name, "this [ ]");
                    } else {
                        node = ctnc.Add(name, prop.Name);
                    }
                    // Properties follow the same access rules as methods, using property icons.
                    if(prop.Access == vsCMAccess.vsCMAccessPublic) {
                        node.Checked = true;
                        node.ForeColor = System.Drawing.Color.Black;
                        node.ImageKey = "proprpub";
                        node.SelectedImageKey = "proprpub";
                        _Form.PublicsCount++;
                    } else if(prop.Access == vsCMAccess.vsCMAccessProtected) {
                        node.ForeColor = System.Drawing.Color.Black;
                        node.ImageKey = "proprpro";
                        node.SelectedImageKey = "proprpro";
                    } else if(prop.Access == vsCMAccess.vsCMAccessAssemblyOrFamily) {
                        node.ForeColor = System.Drawing.Color.Black;
                        node.ImageKey = "proprpro";
                        node.SelectedImageKey = "proprpro";
                    } else if(prop.Access == vsCMAccess.vsCMAccessPrivate) {
                        node.ForeColor = System.Drawing.Color.Gray;
                        node.ImageKey = "proprpriv";
                        node.SelectedImageKey = "proprpriv";
                    }
                    node.Tag = prop;
                }  else if(funcs[name].Kind == vsCMElement.vsCMElementEvent) {
                    CodeEvent evnt = (CodeEvent)funcs[name];

                    // Events are labeled by name only and follow the same access rules, using
                    // event icons.
                    TreeNode node = ctnc.Add(name, evnt.Name);
                    if(evnt.Access == vsCMAccess.vsCMAccessPublic) {
                        node.Checked = true;
                        node.ForeColor = System.Drawing.Color.Black;
                        node.ImageKey = "eventpub";
                        node.SelectedImageKey = "eventpub";
                        _Form.PublicsCount++;
                    } else if(evnt.Access == vsCMAccess.vsCMAccessProtected) {
                        node.ForeColor = System.Drawing.Color.Black;
                        node.ImageKey = "eventpro";
                        node.SelectedImageKey = "eventpro";
                    } else if(evnt.Access == vsCMAccess.vsCMAccessAssemblyOrFamily) {
                        node.ForeColor = System.Drawing.Color.Black;
                        node.ImageKey = "eventpro";
                        node.SelectedImageKey = "eventpro";
                    } else if(evnt.Access == vsCMAccess.vsCMAccessPrivate) {
                        node.ForeColor = System.Drawing.Color.Gray;
                        node.ImageKey = "eventpriv";
                        node.SelectedImageKey = "eventpriv";
                    }
                    node.Tag = evnt;
                } 
            }
        }

        /// <summary>
        /// Walks every node depth first, including the children of unchecked group nodes, and
        /// collects each checked node that carries a code element. A group node's own check state
        /// does not select its members; only member nodes count.
        /// </summary>
        private void LoadFromTreeNodes(Dictionary<String, CodeElement> funcs, TreeNodeCollection tnc) {
            foreach (TreeNode node in tnc) {
                try {
                    // A Tag that is not a code element makes the cast throw. That node is skipped,
                    // but its children are still visited below.
                    CodeElement func = (CodeElement)node.Tag;
                    // Selected members are keyed by the node's scan key, so checked overloads,
                    // which share a FullName, are all kept.
                    if (node.Checked && func != null && !funcs.ContainsKey(node.Name)) {
                        funcs.Add(node.Name, func);
                    }
                } catch (InvalidCastException) {
                }
                LoadFromTreeNodes(funcs, node.Nodes);
            }
        }

        /// <summary>
        /// Maps an access value to an index into the caller's table, which is laid out as default,
        /// private, protected, public, then assembly-or-family. Protected-or-project shares the
        /// protected slot. For example, the C++ table turns assembly-or-family into "public", and
        /// the VB table turns default into "Private". An unlisted access value appends nothing, and
        /// the caller's following space is still written.
        /// </summary>
        private void CreateVisibility(vsCMAccess access, String[] accessStrings, StringBuilder code) {
            int ind = -1;
            switch(access) {
                case vsCMAccess.vsCMAccessPrivate:
                    ind = 1;
                    break;
                case vsCMAccess.vsCMAccessProtected:
                    ind = 2;
                    break;
                case vsCMAccess.vsCMAccessPublic:
                    ind = 3;
                    break;
                case vsCMAccess.vsCMAccessAssemblyOrFamily:
                    ind = 4;
                    break;
                case vsCMAccess.vsCMAccessProjectOrProtected:
                    ind = 2;
                    break;
                case vsCMAccess.vsCMAccessDefault:
                    ind = 0;
                    break;
            }

            if(ind >= 0 && ind < accessStrings.Length) {
                code.Append(accessStrings[ind]);
            }
        }

        /// <summary>
        /// Writes one forwarding member for each selected element. A method calls the same method,
        /// a property forwards get and set, and an event forwards add and remove. Each forwards to
        /// the variable or, for static members, to the declaring type. The declared name carries
        /// the dialog's Prefix, but the forwarded call uses the original name. Lines end with CR
        /// LF, and no indentation is added.
        /// </summary>
        private void CreateCodeCSharp(Dictionary<String, CodeElement> funcs, StringBuilder code, CodeElement variable) {
            String newLine = "\r\n";
            String[] accessStrings = { "", "private", "protected", "public", "internal" };

            // The region opens only when SurroundWithRegion is set. The #endregion after the loop
            // tests the same flag, so either both lines are written or neither is.
            if (_Form.SurroundWithRegion) {
                code.Append("#region Wrappings For " + variable.Name);
                code.Append(newLine);
                code.Append(newLine);
            }
            
            foreach(CodeElement element in funcs.Values) {
                switch(element.Kind) {
                    case vsCMElement.vsCMElementFunction: {
                        CodeFunction2 function = (CodeFunction2)element;

                        // Each attribute of the member is written as [Name(Value)] on its own
                        // line, before the declaration.
                        foreach(CodeElement elm in function.Attributes) {
                            if(elm.Kind == vsCMElement.vsCMElementAttribute) {
                                CodeAttribute2 attr = (CodeAttribute2)elm;
                                code.Append('[');
                                code.Append(attr.Name);
                                code.Append('(');
                                code.Append(attr.Value);
                                code.Append(')');
                                code.Append(']');
                                code.Append(newLine);
                            }
                        }

                        // Static takes precedence over virtual, and a member that is neither gets
                        // no modifier.
                        CreateVisibility(function.Access, accessStrings, code);
                        code.Append(' ');
                        if(function.IsShared) {
                            code.Append("static ");
                        } else if(function.CanOverride) {
                            code.Append("virtual ");
                        }
                        code.Append(function.Type.AsString);
                        code.Append(' ');

                        // Example with variable list, prefix "w" and member public int
                        // Count(string s): the output is "public int wCount( string s )", then
                        // "{", then "return list.Count(s);", then "}".
                        code.Append(_Form.Prefix + function.Name);
                        code.Append("( ");

                        String comma = "";
                        foreach(CodeElement param in function.Parameters) {
                            if(param.Kind == vsCMElement.vsCMElementParameter) {
                                CodeParameter2 parameter = (CodeParameter2)param;
                                code.Append(comma);
                                switch(parameter.ParameterKind) {
                                    case vsCMParameterKind.vsCMParameterKindIn:
                                        code.Append("in ");
                                        break;
                                    case vsCMParameterKind.vsCMParameterKindOut:
                                        code.Append("out ");
                                        break;
                                    case vsCMParameterKind.vsCMParameterKindRef:
                                        code.Append("ref ");
                                        break;
                                    case vsCMParameterKind.vsCMParameterKindParamArray:
                                        code.Append("params ");
                                        break;
                                }
                                code.Append(parameter.Type.AsString);
                                code.Append(' ');
                                code.Append(parameter.Name);
                                comma = ", ";
                            }
                        }
                        code.Append(" )");
                        code.Append(newLine);
                        code.Append('{');
                        code.Append(newLine);
                        // The return keyword is left out when the return type text is void or
                        // System.Void, in any letter case.
                        if (function.Type.AsString.ToLower() != "void" && function.Type.AsString.ToLower() != "system.void") {
                            code.Append("return ");
                        }
                        // A static member is called on its declaring type, cut from FullName at
                        // the last separator; for example, "N.Util.Max" is called as
                        // "N.Util.Max(...)". An instance member is called on the variable's name.
                        if (function.IsShared) {
                            String n = "";
                            int sep = -1;
                            if ((sep = function.FullName.LastIndexOf(_TypeSeparator)) > -1) {
                                n = function.FullName.Substring(0, sep);
                            }
                            code.Append(n);
                        } else {
                            code.Append(variable.Name);
                        }
                        code.Append('.');
                        code.Append(function.Name);
                        code.Append('(');

                        comma = "";
                        // Only out and ref are repeated at the call. Parameters of every other
                        // kind pass the bare name.
                        foreach (CodeElement param in function.Parameters) {
                            if (param.Kind == vsCMElement.vsCMElementParameter) {
                                CodeParameter2 parameter = (CodeParameter2)param;
                                code.Append(comma);
                                switch (parameter.ParameterKind) {
                                    case vsCMParameterKind.vsCMParameterKindOut:
                                        code.Append("out ");
                                        break;
                                    case vsCMParameterKind.vsCMParameterKindRef:
                                        code.Append("ref ");
                                        break;
                                }
                                code.Append(parameter.Name);
                                comma = ", ";
                            }
                        }
                        code.Append(");");
                        code.Append(newLine);
                        code.Append('}');
                        code.Append(newLine);
                        code.Append(newLine);
                        break;
                    }
                    case vsCMElement.vsCMElementProperty: {
                        CodeProperty property = (CodeProperty)element;

                        foreach(CodeElement elm in property.Attributes) {
                            if(elm.Kind == vsCMElement.vsCMElementAttribute) {
                                CodeAttribute2 attr = (CodeAttribute2)elm;
                                code.Append('[');
                                code.Append(attr.Name);
                                code.Append('(');
                                code.Append(attr.Value);
                                code.Append(')');
                                code.Append(']');
                                code.Append(newLine);
                            }
                        }

                        CreateVisibility(property.Access, accessStrings, code);
                        code.Append(' ');

                        // The accessor decides static, virtual and, for an indexer, the parameter
                        // list. The getter is taken first, and the setter is used when the getter
                        // is null or reading it throws.
                        CodeFunction func = null;
                        try {
                            func = property.Getter;
                            if (func == null) {
                                func = property.Setter;
                            }
                        } catch  {
                            if(func == null) {
                                func = property.Setter;
                            } else {
                                throw;
                            }
                        }
                        
                        if(func.IsShared) {
                            code.Append("static ");
                        } else if(func.CanOverride) {
                            code.Append("virtual ");
                        }
                        code.Append(property.Type.AsString);
                        code.Append(' ');
                        
                        // A property named "@this" is written as an indexer, "this [ type name ]",
                        // using parameters read from the accessor chosen above.
                        if(property.Name.ToLower() != "@this") {
                            code.Append(_Form.Prefix + property.Name);
                        } else {
                            code.Append("this [ ");
                            String comma = "";
                            foreach(CodeElement param in func.Parameters) {
                                if(param.Kind == vsCMElement.vsCMElementParameter) {
                                    CodeParameter2 parameter = (CodeParameter2)param;
                                    code.Append(comma);
                                    switch(parameter.ParameterKind) {
                                        case vsCMParameterKind.vsCMParameterKindIn:
                                            code.Append("in ");
                                            break;
                                        case vsCMParameterKind.vsCMParameterKindOut:
                                            code.Append("out ");
                                            break;
                                        case vsCMParameterKind.vsCMParameterKindRef:
                                            code.Append("ref ");
                                            break;
                                        case vsCMParameterKind.vsCMParameterKindParamArray:
                                            code.Append("params ");
                                            break;
                                    }
                                    code.Append(parameter.Type.AsString);
                                    code.Append(' ');
                                    code.Append(parameter.Name);
                                    comma = ", ";
                                }
                            }
                            code.Append(" ]");
                        }
                        code.Append(newLine);
                        code.Append('{');
                        code.Append(newLine);
                        // The get block is written when Getter is non-null. A COM or cast failure
                        // while writing it drops the rest of that block, and output moves on to
                        // set.
                        try {
                            if(property.Getter != null) {
                                code.Append("get");
                                code.Append(newLine);
                                code.Append("{");
                                code.Append(newLine);
                                code.Append("return ");
                                // Static is judged from the accessor, not from the property. For
                                // an indexer, the forwarded read becomes, for example, "return
                                // list[index ];".
                                if(func.IsShared) {
                                    String n = "";
                                    int sep = -1;
                                    if((sep = property.FullName.LastIndexOf(_TypeSeparator)) > -1) {
                                        n = property.FullName.Substring(0, sep);
                                    }
                                    code.Append(n);
                                } else {
                                    code.Append(variable.Name);
                                }
                                if(property.Name.ToLower() != "@this") {
                                    code.Append('.');
                                    code.Append(property.Name);
                                } else {
                                    code.Append("[");
                                    String comma = "";
                                    foreach(CodeElement param in func.Parameters) {
                                        if(param.Kind == vsCMElement.vsCMElementParameter) {
                                            CodeParameter2 parameter = (CodeParameter2)param;
                                            code.Append(comma);
                                            switch(parameter.ParameterKind) {
                                                case vsCMParameterKind.vsCMParameterKindOut:
                                                    code.Append("out ");
                                                    break;
                                                case vsCMParameterKind.vsCMParameterKindRef:
                                                    code.Append("ref ");
                                                    break;
                                            }
                                            code.Append(parameter.Name);
                                            comma = ", ";
                                        }
                                    }
                                    code.Append(" ]");
                                }
                                code.Append(';');
                                code.Append(newLine);
                                code.Append('}');
                                code.Append(newLine);
                            }
                        } catch(COMException) {
                        } catch(InvalidCastException) {
                        }
                        try {
                            // The set block mirrors get and assigns value, for example "list.Name
                            // = value;" or "list[index ] = value;".
                            if(property.Setter != null) {
                                code.Append("set");
                                code.Append(newLine);
                                code.Append("{");
                                code.Append(newLine);
                                if(func.IsShared) {
                                    String n = "";
                                    int sep = -1;
                                    if((sep = property.FullName.LastIndexOf(_TypeSeparator)) > -1) {
                                        n = property.FullName.Substring(0, sep);
                                    }
                                    code.Append(n);
                                } else {
                                    code.Append(variable.Name);
                                }
                                if(property.Name.ToLower() != "@this") {
                                    code.Append('.');
                                    code.Append(property.Name);
                                } else {
                                    code.Append("[");
                                    String comma = "";
                                    foreach(CodeElement param in func.Parameters) {
                                        if(param.Kind == vsCMElement.vsCMElementParameter) {
                                            CodeParameter2 parameter = (CodeParameter2)param;
                                            code.Append(comma);
                                            switch(parameter.ParameterKind) {
                                                case vsCMParameterKind.vsCMParameterKindOut:
                                                    code.Append("out ");
                                                    break;
                                                case vsCMParameterKind.vsCMParameterKindRef:
                                                    code.Append("ref ");
                                                    break;
                                            }
                                            code.Append(parameter.Name);
                                            comma = ", ";
                                        }
                                    }
                                    code.Append(" ]");
                                }
                                code.Append(" = ");
                                code.Append("value");
                                code.Append(';');
                                code.Append(newLine);
                                code.Append('}');
                                code.Append(newLine);
                            }
                        } catch(COMException) {
                        } catch(InvalidCastException) {
                        }
                        code.Append('}');
                        code.Append(newLine);
                        code.Append(newLine);
                        break;
                    }
                    case vsCMElement.vsCMElementEvent: {
                        CodeEvent evnt = (CodeEvent)element;

                        foreach(CodeElement elm in evnt.Attributes) {
                            if(elm.Kind == vsCMElement.vsCMElementAttribute) {
                                CodeAttribute2 attr = (CodeAttribute2)elm;
                                code.Append('[');
                                code.Append(attr.Name);
                                code.Append('(');
                                code.Append(attr.Value);
                                code.Append(')');
                                code.Append(']');
                                code.Append(newLine);
                            }
                        }

                        CreateVisibility(evnt.Access, accessStrings, code);
                        code.Append(' ');

                        // The adder is preferred and the remover is the fallback. The accessor
                        // supplies only the virtual check, since static comes from the event
                        // itself. A null accessor just leaves virtual out.
                        CodeFunction func = null;
                        try {
                            func = evnt.Adder;
                            if (func == null) {
                                func = evnt.Remover;
                            }
                        } catch {
                            if(func == null) {
                                func = evnt.Remover;
                            } else {
                                throw;
                            }
                        }

                        if(evnt.IsShared) {
                            code.Append("static ");
                        } else if(func != null && func.CanOverride) {
                            code.Append("virtual ");
                        }
                        code.Append("event ");
                        code.Append(evnt.Type.AsString);
                        code.Append(' ');
                        code.Append(_Form.Prefix + evnt.Name);
                        code.Append(newLine);
                        code.Append('{');
                        code.Append(newLine);
                        try {
                            // An add block is written unless the event is property-style and has
                            // no adder, so events that are not property-style always get both add
                            // and remove.
                            if(!evnt.IsPropertyStyleEvent || evnt.Adder != null) {
                                code.Append("add");
                                code.Append(newLine);
                                code.Append("{");
                                code.Append(newLine);
                                if(evnt.IsShared) {
                                    String n = "";
                                    int sep = -1;
                                    if((sep = evnt.FullName.LastIndexOf(_TypeSeparator)) > -1) {
                                        n = evnt.FullName.Substring(0, sep);
                                    }
                                    code.Append(n);
                                } else {
                                    code.Append(variable.Name);
                                }
                                // Example with variable list and event Changed: the add block
                                // holds "list.Changed += value;", and the remove block holds
                                // "list.Changed -= value;".
                                code.Append('.');
                                code.Append(evnt.Name);
                                code.Append(" += ");
                                code.Append("value");
                                code.Append(';');
                                code.Append(newLine);
                                code.Append('}');
                                code.Append(newLine);
                            }
                        } catch(COMException) {
                        } catch(InvalidCastException) {
                        }
                        try {
                            if(!evnt.IsPropertyStyleEvent || evnt.Remover != null) {
                                code.Append("remove");
                                code.Append(newLine);
                                code.Append("{");
                                code.Append(newLine);
                                if(evnt.IsShared) {
                                    String n = "";
                                    int sep = -1;
                                    if((sep = evnt.FullName.LastIndexOf(_TypeSeparator)) > -1) {
                                        n = evnt.FullName.Substring(0, sep);
                                    }
                                    code.Append(n);
                                } else {
                                    code.Append(variable.Name);
                                }
                                code.Append('.');
                                code.Append(evnt.Name);
                                code.Append(" -= ");
                                code.Append("value");
                                code.Append(';');
                                code.Append(newLine);
                                code.Append('}');
                                code.Append(newLine);
                            }
                        } catch(COMException) {
                        } catch(InvalidCastException) {
                        }
                        code.Append('}');
                        code.Append(newLine);
                        code.Append(newLine);
                        break;
                    }
                }
            }

            // Closes the region opened before the loop. No newline follows it.
            if (_Form.SurroundWithRegion) {
                code.Append("#endregion");
            }
        }

        /// <summary>
        /// Managed C++ output is the same as C++ output, including the banner and the choice
        /// between "-&gt;" and "." from the variable's type reference.
        /// </summary>
        private void CreateCodeMC(Dictionary<String, CodeElement> funcs, StringBuilder code, CodeElement variable, CodeTypeRef variableType) {
            CreateCodeVC(funcs, code, variable, variableType);
        }

        /// <summary>
        /// Writes Visual Basic forwarding members. Methods become Function or Sub, properties
        /// become a Property with Get and Set, and events become a Custom Event with AddHandler,
        /// RemoveHandler and RaiseEvent. Attributes are copied for properties and events but not
        /// for methods. The dialog's Prefix goes on the declared name only.
        /// </summary>
        private void CreateCodeVB(Dictionary<String, CodeElement> funcs, StringBuilder code, CodeElement variable) {
            String newLine = "\r\n";
            // Default and private both map to "Private", and the last slot serves
            // assembly-or-family access.
            String[] accessStrings = { "Private", "Private", "Protected", "Public", "Internal" };

            if (_Form.SurroundWithRegion) {
                // The region name is quoted, for example #Region "Wrappings For list". #End Region
                // after the loop tests the same flag.
                code.Append("#Region \"Wrappings For " + variable.Name + '"');
                code.Append(newLine);
                code.Append(newLine);
            }

            foreach(CodeElement element in funcs.Values) {
                switch(element.Kind) {
                    case vsCMElement.vsCMElementFunction: {
                        CodeFunction2 function = (CodeFunction2)element;
                        CreateVisibility(function.Access, accessStrings, code);
                        code.Append(' ');
                        if(function.IsShared) {
                            code.Append("Shared ");
                        } else if(function.CanOverride) {
                            code.Append("Overridable ");
                        }
                        // The same void test, made four times, picks Function or Sub, decides
                        // whether "As type" follows the parameter list, whether Return is written,
                        // and which End line closes the member.
                        if (function.Type.AsString.ToLower() != "void" && function.Type.AsString.ToLower() != "system.void") {
                            code.Append("Function ");
                        } else {
                            code.Append("Sub ");
                        }
                        
                        code.Append(_Form.Prefix + function.Name);
                        code.Append("( ");

                        String comma = "";
                        foreach(CodeElement param in function.Parameters) {
                            if(param.Kind == vsCMElement.vsCMElementParameter) {
                                CodeParameter2 parameter = (CodeParameter2)param;
                                code.Append(comma);
                                // In and ParamArray parameters are declared ByVal, and out and ref
                                // parameters ByRef. Any other kind writes no keyword.
                                switch(parameter.ParameterKind) {
                                    case vsCMParameterKind.vsCMParameterKindIn:
                                        code.Append("ByVal ");
                                        break;
                                    case vsCMParameterKind.vsCMParameterKindOut:
                                        code.Append("ByRef ");
                                        break;
                                    case vsCMParameterKind.vsCMParameterKindRef:
                                        code.Append("ByRef ");
                                        break;
                                    case vsCMParameterKind.vsCMParameterKindParamArray:
                                        code.Append("ByVal ParamArray ");
                                        break;
                                }
                                code.Append(parameter.Name);
                                code.Append(" As ");
                                code.Append(parameter.Type.AsString);
                                comma = ", ";
                            }
                        }
                        code.Append(" )");

                        if (function.Type.AsString.ToLower() != "void" && function.Type.AsString.ToLower() != "system.void") {
                            code.Append(" As ");
                            code.Append(function.Type.AsString);
                        }
                        code.Append(newLine);

                        if (function.Type.AsString.ToLower() != "void" && function.Type.AsString.ToLower() != "system.void") {
                            code.Append("Return ");
                        }
                        // Example with variable list and a non-overridable public Count(s As
                        // String) returning Integer: "Public Function Count( ByVal s As String )
                        // As Integer", then "Return list.Count(s)", then "End Function". Type
                        // texts are taken from the code model unchanged.
                        if (function.IsShared) {
                            String n = "";
                            int sep = -1;
                            if ((sep = function.FullName.LastIndexOf(_TypeSeparator)) > -1) {
                                n = function.FullName.Substring(0, sep);
                            }
                            code.Append(n);
                        } else {
                            code.Append(variable.Name);
                        }
                        code.Append('.');
                        code.Append(function.Name);
                        code.Append('(');

                        comma = "";
                        // Arguments are passed by name only. A Visual Basic call needs no ByRef
                        // marker at the call site.
                        foreach (CodeElement param in function.Parameters) {
                            if (param.Kind == vsCMElement.vsCMElementParameter) {
                                CodeParameter2 parameter = (CodeParameter2)param;
                                code.Append(comma);
                                code.Append(parameter.Name);
                                comma = ", ";
                            }
                        }
                        code.Append(")");
                        code.Append(newLine);
                        
                        if (function.Type.AsString.ToLower() != "void" && function.Type.AsString.ToLower() != "system.void") {
                            code.Append("End Function");
                        } else {
                            code.Append("End Sub");
                        }
                        code.Append(newLine);
                        code.Append(newLine);
                        break;
                    }
                    case vsCMElement.vsCMElementProperty: {
                        // A NotImplementedException or a cast failure while reading attributes
                        // stops attribute output but not the property. Attributes already written
                        // stay.
                        CodeProperty2 property = (CodeProperty2)element;
                        try {
                            foreach(CodeElement elm in property.Attributes) {
                                if(elm.Kind == vsCMElement.vsCMElementAttribute) {
                                    CodeAttribute2 attr = (CodeAttribute2)elm;
                                    code.Append('<');
                                    code.Append(attr.Name);
                                    code.Append('(');
                                    code.Append(attr.Value);
                                    code.Append(')');
                                    code.Append('>');
                                    code.Append(newLine);
                                }
                            }
                        } catch(NotImplementedException) {
                        } catch(InvalidCastException) {
                        }

                        CreateVisibility(property.Access, accessStrings, code);
                        code.Append(' ');
                        // Virtual and overriding properties both become Overridable, and Shared
                        // takes precedence over either.
                        if(property.IsShared) {
                            code.Append("Shared ");
                        } else if(property.OverrideKind == vsCMOverrideKind.vsCMOverrideKindVirtual ||
                           property.OverrideKind == vsCMOverrideKind.vsCMOverrideKindOverride) {
                            code.Append("Overridable ");
                        }
                        // ReadWrite drives both the ReadOnly or WriteOnly keyword and which of the
                        // Get and Set blocks follow. A read-write property gets no keyword and
                        // both blocks.
                        if(property.ReadWrite == vsCMPropertyKind.vsCMPropertyKindWriteOnly) {
                            code.Append("WriteOnly ");
                        } else if(property.ReadWrite == vsCMPropertyKind.vsCMPropertyKindReadOnly) {
                            code.Append("ReadOnly ");
                        }
                        code.Append("Property ");
                        
                        code.Append(_Form.Prefix + property.Name);
                        code.Append("()");
                        code.Append(" As ");
                        code.Append(property.Type.AsString);
                        code.Append(newLine);
                        try {                        
                            if(property.ReadWrite == vsCMPropertyKind.vsCMPropertyKindReadOnly ||
                               property.ReadWrite == vsCMPropertyKind.vsCMPropertyKindReadWrite) {
                                code.Append("Get");
                                code.Append(newLine);
                                code.Append("Return ");
                                if(property.IsShared) {
                                    String n = "";
                                    int sep = -1;
                                    if((sep = property.FullName.LastIndexOf(_TypeSeparator)) > -1) {
                                        n = property.FullName.Substring(0, sep);
                                    }
                                    code.Append(n);
                                } else {
                                    code.Append(variable.Name);
                                }
                                code.Append('.');
                                code.Append(property.Name);
                                code.Append(newLine);
                                code.Append("End Get");
                                code.Append(newLine);
                            }                               
                            if(property.ReadWrite == vsCMPropertyKind.vsCMPropertyKindWriteOnly ||
                                property.ReadWrite == vsCMPropertyKind.vsCMPropertyKindReadWrite) {
                                code.Append("Set");
                                // Set takes a parameter named Value, typed as the property, and
                                // forwards it, for example "list.Name = Value".
                                code.Append("(ByVal Value As ");
                                code.Append(property.Type.AsString);
                                code.Append(')');
                                code.Append(newLine);
                                if(property.IsShared) {
                                    String n = "";
                                    int sep = -1;
                                    if((sep = property.FullName.LastIndexOf(_TypeSeparator)) > -1) {
                                        n = property.FullName.Substring(0, sep);
                                    }
                                    code.Append(n);
                                } else {
                                    code.Append(variable.Name);
                                }
                                code.Append('.');
                                code.Append(property.Name);
                                code.Append(" = ");
                                code.Append("Value");
                                code.Append(newLine);
                                code.Append("End Set");
                                code.Append(newLine);
                            }
                        } catch(COMException) {
                        } catch(InvalidCastException) {
                        }
                        code.Append("End Property");
                        code.Append(newLine);
                        code.Append(newLine);
                        break;
                    }
                    case vsCMElement.vsCMElementEvent: {
                        CodeEvent evnt = (CodeEvent)element;

                        try {
                            foreach(CodeElement elm in evnt.Attributes) {
                                if(elm.Kind == vsCMElement.vsCMElementAttribute) {
                                    CodeAttribute2 attr = (CodeAttribute2)elm;
                                    code.Append('<');
                                    code.Append(attr.Name);
                                    code.Append('(');
                                    code.Append(attr.Value);
                                    code.Append(')');
                                    code.Append('>');
                                    code.Append(newLine);
                                }
                            }
                        } catch(NotImplementedException) {
                        } catch(InvalidCastException) {
                        }

                        CreateVisibility(evnt.Access, accessStrings, code);
                        code.Append(' ');
                        if(evnt.IsShared) {
                            code.Append("Shared ");
                        } else if(evnt.OverrideKind == vsCMOverrideKind.vsCMOverrideKindVirtual ||
                           evnt.OverrideKind == vsCMOverrideKind.vsCMOverrideKindOverride) {
                            code.Append("Overridable ");
                        }
                        
                        code.Append("Custom Event ");
                        code.Append(_Form.Prefix + evnt.Name);
                        code.Append(" As ");
                        code.Append(evnt.Type.AsString);
                        code.Append(newLine);
                        try {
                            // Example with variable list and event Changed of type EventHandler:
                            // "AddHandler (ByVal value As EventHandler)", then "AddHandler
                            // list.Changed, value", then "End AddHandler". RemoveHandler follows
                            // the same pattern.
                            if(!evnt.IsPropertyStyleEvent || evnt.Adder != null) {
                                code.Append("AddHandler");
                                code.Append(" (ByVal value As ");
                                code.Append(evnt.Type.AsString);
                                code.Append(')');
                                code.Append(newLine);
                                code.Append("AddHandler ");
                                if(evnt.IsShared) {
                                    String n = "";
                                    int sep = -1;
                                    if((sep = evnt.FullName.LastIndexOf(_TypeSeparator)) > -1) {
                                        n = evnt.FullName.Substring(0, sep);
                                    }
                                    code.Append(n);
                                } else {
                                    code.Append(variable.Name);
                                }
                                code.Append('.');
                                code.Append(evnt.Name);
                                code.Append(", ");
                                code.Append("value");
                                code.Append(newLine);
                                code.Append("End AddHandler");
                                code.Append(newLine);
                            }
                            if(!evnt.IsPropertyStyleEvent || evnt.Remover != null) {
                                code.Append("RemoveHandler");
                                code.Append(" (ByVal value As ");
                                code.Append(evnt.Type.AsString);
                                code.Append(')');
                                code.Append(newLine);
                                code.Append("RemoveHandler ");
                                if(evnt.IsShared) {
                                    String n = "";
                                    int sep = -1;
                                    if((sep = evnt.FullName.LastIndexOf(_TypeSeparator)) > -1) {
                                        n = evnt.FullName.Substring(0, sep);
                                    }
                                    code.Append(n);
                                } else {
                                    code.Append(variable.Name);
                                }
                                code.Append('.');
                                code.Append(evnt.Name);
                                code.Append(", ");
                                code.Append("value");
                                code.Append(newLine);
                                code.Append("End RemoveHandler");
                                code.Append(newLine);
                            }
                            // RaiseEvent is written unless the event is property-style and has no
                            // Thrower, so events that are not property-style get all three
                            // accessor blocks.
                            if(!evnt.IsPropertyStyleEvent || evnt.Thrower != null) {
                                code.Append("RaiseEvent ");
                                code.Append("( ");
                                // RaiseEvent's parameters are copied from the event's delegate
                                // type, or from its element type's delegate, using the same ByVal
                                // and ByRef rules as methods. Without a type reference, a sender
                                // and EventArgs pair is written instead.
                                if (evnt.Type != null) {
                                    try {
                                        // A NotImplementedException or COM error while reading the
                                        // delegate leaves the parameter list empty, but the
                                        // closing parenthesis is still written.
                                        CodeDelegate del = (CodeDelegate)evnt.Type.CodeType;
                                        if (del == null) {
                                            del = (CodeDelegate)evnt.Type.ElementType.CodeType;
                                        }
                                        if (del != null) {
                                            String comma = "";
                                            foreach (CodeElement param in del.Parameters) {
                                                if (param.Kind == vsCMElement.vsCMElementParameter) {
                                                    CodeParameter2 parameter = (CodeParameter2)param;
                                                    code.Append(comma);
                                                    switch (parameter.ParameterKind) {
                                                        case vsCMParameterKind.vsCMParameterKindIn:
                                                            code.Append("ByVal ");
                                                            break;
                                                        case vsCMParameterKind.vsCMParameterKindOut:
                                                            code.Append("ByRef ");
                                                            break;
                                                        case vsCMParameterKind.vsCMParameterKindRef:
                                                            code.Append("ByRef ");
                                                            break;
                                                        case vsCMParameterKind.vsCMParameterKindParamArray:
                                                            code.Append("ByVal ParamArray ");
                                                            break;
                                                    }
                                                    code.Append(parameter.Name);
                                                    code.Append(" As ");
                                                    code.Append(parameter.Type.AsString);
                                                    comma = ", ";
                                                }
                                            }
                                        }
                                    } catch(NotImplementedException) {
                                    } catch(COMException) {
                                    }
                                } else {
                                    code.Append("ByVal sender As Object, ByVal e As EventArgs");
                                }
                                code.Append(" )");
                                code.Append(newLine);
                                
                                // The forwarding line inside RaiseEvent begins with an apostrophe,
                                // which makes it a Visual Basic comment, so the generated block
                                // holds no active statement. It lists the delegate's parameter
                                // names, for example "' RaiseEvent list.Changed( sender, e )".
                                code.Append("' RaiseEvent ");
                                if(evnt.IsShared) {
                                    String n = "";
                                    int sep = -1;
                                    if((sep = evnt.FullName.LastIndexOf(_TypeSeparator)) > -1) {
                                        n = evnt.FullName.Substring(0, sep);
                                    }
                                    code.Append(n);
                                } else {
                                    code.Append(variable.Name);
                                }
                                code.Append('.');
                                code.Append(evnt.Name);
                                code.Append("( ");
                                if (evnt.Type != null) {
                                    try {
                                        CodeDelegate del = (CodeDelegate)evnt.Type.CodeType;
                                        if (del == null) {
                                            del = (CodeDelegate)evnt.Type.ElementType.CodeType;
                                        }
                                        if (del != null) {
                                            String comma = "";
                                            foreach (CodeElement param in del.Parameters) {
                                                if (param.Kind == vsCMElement.vsCMElementParameter) {
                                                    CodeParameter2 parameter = (CodeParameter2)param;
                                                    code.Append(comma);
                                                    code.Append(parameter.Name);
                                                    comma = ", ";
                                                }
                                            }
                                        }
                                    } catch (NotImplementedException) {
                                    } catch (COMException) {
                                    }
                                } else {
                                    code.Append("sender, e");
                                }

                                code.Append(" )");
                                code.Append(newLine);
                                code.Append("End RaiseEvent");
                                code.Append(newLine);
                            }
                        } catch(COMException) {
                        } catch(InvalidCastException) {
                        }
                        // End Event is written even when a COM or cast failure ended the accessor
                        // blocks early.
                        code.Append("End Event");
                        code.Append(newLine);
                        code.Append(newLine);
                        break;
                    }
                }
            }

            if (_Form.SurroundWithRegion) {
                code.Append("#End Region");
            }
        }

    	/// <summary>
    	/// Writes C++ forwarding functions grouped under access labels, optionally framed by a
    	/// comment banner. Only methods are generated; properties and events selected in the dialog
    	/// fall through the switch. Parameters are written as type and name without by-reference
    	/// markers, and attributes are copied in square brackets.
    	/// </summary>
    	private void CreateCodeVC(Dictionary<String, CodeElement> funcs, StringBuilder code, CodeElement variable, CodeTypeRef variableType) {
            String newLine = "\r\n";
            // Default maps to "private", and assembly-or-family maps to "public".
            String[] accessStrings = { "private", "private", "protected", "public", "public" };
            // Tracks the last access label written. It starts at default, so a first function with
            // default access gets no label.
            vsCMAccess currAccess = vsCMAccess.vsCMAccessDefault;

            int spaces = 56 - variable.Name.Length;
            int left = spaces / 2 + spaces % 2;

            if (_Form.SurroundWithRegion) {
                // The halving happens only inside this block. The closing banner recomputes both
                // widths.
                spaces /= 2;

                code.Append("/************************************************************************/");
                code.Append(newLine);
                code.Append("/*");
                code.Append(String.Format("{0," + spaces.ToString() + "}", " "));
                code.Append("Wrappings For " + variable.Name);
                code.Append(String.Format("{0," + left.ToString() + "}", " "));
                code.Append("*/");
                code.Append(newLine);
                code.Append("/*                                                                      */");
                code.Append(newLine);
            }

            foreach (CodeElement element in funcs.Values) {
                switch (element.Kind) {
                    case vsCMElement.vsCMElementFunction: {
                        CodeFunction2 function = (CodeFunction2)element;
                        // A label such as "public:" is written only when the access differs from
                        // the previous function's, so consecutive functions with the same access
                        // share one label.
                        if (currAccess != function.Access) {
                            CreateVisibility(function.Access, accessStrings, code);
                            code.Append(':');
                            code.Append(newLine);
                            currAccess = function.Access;
                        }

                        // Attributes are copied in the same square-bracket form as in C#, one per
                        // line, before the declaration.
                        foreach (CodeElement elm in function.Attributes) {
                            if (elm.Kind == vsCMElement.vsCMElementAttribute) {
                                CodeAttribute2 attr = (CodeAttribute2)elm;
                                code.Append('[');
                                code.Append(attr.Name);
                                code.Append('(');
                                code.Append(attr.Value);
                                code.Append(')');
                                code.Append(']');
                                code.Append(newLine);
                            }
                        }

                        if (function.IsShared) {
                            code.Append("static ");
                        } else if (function.CanOverride) {
                            code.Append("virtual ");
                        }
                        code.Append(function.Type.AsString);
                        code.Append(' ');

                        code.Append(_Form.Prefix + function.Name);
                        code.Append("( ");

                        String comma = "";
                        foreach (CodeElement param in function.Parameters) {
                            if (param.Kind == vsCMElement.vsCMElementParameter) {
                                CodeParameter2 parameter = (CodeParameter2)param;
                                code.Append(comma);
                                code.Append(parameter.Type.AsString);
                                code.Append(' ');
                                code.Append(parameter.Name);

                                comma = ", ";
                            }
                        }
                        code.Append(" )");
                        code.Append(newLine);
                        code.Append('{');
                        code.Append(newLine);
                        if (function.Type.AsString.ToLower() != "void" && function.Type.AsString.ToLower() != "system.void") {
                            code.Append("return ");
                        }
                        // A static function is called as Type::Name, with Type cut from FullName
                        // at the separator. An instance function uses "->" when the variable's
                        // declared type is a pointer and "." otherwise. Example: variable p of
                        // pointer type with int GetX() gives "return p->GetX();".
                        if (function.IsShared) {
                            String n = "";
                            int sep = -1;
                            if ((sep = function.FullName.LastIndexOf(_TypeSeparator)) > -1) {
                                n = function.FullName.Substring(0, sep);
                            }
                            code.Append(n);
                            code.Append("::");
                        } else {
                            code.Append(variable.Name);
                            if (variableType.TypeKind == vsCMTypeRef.vsCMTypeRefPointer) {
                                code.Append("->");
                            } else {
                                code.Append('.');
                            }
                        }
                        code.Append(function.Name);
                        code.Append('(');

                        comma = "";
                        foreach (CodeElement param in function.Parameters) {
                            if (param.Kind == vsCMElement.vsCMElementParameter) {
                                CodeParameter2 parameter = (CodeParameter2)param;
                                code.Append(comma);
                                code.Append(parameter.Name);
                                comma = ", ";
                            }
                        }
                        code.Append(");");
                        code.Append(newLine);
                        code.Append('}');
                        code.Append(newLine);
                        code.Append(newLine);
                        break;
                    }
                }
            }

            if (_Form.SurroundWithRegion) {
                // The closing title is 7 characters longer, so 49 replaces 56 to keep the
                // 74-character width. A 3-letter name gives 23 spaces on each side of "End Of
                // Wrappings For abc".
                spaces = 49 - variable.Name.Length;
                left = spaces / 2 + spaces % 2;

                spaces /= 2;

                code.Append("/*                                                                      */");
                code.Append(newLine);
                code.Append("/*");
                code.Append(String.Format("{0," + spaces.ToString() + "}", " "));
                code.Append("End Of Wrappings For " + variable.Name);
                code.Append(String.Format("{0," + left.ToString() + "}", " "));
                code.Append("*/");
                code.Append(newLine);
                code.Append("/************************************************************************/");
                code.Append(newLine);
            }
        }
    }
}
