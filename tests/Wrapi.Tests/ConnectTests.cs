/*
 * Tests the add-in's Connect class end to end, driving it through the Ide's DTE as a host would.
 * Each test gets a fresh Ide and Connect, connects them in UI-setup mode and puts "before" on the
 * clipboard. Exec sets the open document and runs the command. While the dialog is open, an
 * Application.Idle handler finds the visible FuncSelector and lets the test check, uncheck, set a
 * prefix and click OK or Cancel. Exec then returns the clipboard text with line ends reduced to
 * "\n". Parallel runs are turned off because the clipboard and Application.OpenForms are shared by
 * the whole process. The tests cover command status, the dialog's tree and counts, C#, VB and C++
 * output, cancelling, array and pointer fields, and ImageGroupBox drawing.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using EnvDTE;
using EnvDTE80;
using Extensibility;
using VisualStudio.Stubs;
using Xunit;
using static EnvDTE.vsCMAccess;
using static EnvDTE.vsCMElement;
using static VisualStudio.Stubs.CodeModel;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Wrapi.Tests
{
    /// <summary>Drives Connect as the host does, with the stand-in IDE, and works the dialog as a user would.</summary>
    public class ConnectTests
    {
        /// <summary>
        /// The ProgID "Wrapi.Connect" plus "." plus the command's own name, which is how Ide names
        /// every added command.
        /// </summary>
        private const String Command = "Wrapi.Connect.Wrapi";
        private const String CSharp = CodeModelLanguageConstants.vsCMLanguageCSharp;
        private const String VB = CodeModelLanguageConstants.vsCMLanguageVB;
        private const String VC = CodeModelLanguageConstants.vsCMLanguageVC;
        private const String MC = CodeModelLanguageConstants.vsCMLanguageMC;

        /// <summary>
        /// xUnit builds a new instance for each test, so no Ide, command or banner state carries
        /// over between tests.
        /// </summary>
        private readonly Ide _Ide = new Ide();
        private readonly Connect _Connect = new Connect();
        /// <summary>
        /// Set by Exec and kept after the dialog closes, so assertions can read the tree and counts
        /// as the dialog left them.
        /// </summary>
        private FuncSelector _Form;

        /// <summary>
        /// The "before" text lets a test tell that nothing was copied.
        /// </summary>
        public ConnectTests() {
            Array custom = new object[0];
            _Connect.OnConnection(_Ide.Dte, ext_ConnectMode.ext_cm_UISetup, Ide.AddIn("Wrapi.Connect"), ref custom);
            Clipboard.SetText("before");
        }

        /// <summary>
        /// A null document stands for an IDE with no open document.
        /// </summary>
        private vsCommandStatus Status(Document document) {
            _Ide.ActiveDocument = document;
            vsCommandStatus status = vsCommandStatus.vsCommandStatusUnsupported;
            object text = null;
            _Connect.QueryStatus(Command, vsCommandStatusTextWanted.vsCommandStatusTextWantedNone, ref status, ref text);
            return status;
        }

        /// <summary>Runs the command on element; user works the open dialog and closes it. Returns the clipboard's text.</summary>
        private String Exec(String language, CodeElement element, Action<FuncSelector> user) {
            _Ide.ActiveDocument = Ide.Document(language, element);
            EventHandler idle = null;
            // The handler takes the first visible FuncSelector and removes itself before calling
            // user, so user runs once for each Exec. user must close the form, or Exec does not
            // return.
            idle = delegate {
                _Form = Application.OpenForms.OfType<FuncSelector>().FirstOrDefault(f => f.Visible);
                if (_Form != null) {
                    Application.Idle -= idle;
                    user(_Form);
                }
            };
            // The handler has to be attached before Exec, because the dialog is worked from inside
            // that call.
            Application.Idle += idle;
            object varIn = null, varOut = null;
            bool handled = false;
            try {
                _Connect.Exec(Command, vsCommandExecOption.vsCommandExecOptionDoDefault, ref varIn, ref varOut, ref handled);
            } finally {
                // The handler is also removed when no dialog appears or Exec throws, so it cannot
                // act in a later run or test.
                Application.Idle -= idle;
            }
            // Windows clipboard text uses CRLF; with "\n" the expected strings stay short.
            return Clipboard.GetText().Replace("\r\n", "\n");
        }

        private static void Ok(FuncSelector form) {
            form.AcceptButton.PerformClick();
        }

        /// <summary>
        /// The type reference is spelled with the short Name, so a type "N.Widget" gives a field of
        /// type "Widget" whose CodeType is that type.
        /// </summary>
        private static CodeElement Field(String fullName, CodeElement type) {
            return Variable(fullName, TypeRef(type.Name, (CodeType)type));
        }

        [Fact]
        public void OnConnectionRegistersTheCommandAndQueryStatusEnablesItOnVariables() {
            // The constructor's OnConnection already put the command's control on the "Code
            // Window" bar.
            Assert.Equal("Code Window", _Ide.Controls[Command]);
            Array custom = new object[0];
            // Connecting again must not fail, although AddNamedCommand2 in Ide throws
            // ArgumentException for a name already taken.
            _Connect.OnConnection(_Ide.Dte, ext_ConnectMode.ext_cm_UISetup, Ide.AddIn("Wrapi.Connect"), ref custom);

            CodeElement type = Type(vsCMElementClass, "N.Widget", new CodeElement[0]);
            // A field or parameter under the caret enables the command. With no element there, or
            // no document at all, it is only Supported.
            vsCommandStatus enabled = vsCommandStatus.vsCommandStatusSupported | vsCommandStatus.vsCommandStatusEnabled;
            Assert.Equal(enabled, Status(Ide.Document(CSharp, Field("N.Holder._widget", type))));
            Assert.Equal(enabled, Status(Ide.Document(CSharp, Parameter("widget", TypeRef("N.Widget", (CodeType)type)))));
            Assert.Equal(vsCommandStatus.vsCommandStatusSupported, Status(Ide.Document(CSharp, null)));
            Assert.Equal(vsCommandStatus.vsCommandStatusSupported, Status(null));
        }

        [Fact]
        public void TheDialogListsMembersByOwningType() {
            CodeElement thing = Type(vsCMElementInterface, "N.IThing", new[] { Function("N.IThing.Close", vsCMAccessPublic, "void") });
            CodeElement baseClass = Type(vsCMElementClass, "N.Base", new[] {
                Function("N.Base.Run", vsCMAccessPublic, "void", new[] { Parameter("n", "int") }),
                Function("N.Base.Stop", vsCMAccessProtected, "void")
            });
            List<CodeElement> runs = new List<CodeElement>();
            // Only runs[0] is placed in Widget's members. Both Run overloads still reach the tree
            // and the code, because each one lists the shared runs list as its overloads.
            runs.Add(Function("N.Widget.Run", vsCMAccessPublic, "void", new[] { Parameter("n", "int") }, overloads: runs));
            runs.Add(Function("N.Widget.Run", vsCMAccessPublic, "void", new[] { Parameter("s", "string") }, overloads: runs));
            CodeElement widget = Type(vsCMElementClass, "N.Widget", new[] {
                Function("N.Widget.Widget", vsCMAccessPublic, "void"), runs[0],
                Function("N.Widget.~Widget", vsCMAccessPublic, "void"),
                Function("N.Widget.Hide", vsCMAccessPrivate, "void"),
                Property("N.Widget.Size", vsCMAccessPublic, "int", Function("N.Widget.Size", vsCMAccessPublic, "int"), null)
            }, new[] { baseClass }, new[] { thing });

            int selected = 0;
            // selected records the count when the dialog opens, before the test unchecks Size.
            String code = Exec(CSharp, Field("N.Holder._widget", widget), form => {
                selected = form.SelectedCount;
                // A property node is keyed by its bare name, while methods without parameters are
                // keyed with a trailing "@", as "Hide@" and "Tidy@" show below.
                form.Items["N.Widget"].Nodes["Size"].Checked = false;
                Ok(form);
            });

            // The roots come in this order: the variable's own type, then its bases, then its
            // interfaces, each with an icon for its kind.
            Assert.Equal(new[] { "N.Widget:class", "N.Base:class", "N.IThing:interface" }, _Form.Items.Cast<TreeNode>().Select(n => n.Text + ":" + n.ImageKey));
            // The "+" marks a checked node. Public members start checked, while private Hide and
            // protected Stop do not. Size was checked until the test cleared it. The constructor
            // and destructor get no node.
            Assert.Equal(new[] { "Run( int ):methodpub+", "Run( string ):methodpub+", "Hide(  ):methodpriv", "Size:proprpub", "Stop(  ):methodpro", "Close(  ):methodpub+" },
                         _Form.Items.Cast<TreeNode>().SelectMany(t => t.Nodes.Cast<TreeNode>()).Select(n => n.Text + ":" + n.ImageKey + (n.Checked ? "+" : "")));
            Assert.Equal("Wrappings for \"_widget\"", _Form.Header);
            Assert.Equal("Widget", _Form.VariableType);
            // Total 6 is Run, Run, Hide, Size, Stop and Close. Public 4 is Run, Run, Size and
            // Close. All four public members start checked, so selected is 4. Unchecking Size
            // leaves 3. There is 1 base and 1 interface.
            Assert.Equal(new[] { 6, 4, 4, 3, 1, 1 }, new[] { _Form.TotalCount, _Form.PublicsCount, selected, _Form.SelectedCount, _Form.BasesCount, _Form.InterfacesCount });
            Assert.Contains("_widget.Run(n);", code);
            Assert.Contains("_widget.Run(s);", code);
        }

        [Fact]
        public void CSharpWrappersForwardToTheVariable() {
            // The getter and setter of the indexer share this one parameter array.
            CodeElement[] index = { Parameter("i", "int") };
            CodeElement widget = Type(vsCMElementClass, "N.Widget", new[] {
                Function("N.Widget.Fetch", vsCMAccessPublic, "bool", new[] {
                    Parameter("count", "int", vsCMParameterKind.vsCMParameterKindRef), Parameter("name", "string", vsCMParameterKind.vsCMParameterKindOut) }, canOverride: true),
                Function("N.Widget.Make", vsCMAccessPublic, "N.Widget", new[] { Parameter("text", "string") }, isShared: true),
                Function("N.Widget.Hide", vsCMAccessPublic, "void"),
                Property("N.Widget.Size", vsCMAccessPublic, "int", Function("N.Widget.Size", vsCMAccessPublic, "int"), Function("N.Widget.Size", vsCMAccessPublic, "void")),
                Property("N.Widget.@this", vsCMAccessPublic, "string", Function("N.Widget.@this", vsCMAccessPublic, "string", index), Function("N.Widget.@this", vsCMAccessPublic, "void", index)),
                Event("N.Widget.Changed", vsCMAccessPublic, TypeRef("System.EventHandler"))
            });

            // The prefix is added to the method, property and event names, but not to the indexer,
            // which is written as "this".
            String code = Exec(CSharp, Field("N.Holder._widget", widget), form => {
                form.Items["N.Widget"].Nodes["Hide@"].Checked = false;
                form.Prefix = "w";
                Ok(form);
            });

            // The region lines appear although the test never sets the region check box. The ref
            // and out kinds are kept in both the signature and the call, and canOverride makes the
            // wrapper virtual.
            Assert.StartsWith("#region Wrappings For _widget\n\npublic virtual bool wFetch( ref int count, out string name )\n{\nreturn _widget.Fetch(ref count, out name);\n}\n\n", code);
            // A static member is called through its type's name, not through the field.
            Assert.Contains("public static N.Widget wMake( string text )\n{\nreturn N.Widget.Make(text);\n}", code);
            Assert.Contains("public int wSize\n{\nget\n{\nreturn _widget.Size;\n}\nset\n{\n_widget.Size = value;\n}\n}", code);
            Assert.Contains("public string this [ int i ]\n{\nget\n{\nreturn _widget[i ];\n}\nset\n{\n_widget[i ] = value;\n}\n}", code);
            Assert.Contains("public event System.EventHandler wChanged\n{\nadd\n{\n_widget.Changed += value;\n}\nremove\n{\n_widget.Changed -= value;\n}\n}", code);
            // The unchecked Hide leaves no trace in the output.
            Assert.DoesNotContain("Hide", code);
            Assert.EndsWith("}\n\n#endregion", code);
        }

        [Fact]
        public void VBWrappersUseSubsFunctionsAndCustomEvents() {
            vsCMParameterKind byVal = vsCMParameterKind.vsCMParameterKindIn;
            // Parameters of kind In come out as ByVal, as in the RaiseEvent line expected below.
            CodeElement handler = Delegate(Parameter("sender", "Object", byVal), Parameter("e", "EventArgs", byVal));
            CodeElement widget = Type(vsCMElementClass, "N.Widget", new[] {
                Function("N.Widget.New", vsCMAccessPublic, "Void"),
                Function("N.Widget.Finalize", vsCMAccessProtected, "Void"),
                Function("N.Widget.Fetch", vsCMAccessPublic, "Boolean", new[] { Parameter("count", "Integer", vsCMParameterKind.vsCMParameterKindRef) }),
                Function("N.Widget.Clear", vsCMAccessPublic, "Void"),
                Function("N.Widget.Tidy", vsCMAccessDefault, "Void"),
                Property("N.Widget.Size", vsCMAccessPublic, "Integer", Function("N.Widget.Size", vsCMAccessPublic, "Integer"), null),
                Event("N.Widget.Changed", vsCMAccessPublic, TypeRef("N.ChangedHandler", (CodeType)handler))
            });

            String code = Exec(VB, Field("N.Holder._widget", widget), form => {
                // Tidy has default access and starts unchecked. Once checked, it is written as a
                // Private Sub.
                form.Items["N.Widget"].Nodes["Tidy@"].Checked = true;
                Ok(form);
            });

            // Total 5 is Fetch, Clear, Tidy, Size and Changed; New and Finalize are left out.
            Assert.Equal(5, _Form.TotalCount);
            // Void members become Subs and the others Functions. The event is a Custom Event,
            // whose RaiseEvent takes its parameters from the handler delegate and whose raise line
            // is left commented out.
            Assert.Equal("#Region \"Wrappings For _widget\"\n\n" +
                "Public Function Fetch( ByRef count As Integer ) As Boolean\nReturn _widget.Fetch(count)\nEnd Function\n\n" +
                "Public Sub Clear(  )\n_widget.Clear()\nEnd Sub\n\n" +
                "Private Sub Tidy(  )\n_widget.Tidy()\nEnd Sub\n\n" +
                "Public ReadOnly Property Size() As Integer\nGet\nReturn _widget.Size\nEnd Get\nEnd Property\n\n" +
                "Public Custom Event Changed As N.ChangedHandler\nAddHandler (ByVal value As N.ChangedHandler)\nAddHandler _widget.Changed, value\nEnd AddHandler\n" +
                "RemoveHandler (ByVal value As N.ChangedHandler)\nRemoveHandler _widget.Changed, value\nEnd RemoveHandler\n" +
                "RaiseEvent ( ByVal sender As Object, ByVal e As EventArgs )\n' RaiseEvent _widget.Changed( sender, e )\nEnd RaiseEvent\nEnd Event\n\n#End Region", code);
        }

        [Fact]
        public void CppWrappersCallThroughThePointerUnderABannerThatVCWritesOnce() {
            CodeElement widget = Type(vsCMElementClass, "N::Widget", new[] {
                Function("N::Widget::Run", vsCMAccessPublic, "void", new[] { Parameter("n", "int") }),
                Function("N::Widget::Make", vsCMAccessPublic, "N::Widget *", isShared: true),
                Property("N::Widget::Size", vsCMAccessPublic, "int", Function("N::Widget::Size", vsCMAccessPublic, "int"), null),
                Event("N::Widget::Changed", vsCMAccessPublic, TypeRef("System::EventHandler ^"))
            });
            // The field is a pointer with no CodeType of its own, so the members are found through
            // its element type, and calls use "->".
            CodeElement field = Variable("N::Holder::_widget", TypeRef("N::Widget *", null, vsCMTypeRef.vsCMTypeRefPointer, TypeRef("N::Widget", (CodeType)widget)));
            // Each banner line is 74 characters: "/" + 72 stars + "/". For the title, 2 + 24 + the
            // 21 characters of "Wrappings For _widget" + 25 + 2 also make 74.
            String stars = "/" + new String('*', 72) + "/\n", blank = "/*" + new String(' ', 70) + "*/\n";

            // Only Run and the static Make are written, under a single "public:". The property and
            // the event give no output in VC.
            Assert.Equal(stars + "/*" + new String(' ', 24) + "Wrappings For _widget" + new String(' ', 25) + "*/\n" + blank +
                "public:\nvoid Run( int n )\n{\n_widget->Run(n);\n}\n\n" +
                "static N::Widget * Make(  )\n{\nreturn N::Widget::Make();\n}\n\n" +
                blank + "/*" + new String(' ', 21) + "End Of Wrappings For _widget" + new String(' ', 21) + "*/\n" + stars, Exec(VC, field, Ok));
            // A second VC run with the same Connect leaves out the banner.
            Assert.StartsWith("public:\nvoid Run", Exec(VC, field, Ok));
            // MC still gets the banner after the VC runs.
            Assert.StartsWith(stars, Exec(MC, field, Ok));
            // A parameter of the same pointer type is called through its own name.
            Assert.Contains("widget->Run(n);", Exec(VC, Parameter("widget", ((CodeVariable)field).Type), Ok));
        }

        [Fact]
        public void CancelCopiesNothingAndKeepsTheBannerForTheNextRun() {
            CodeElement field = Field("N::Holder::_widget", Type(vsCMElementClass, "N::Widget", new[] { Function("N::Widget::Run", vsCMAccessPublic, "void") }));

            // Cancel leaves "before" on the clipboard. The next OK still gets the banner, so the
            // cancelled run did not count as the one banner.
            Assert.Equal("before", Exec(VC, field, form => form.CancelButton.PerformClick()));
            Assert.StartsWith("/****", Exec(VC, field, Ok));
        }

        [Fact]
        public void AnArrayFieldListsItsElementTypeAndUnvisitedOwnersGetAGuessedIcon() {
            // Move is owned by Point. Draw and Pick carry full names of N.IShape and N.Item, which
            // are neither a base nor an interface of Point.
            CodeElement point = Type(vsCMElementStruct, "N.Point", new[] {
                Function("N.Point.Move", vsCMAccessPublic, "void"),
                Function("N.IShape.Draw", vsCMAccessPublic, "void"),
                Function("N.Item.Pick", vsCMAccessPublic, "void")
            });

            // For an array field, the element type's members are listed.
            Exec(CSharp, Variable("N.Holder._points", TypeRef("N.Point[]", null, vsCMTypeRef.vsCMTypeRefArray, TypeRef("N.Point", (CodeType)point))), Ok);

            Assert.Equal("Point", _Form.VariableType);
            // The owners found only in member names get their own root nodes: N.IShape is shown as
            // an interface and N.Item as a class.
            Assert.Equal(new[] { "N.Point:struct", "N.IShape:interface", "N.Item:class" }, _Form.Items.Cast<TreeNode>().Select(n => n.Text + ":" + n.ImageKey));

            // The element type of this pointer has no CodeType, so the type keeps its full
            // spelling "int *" and no members are listed.
            Exec(VC, Variable("N::Holder::_count", TypeRef("int *", null, vsCMTypeRef.vsCMTypeRefPointer, TypeRef("int"))), Ok);
            Assert.Equal("int *", _Form.VariableType);
            Assert.Equal(0, _Form.TotalCount);
        }

        [Fact]
        public void ImageGroupBoxDrawsItsImageWhereImageAlignPutsIt() {
            Bitmap image = new Bitmap(10, 10);
            using (Graphics g = Graphics.FromImage(image)) {
                g.Clear(Color.Red);
            }
            GLib.ImageGroupBox box = new GLib.ImageGroupBox { Size = new Size(100, 60), Image = image, Padding = new Padding(5, 0, 5, 0) };
            // Each probe draws the box again into a new bitmap, so it sees the current ImageAlign.
            Func<int, int, bool> red = (x, y) => {
                Bitmap drawn = new Bitmap(100, 60);
                box.DrawToBitmap(drawn, new Rectangle(0, 0, 100, 60));
                return drawn.GetPixel(x, y).ToArgb() == Color.Red.ToArgb();
            };

            // With the default alignment, the image sits at the top right inside the padding. 100
            // minus 5 padding minus 10 width gives x 85 to 94, so 84 and 95 are not red.
            Assert.True(red(85, 5) && !red(84, 5) && !red(95, 5));
            box.ImageAlign = ContentAlignment.MiddleCenter;
            // Centred, the image spans x (100-10)/2 = 45 to 54 and y (60-10)/2 = 25 to 34. The
            // equal left and right padding leaves the centre where it was.
            Assert.True(red(45, 25) && !red(44, 25) && red(54, 34) && !red(54, 35));
        }
    }
}
