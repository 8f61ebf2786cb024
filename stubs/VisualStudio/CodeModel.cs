// A plain stand-in of Visual Studio's code model: types, members, parameters, type references
// and attributes that answer only from the values given to them. A type or member is named by
// the last part of its full name, after "." or "::".
using System;
using System.Collections.Generic;
using EnvDTE;
using EnvDTE80;

namespace VisualStudio.Stubs
{
    public static class CodeModel
    {
        private static readonly CodeElement[] None = new CodeElement[0];

        /// <summary>A collection that foreach walks.</summary>
        public static CodeElements Elements(params CodeElement[] items) {
            // Only GetEnumerator answers in this stub; Count and Item, which Visual Studio's
            // CodeElements supports, throw NotImplementedException here.
            return Ide.Make<CodeElements>(new { GetEnumerator = Ide.Call(args => items.GetEnumerator()) });
        }

        public static CodeTypeRef TypeRef(String asString, CodeType codeType = null, vsCMTypeRef typeKind = vsCMTypeRef.vsCMTypeRefCodeType, CodeTypeRef elementType = null) {
            return Ide.Make<CodeTypeRef>(new { AsString = asString, CodeType = codeType, TypeKind = typeKind, ElementType = elementType });
        }

        /// <summary>A class, interface or struct, as kind says.</summary>
        public static CodeElement Type(vsCMElement kind, String fullName, CodeElement[] members, CodeElement[] bases = null, CodeElement[] interfaces = null) {
            Type face = kind == vsCMElement.vsCMElementClass ? typeof(CodeClass) : kind == vsCMElement.vsCMElementInterface ? typeof(CodeInterface) : typeof(CodeStruct);
            return Ide.Make<CodeElement>(new {
                Name = NameOf(fullName), FullName = fullName, Kind = kind, Members = Elements(members),
                Bases = Elements(bases ?? None), ImplementedInterfaces = Elements(interfaces ?? None)
            }, typeof(CodeType), face);
        }

        public static CodeElement Delegate(params CodeElement[] parameters) {
            return Ide.Make<CodeElement>(new { Parameters = Elements(parameters) }, typeof(CodeType), typeof(CodeDelegate));
        }

        /// <summary>A function; overloads, filled by the caller, lists it and its siblings.</summary>
        public static CodeElement Function(String fullName, vsCMAccess access, String type, CodeElement[] parameters = null, bool isShared = false,
                                           bool canOverride = false, CodeElement[] attributes = null, List<CodeElement> overloads = null) {
            return Ide.Make<CodeElement>(new {
                Name = NameOf(fullName), FullName = fullName, Kind = vsCMElement.vsCMElementFunction, Access = access, Type = TypeRef(type),
                Parameters = Elements(parameters ?? None), IsShared = isShared, CanOverride = canOverride, Attributes = Elements(attributes ?? None),
                Overloads = Ide.Call(args => overloads == null ? null : Elements(overloads.ToArray()))
            }, typeof(CodeFunction), typeof(CodeFunction2));
        }

        /// <summary>A property; static and virtual as its first accessor is.</summary>
        public static CodeElement Property(String fullName, vsCMAccess access, String type, CodeElement getter, CodeElement setter) {
            CodeFunction accessor = (CodeFunction)(getter ?? setter);
            return Ide.Make<CodeElement>(new {
                Name = NameOf(fullName), FullName = fullName, Kind = vsCMElement.vsCMElementProperty, Access = access, Type = TypeRef(type),
                Attributes = Elements(), Getter = (CodeFunction)getter, Setter = (CodeFunction)setter, IsShared = accessor.IsShared,
                ReadWrite = getter == null ? vsCMPropertyKind.vsCMPropertyKindWriteOnly : setter == null ? vsCMPropertyKind.vsCMPropertyKindReadOnly : vsCMPropertyKind.vsCMPropertyKindReadWrite,
                OverrideKind = accessor.CanOverride ? vsCMOverrideKind.vsCMOverrideKindVirtual : vsCMOverrideKind.vsCMOverrideKindNone
            }, typeof(CodeProperty), typeof(CodeProperty2));
        }

        /// <summary>A field-like event, without accessors of its own.</summary>
        public static CodeElement Event(String fullName, vsCMAccess access, CodeTypeRef type, bool isShared = false) {
            return Ide.Make<CodeElement>(new {
                Name = NameOf(fullName), FullName = fullName, Kind = vsCMElement.vsCMElementEvent, Access = access, Type = type,
                Attributes = Elements(), IsShared = isShared, OverrideKind = vsCMOverrideKind.vsCMOverrideKindNone, IsPropertyStyleEvent = false,
                Adder = (CodeFunction)null, Remover = (CodeFunction)null
            }, typeof(CodeEvent));
        }

        public static CodeElement Variable(String fullName, CodeTypeRef type) {
            // A variable here answers only Name, FullName, Kind and Type; Access and the other
            // CodeVariable members throw NotImplementedException, unlike Visual Studio, where they
            // are supported.
            return Ide.Make<CodeElement>(new { Name = NameOf(fullName), FullName = fullName, Kind = vsCMElement.vsCMElementVariable, Type = type }, typeof(CodeVariable));
        }

        public static CodeElement Parameter(String name, String type, vsCMParameterKind kind = vsCMParameterKind.vsCMParameterKindNone) {
            return Parameter(name, TypeRef(type), kind);
        }

        public static CodeElement Parameter(String name, CodeTypeRef type, vsCMParameterKind kind = vsCMParameterKind.vsCMParameterKindNone) {
            return Ide.Make<CodeElement>(new { Name = name, FullName = name, Kind = vsCMElement.vsCMElementParameter, Type = type, ParameterKind = kind },
                                         typeof(CodeParameter), typeof(CodeParameter2));
        }

        public static CodeElement Attribute(String name, String value) {
            // No FullName is given, so reading it throws NotImplementedException here, unlike
            // Visual Studio's CodeAttribute, which gives the attribute's full name.
            return Ide.Make<CodeElement>(new { Name = name, Kind = vsCMElement.vsCMElementAttribute, Value = value },
                                         typeof(CodeAttribute), typeof(CodeAttribute2));
        }

        private static String NameOf(String fullName) {
            return fullName.Substring(Math.Max(fullName.LastIndexOf('.'), fullName.LastIndexOf(':')) + 1);
        }
    }
}
