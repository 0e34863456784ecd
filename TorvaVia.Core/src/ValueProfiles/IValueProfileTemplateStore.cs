/*
 * Contract for value profile template storage: it fetches one template by Guid, which may return
 * null, and lists, creates, updates and deletes templates.
 */
using PelroLix;

namespace TorvaVia.Core.ValueProfiles;

public interface IValueProfileTemplateStore {
    Task<ValueProfileTemplate?> GetValueProfileTemplate(Guid id);
    Task<List<ValueProfileTemplate>> GetValueProfileTemplates();
    Task CreateValueProfileTemplate(ValueProfileTemplate valueProfile);
    Task UpdateValueProfileTemplate(ValueProfileTemplate valueProfile);
    Task DeleteValueProfileTemplate(Guid id);
}
