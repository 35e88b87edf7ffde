/*
 * Visitor processor that fills the tags field of supported response messages with tag lists loaded
 * from the client database. PopulateEntityInfo must run before Process: it builds a map from
 * entity type to entity id to tags, with one GetTagsInfo query per entity type. Process looks up
 * each visited entity in that map and sets the message's tags field when an entry exists, leaving
 * the message unchanged otherwise. ShouldVisit limits the processing to a fixed set of response
 * message types.
 */
using System;
using System.Collections.Generic;
using GALLANIX.WebServer.Services;
using Microsoft.Extensions.DependencyInjection;

namespace GALLANIX.WebServer.Filters
{
    public class EntityTagInfoProcessor : IEntityTypeVisitorProcessor
    {
        private ICVManagedLoggerService logger;
        /// <summary>
        /// Keyed first by entity type, then by entity id; it is null until PopulateEntityInfo runs,
        /// and each later call replaces it.
        /// </summary>
        private Dictionary<int, Dictionary<int, List<CvEntitiesMsg.Tag>>> entityInfoMap;
        
        private IServiceProvider serviceProvider;

        public EntityTagInfoProcessor(IServiceProvider serviceProvider, ICVManagedLoggerService logger)
        {            
            this.serviceProvider = serviceProvider;            
            this.logger = logger;
        }

        /// <summary>
        /// entities maps each entity type to the ids whose tags are wanted; any map built by an
        /// earlier call is discarded.
        /// </summary>
        public void PopulateEntityInfo(Dictionary<int, List<int>> entities)
        {            
            entityInfoMap = new Dictionary<int, Dictionary<int,List<CvEntitiesMsg.Tag>>>();
            var clientDBContext = serviceProvider.GetService<ICVClientDbContext>();

            foreach (var entityType in entities.Keys)
            {                
                logger.Write(Severity.Verbose2, $"Getting company info for {entities[entityType].Count} entities of type {entityType}", nameof(PopulateEntityInfo));
                // The database result becomes the whole inner dictionary for that type, so ids it
                // leaves out simply get no tags in Process.
                entityInfoMap[entityType] = clientDBContext.GetTagsInfo(entities[entityType], entityType);
            }
        }

        public void Process(CSMessageBase baseMessage, int entityType, int entityId)
        {
            logger.Write(Severity.Verbose3, $"Updating info entity {entityId} object for type {entityType}", nameof(Process));

            // Both keys are checked, so an entity whose type or id was not loaded is skipped
            // rather than causing a lookup error.
            if (entityInfoMap.ContainsKey(entityType) && entityInfoMap[entityType].ContainsKey(entityId))
            {
                var tagsList = entityInfoMap[entityType][entityId];
                // The field is located by the name "tags", so the message type must declare a
                // field with that name.
                baseMessage.setFieldValue(
                            baseMessage.getNameToFieldId("tags"), tagsList);
            }
        }

        public bool ShouldVisit(CSMessageBase baseMessage)
        {
            // The checks use "is", so messages of types derived from those listed are accepted
            // too.
            if (baseMessage is AppMsg.GetClientPropertiesResponse
                || baseMessage is AppMsg.GetClientPropertiesResponse
                || baseMessage is AppMsg.VMStatusInfoResp
                || baseMessage is AppMsg.GetBackupsetPropertiesResponse
                || baseMessage is AppMsg.GetSubClientPropertiesResponse
                || baseMessage is AppMsg.GetSubClientPropertiesResponse
                || baseMessage is AppMsg.GetSubclientPoliciesListResp
                || baseMessage is AppMsg.GetSubClientPoliciesResponse
                || baseMessage is AppMsg.GetInstancePropertiesResponse
                || baseMessage is AppMsg.GetUserPropertiesResponse
                || baseMessage is AppMsg.GetUserGroupPropertiesResponse
                || baseMessage is SecurityMsg.GetRolesPropertiesResponse
                || baseMessage is AppMsg.GetIdentityServersResponse
                || baseMessage is ApiMsg.GetResourcePoolListResp
                || baseMessage is AppMsg.GetMediaAgentsResponse
                || baseMessage is TMMsgMsg.GetTaskListResp
                || baseMessage is IdaMsg.GetRegionListResp
                || baseMessage is ApiMsg.GetStoragePoolListResp
                || baseMessage is ApiMsg.GetPlanSummaryResp
                || baseMessage is ApiMsg.GetPlanDetailsResp
                || baseMessage is AppMsg.LapTopClientLstResp
                || baseMessage is AppMsg.GetServerListResp)
            {
                logger.Write(Severity.Verbose3, "Message is supported for company tagging", nameof(ShouldVisit));
                return true;
            }
            logger.Write(Severity.Verbose3, "Message is not supported for company tagging", nameof(ShouldVisit));
            return false;
        }
    }
}
