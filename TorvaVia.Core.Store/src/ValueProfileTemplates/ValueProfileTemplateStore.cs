/*
 * Keeps value profile templates in valueProfiles.json through JsonFileStore, keyed by template Id.
 * Its methods forward to the base Get, GetAll, Create, Update and Delete, and the overrides supply
 * the conversion and the key.
 */
using System.IO.Abstractions;
using Microsoft.Extensions.Logging;
using PelroLix;
using TorvaVia.Core.ValueProfiles;

namespace TorvaVia.Core.Store.ValueProfileTemplates;

internal class ValueProfileTemplateStore : JsonFileStore<ValueProfileTemplate, FileSystemValueProfileTemplate>,
    IValueProfileTemplateStore
{
    public ValueProfileTemplateStore(IFileSystem fileSystem, ILoggerFactory loggerFactory) : base(fileSystem,
        "valueProfiles.json", loggerFactory)
    {
    }

    public async Task<ValueProfileTemplate?> GetValueProfileTemplate(Guid id)
    {
        return await Get(id);
    }
    
    public async Task<List<ValueProfileTemplate>> GetValueProfileTemplates()
    {
        return await GetAll();
    }
    
    /// <summary>
    /// StoreInitializer calls GetValueProfileTemplate first and only calls this for a default Id
    /// that is not yet stored; otherwise it calls UpdateValueProfileTemplate.
    /// </summary>
    public async Task CreateValueProfileTemplate(ValueProfileTemplate valueProfile)
    {
        await Create(valueProfile);
    }

    public async Task UpdateValueProfileTemplate(ValueProfileTemplate valueProfile)
    {
        await Update(valueProfile);
    }

    public async Task DeleteValueProfileTemplate(Guid id)
    {
        // Passes true to Delete, whereas UploadProgressStore passes false.
        await Delete(id, true);
    }

    public override ValueProfileTemplate ToDomain(FileSystemValueProfileTemplate item)
    {
        return item.ToDomain();
    }

    public override FileSystemValueProfileTemplate FromDomain(ValueProfileTemplate item)
    {
        return FileSystemValueProfileTemplate.FromDomain(item);
    }

    public override Guid GetIdentifier(ValueProfileTemplate item)
    {
        return item.Id;
    }
}
