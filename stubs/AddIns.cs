// Stand-in for the host CMS: the add-in attributes and AddInManager, with only the members that
// src/MethodAddIn.cs uses.
using System;
using System.Linq;
using System.Reflection;

namespace Dynamicweb.Extensibility.AddIns
{
    public class AddInNameAttribute : Attribute
    {
        public AddInNameAttribute(string name)
        {
        }
    }

    public class AddInLabelAttribute : Attribute
    {
        public AddInLabelAttribute(string label)
        {
        }
    }

    public class AddInDescriptionAttribute : Attribute
    {
        public AddInDescriptionAttribute(string description)
        {
        }
    }

    public class AddInIgnoreAttribute : Attribute
    {
        public AddInIgnoreAttribute(bool ignore)
        {
        }
    }

    public class AddInParameterAttribute : Attribute
    {
        public AddInParameterAttribute(string name)
        {
        }
    }

    public class AddInParameterEditorAttribute : Attribute
    {
        public AddInParameterEditorAttribute(Type editorType, string options)
        {
        }
    }

    public static class AddInManager
    {
        public static object InvokeStaticFunction(Type type, string name, object[] parameters)
        {
            MethodInfo method = type.GetMethods(BindingFlags.Public | BindingFlags.Static)
                .FirstOrDefault(m => m.Name == name && m.GetParameters().Length == parameters.Length);
            if (method == null)
                throw new MissingMethodException($"No public static method {name} taking {parameters.Length} arguments in {type.FullName}");
            return method.Invoke(null, parameters);
        }
    }
}
