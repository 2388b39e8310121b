// Stand-in for SharpShell's COMServerAssociationAttribute: Explorer's registration of the handler
// for file extensions does not exist here, so nothing reads the attribute.
using System;

namespace SharpShell.Attributes
{
    /// <summary>
    /// What a COM server association names.
    /// </summary>
    public enum AssociationType
    {
        FileExtension
    }

    /// <summary>
    /// Associates a shell extension with the file extensions that Explorer hands to it.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class COMServerAssociationAttribute : Attribute
    {
        public COMServerAssociationAttribute(AssociationType associationType, string association)
        {
        }
    }
}
