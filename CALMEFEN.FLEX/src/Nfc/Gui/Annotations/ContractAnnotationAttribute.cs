/*
 * Attribute for methods, allowed several times on one method, that holds a non-null contract
 * string and a ForceFullStates flag. The one-argument constructor sets the flag to false.
 */
using System;

namespace CalmeFen.Nfc.Gui.Annotations
{
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public sealed class ContractAnnotationAttribute : Attribute
    {
        public ContractAnnotationAttribute([NotNull] string contract)
            : this(contract, false)
        { }

        public ContractAnnotationAttribute([NotNull] string contract, bool forceFullStates)
        {
            Contract = contract;
            ForceFullStates = forceFullStates;
        }

        [NotNull]
        public string Contract { get; }

        public bool ForceFullStates { get; }
    }
}
