/*
 * JSON record form of a value profile template. It maps to and from the domain
 * ValueProfileTemplate and hands the nested profile to FileSystemValueProfile.
 */
using TorvaVia.Core.Store.Measurements;
using PelroLix;

namespace TorvaVia.Core.Store.ValueProfileTemplates;

internal record FileSystemValueProfileTemplate
    (Guid Id, string Name, bool IsBuiltIn, FileSystemValueProfile ValueProfile) : FileSystemItem
{
    /// <summary>
    /// New records get the current template version unless an init sets another one, as a
    /// deserializer does when reading a stored value.
    /// </summary>
    public override int Version { get; init; } = Constants.CurrentValueProfileTemplateVersion;

    public ValueProfileTemplate ToDomain()
    {
        return new ValueProfileTemplate(Id, Name, IsBuiltIn, ValueProfile.ToDomain());
    }
    
    public static FileSystemValueProfileTemplate FromDomain(ValueProfileTemplate valueProfileTemplate)
    {
        return new FileSystemValueProfileTemplate(
            valueProfileTemplate.Id, 
            valueProfileTemplate.Name, 
            valueProfileTemplate.IsBuiltIn,
            FileSystemValueProfile.FromDomain(valueProfileTemplate.ValueProfile)
        );
    }
    
}
