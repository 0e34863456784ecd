/*
 * Stores events per measurement, with reads for all events, for one day split at a given boundary
 * time, or after an event id.
 */
using PelroLix;

namespace TorvaVia.Core
{

    public interface IEventStore
    {
        Task AddEvent(Guid measurementId, Event eventData);
        Task<List<Event>> GetEvents(Guid measurementId);
        Task<List<Event>> GetEvents(Guid measurementId, DateOnly day, TimeOnly dayBoundary);
        Task<List<Event>> GetEventsAfter(Guid measurementId, int? afterMeasurementEventId);
    }
}
