/*
 * Builds a code-model document whose caret rests on a field or parameter of type Sample, with
 * every type name spelled the way the chosen language writes it. The language code picks VB
 * keywords, "::" separators for VC and MC, and the string type: const char * in VC, a managed
 * handle in MC. Sample derives from SampleBase and implements ISample. Its members cover a
 * constructor, a finalizer or destructor, two overloads, a static method, an out or ref parameter,
 * virtual, protected and private methods, a read-only property, an event and, in C# only, an
 * indexer.
 */
using System;
using System.Collections.Generic;
using EnvDTE;
using EnvDTE80;
using VisualStudio.Stubs;
using static EnvDTE.vsCMAccess;
using static VisualStudio.Stubs.CodeModel;

namespace WrapiHost
{
    /// <summary>
    /// A stand-in document holding "class Holder { Sample _sample; void Use(Sample sample); }",
    /// where Sample derives from SampleBase and implements ISample, named as the language writes it.
    /// </summary>
    static class Sample
    {
        public static Document Document(String language, String caret)
        {
            // VC and MC both count as C++ here, so both use "::" in full names.
            bool vb = language == "VB", cpp = language == "VC" || language == "MC";
            String sep = cpp ? "::" : ".";
            String Int = vb ? "Integer" : "int";
            String Str = vb ? "String" : language == "VC" ? "const char *" : language == "MC" ? "System::String ^" : "string";
            String Bool = vb ? "Boolean" : "bool";
            String Void = vb ? "Void" : "void";
            // VB parameters are made ByVal (kind In), while other languages give no parameter
            // kind.
            CodeElement Par(String name, String typeName) => Parameter(name, typeName, vb ? vsCMParameterKind.vsCMParameterKindIn : vsCMParameterKind.vsCMParameterKindNone);

            // The full name is written with its owner, so "ISample.Close" is created, and the
            // element's Name is the part after the last separator, "Close".
            CodeElement close = Function("ISample" + sep + "Close", vsCMAccessPublic, Void);
            CodeElement isample = Type(vsCMElement.vsCMElementInterface, "ISample", new[] { close });
            CodeElement baseClass = Type(vsCMElement.vsCMElementClass, "SampleBase", new[] {
                Function("SampleBase" + sep + "Reset", vsCMAccessPublic, Void, canOverride: true),
                Function("SampleBase" + sep + "Describe", vsCMAccessPublic, Str)
            });

            String s = "Sample" + sep;
            // Both Add overloads get the same list before either is added. Overloads reads the
            // list only when asked, so each one lists both overloads.
            List<CodeElement> adds = new List<CodeElement>();
            adds.Add(Function(s + "Add", vsCMAccessPublic, Void, new[] { Par("value", Int) }, attributes: new[] { Attribute("Obsolete", "\"Use Append\"") }, overloads: adds));
            adds.Add(Function(s + "Add", vsCMAccessPublic, Void, new[] { Par("text", Str) }, overloads: adds));
            CodeElement handler = Delegate(Par("sender", vb ? "Object" : cpp ? "System::Object ^" : "object"), Par("e", cpp ? "System::EventArgs ^" : "EventArgs"));
            // The constructor and destructor take the language's names: New and a protected
            // Finalize in VB, Sample and ~Sample elsewhere.
            List<CodeElement> members = new List<CodeElement> {
                Function(s + (vb ? "New" : "Sample"), vsCMAccessPublic, Void),
                Function(s + (vb ? "Finalize" : "~Sample"), vb ? vsCMAccessProtected : vsCMAccessPublic, Void),
                adds[0], adds[1],
                Function(s + "Parse", vsCMAccessPublic, Int, new[] { Par("text", Str) }, isShared: true),
                Function(s + "TryGet", vsCMAccessPublic, Bool, new[] { Par("key", Str), cpp ? Par("value", "int &") :
                    Parameter("value", Int, vb ? vsCMParameterKind.vsCMParameterKindRef : vsCMParameterKind.vsCMParameterKindOut) }, canOverride: true),
                Function(s + "Reset", vsCMAccessPublic, Void, canOverride: true),
                Function(s + "Validate", vsCMAccessProtected, Bool),
                Function(s + "Log", vsCMAccessPrivate, Void, new[] { Par("message", Str) }),
                Property(s + "Count", vsCMAccessPublic, Int, Function(s + "Count", vsCMAccessPublic, Int), null),
                Event(s + "Changed", vsCMAccessPublic, TypeRef("ChangedHandler", (CodeType)handler))
            };
            // Only C# gets the indexer, named "@this", whose getter and setter share the one index
            // parameter.
            if (language == "CSharp") {
                CodeElement[] index = { Par("index", Int) };
                members.Add(Property(s + "@this", vsCMAccessPublic, Str, Function(s + "@this", vsCMAccessPublic, Str, index), Function(s + "@this", vsCMAccessPublic, Void, index)));
            }
            // The base class and the interface are the elements built above, so their members come
            // from those objects and not from Sample's own list.
            CodeElement sample = Type(vsCMElement.vsCMElementClass, "Sample", members.ToArray(), new[] { baseClass }, new[] { isample });

            // In VC the field is a pointer, whose own CodeType is null: Wrapi takes its element type.
            CodeTypeRef type = language == "VC" ? TypeRef("Sample *", null, vsCMTypeRef.vsCMTypeRefPointer, TypeRef("Sample", (CodeType)sample))
                                                : TypeRef("Sample", (CodeType)sample);
            // Any caret word other than "field" or "parameter" leaves the caret on no element. The
            // document then throws when asked for an element at the caret.
            CodeElement element = caret == "field" ? Variable("Holder" + sep + "_sample", type) : caret == "parameter" ? Parameter("sample", type) : null;

            // Program accepts only these four codes, so "CSharp" is the one that reaches the
            // default branch.
            switch (language) {
                case "VB": return Ide.Document(CodeModelLanguageConstants.vsCMLanguageVB, element);
                case "VC": return Ide.Document(CodeModelLanguageConstants.vsCMLanguageVC, element);
                case "MC": return Ide.Document(CodeModelLanguageConstants.vsCMLanguageMC, element);
                default: return Ide.Document(CodeModelLanguageConstants.vsCMLanguageCSharp, element);
            }
        }
    }
}
