// Stand-in for the host CMS: the parameter editors and the drop-down options interface that
// src/MethodAddIn.cs uses.
using System.Collections;

namespace Dynamicweb.Extensibility.Editors
{
    public class DropDownParameterEditor
    {
    }

    public class TextParameterEditor
    {
    }

    public interface IDropDownOptions
    {
        Hashtable GetOptions(string name);
    }
}
