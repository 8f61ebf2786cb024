// A plain stand-in of Visual Studio's automation objects: the IDE (DTE2), its commands and
// command bars, the add-in and the open document. It is not the IDE: each object answers only
// from the values it is given, and any other member throws NotImplementedException.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;
using Castle.DynamicProxy;
using EnvDTE;
using EnvDTE80;
using Microsoft.VisualStudio.CommandBars;

namespace VisualStudio.Stubs
{
    /// <summary>The IDE: hands out a DTE2 and records the commands added to it.</summary>
    public class Ide
    {
        private static readonly ProxyGenerator _Generator = new ProxyGenerator();

        public readonly DTE2 Dte;
        /// <summary>The registered commands, by full name.</summary>
        public readonly Dictionary<String, Command> Commands = new Dictionary<String, Command>();
        /// <summary>The name of the command bar each command's control was put on, by command name.</summary>
        public readonly Dictionary<String, String> Controls = new Dictionary<String, String>();
        /// <summary>What DTE2.ActiveDocument answers; null when no document is open.</summary>
        public Document ActiveDocument;

        public Ide() {
            Dictionary<String, CommandBar> bars = new Dictionary<String, CommandBar>();
            bars.Add("Code Window", Make<CommandBar>(new { Name = "Code Window" }));
            Dte = Make<DTE2>(new {
                ActiveDocument = Call(args => ActiveDocument),
                Commands = Make<Commands2>(new { AddNamedCommand2 = Call(AddNamedCommand2) }),
                CommandBars = Make<CommandBars>(new { Item = Call(args => bars[(String)args[0]]) })
            });
        }

        /// <summary>Commands2.AddNamedCommand2: the command is named after the add-in's ProgID.</summary>
        private object AddNamedCommand2(object[] args) {
            String name = ((AddIn)args[0]).ProgID + "." + args[1];
            if (Commands.ContainsKey(name)) {
                throw new ArgumentException("A command named " + name + " already exists.");
            }
            Command command = Make<Command>(new { Name = name, AddControl = Call(a => Controls[name] = ((CommandBar)a[0]).Name) });
            Commands.Add(name, command);
            return command;
        }

        public static AddIn AddIn(String progId) {
            return Make<AddIn>(new { ProgID = progId });
        }

        /// <summary>
        /// A document in the given code model language with the caret on element, or on nothing
        /// when element is null. Asking for an element of another kind throws, as the IDE does.
        /// </summary>
        public static Document Document(String language, CodeElement element) {
            FileCodeModel model = Make<FileCodeModel>(new {
                Language = language,
                CodeElementFromPoint = Call(args => {
                    if (element == null || element.Kind != (vsCMElement)args[1]) {
                        throw new COMException("There is no element of that kind at this point.");
                    }
                    return element;
                })
            });
            return Make<Document>(new {
                Selection = Make<TextSelection>(new { ActivePoint = Make<VirtualPoint>(new { }) }),
                ProjectItem = Make<ProjectItem>(new { FileCodeModel = model })
            });
        }

        /// <summary>
        /// An object of type T, and of each type in also, whose members answer from the
        /// properties of values: a member reads the value of its name, and a value made by Call
        /// is called with the member's arguments.
        /// </summary>
        public static T Make<T>(object values, params Type[] also) {
            return (T)_Generator.CreateInterfaceProxyWithoutTarget(typeof(T), also, new Answers(values));
        }

        public static Func<object[], object> Call(Func<object[], object> call) {
            return call;
        }

        private class Answers : IInterceptor
        {
            private readonly object _Values;

            public Answers(object values) {
                _Values = values;
            }

            public void Intercept(IInvocation invocation) {
                String name = invocation.Method.Name;
                PropertyInfo value = _Values.GetType().GetProperty(name.StartsWith("get_") ? name.Substring(4) : name);
                if (value == null) {
                    throw new NotImplementedException(invocation.Method.DeclaringType.Name + "." + name);
                }
                object answer = value.GetValue(_Values, null);
                Func<object[], object> call = answer as Func<object[], object>;
                invocation.ReturnValue = call != null ? call(invocation.Arguments) : answer;
            }
        }
    }
}
