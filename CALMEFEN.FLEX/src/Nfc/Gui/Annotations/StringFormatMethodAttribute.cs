using System;

namespace CalmeFen.Nfc.Gui.Annotations
{
    /// <summary>
    /// Marks a member whose named parameter is a format string, so analysis tools can check its
    /// placeholders against the arguments.
    /// </summary>
    [AttributeUsage(AttributeTargets.Constructor | AttributeTargets.Method |
                    AttributeTargets.Property | AttributeTargets.Delegate)]
    public sealed class StringFormatMethodAttribute : Attribute
    {
        /// <param name="formatParameterName">Specifies which parameter of an annotated method should be treated as format-string</param>
        public StringFormatMethodAttribute([NotNull] string formatParameterName)
        {
            FormatParameterName = formatParameterName;
        }

        [NotNull]
        public string FormatParameterName { get; }
    }
}
