// Stand-in for the search host's framework, which is not on this machine: the marks by which the
// host finds and names a plug-in.
namespace NationalInstruments.Search.Composition
{
    using System;

    /// <summary>
    /// Marks a class that the host creates for the contract type.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class ExportAttribute : Attribute
    {
        public ExportAttribute(Type contractType)
        {
            this.ContractType = contractType;
        }

        public Type ContractType { get; private set; }
    }

    /// <summary>
    /// Names the plug-in and its category for the host.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class PluginMetadataAttribute : Attribute
    {
        public PluginMetadataAttribute(string name, string category)
        {
            this.Name = name;
        }

        public string Name { get; private set; }
    }
}
