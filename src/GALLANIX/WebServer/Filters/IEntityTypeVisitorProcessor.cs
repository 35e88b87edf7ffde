/*
 * Defines the contract the entity visitor drives: ShouldVisit selects processors per message,
 * PopulateEntityInfo receives the collected ids, and Process sees each entity.
 */
using System.Collections.Generic;

namespace GALLANIX.WebServer.Filters
{
    internal interface IEntityTypeVisitorProcessor
    {
        public bool ShouldVisit(CSMessageBase baseMsg);
        public void PopulateEntityInfo(Dictionary<int, List<int>> entities);
        public void Process(CSMessageBase baseMessage, int entityType, int entityId);
    }
}
