/*
 * Tags outgoing response messages with the company and multi-commcell information of the entities
 * they describe, but only on commcells that are MSPs. PopulateEntityInfo runs first: through the
 * client database context it loads, for each entity type, a map from entity id to EntityBaseInfo
 * and keeps it in entityInfoMap. Process then reads that map. ShouldVisit gates the whole step,
 * first on the MSP flag and then on a fixed list of response message types. Process writes the
 * looked-up info into the message's entityInfo field, or an empty one with zero ids and an empty
 * name when there is none.
 */
using System;
using System.Collections.Generic;
using GALLANIX.WebServer.Controllers;
using GALLANIX.WebServer.Services;
using Microsoft.Extensions.DependencyInjection;
using CvEntitiesMsg;
using AppMsg;

namespace GALLANIX.WebServer.Filters
{
    public class CompanyInfoProcessor : IEntityTypeVisitorProcessor
    {
        private ICVManagedLoggerService logger;
        /// <summary>
        /// Keyed first by entity type, then by entity id.
        /// </summary>
        private Dictionary<int, Dictionary<int, EntityBaseInfo>> entityInfoMap;
        private IServiceProvider serviceProvider;
        private IApplicationCacheService appCache;
        
        public CompanyInfoProcessor(IServiceProvider serviceProvider, ICVManagedLoggerService logger)
        {
            this.serviceProvider = serviceProvider;
            this.logger = logger;
            this.appCache = serviceProvider.GetService<IApplicationCacheService>();
        }

        public void PopulateEntityInfo(Dictionary<int, List<int>> entities)
        {
            // Each call replaces the whole map, so info from an earlier population is dropped;
            // Process reads this map and depends on this method having run before it.
            entityInfoMap = new Dictionary<int, Dictionary<int, EntityBaseInfo>>();
            var cvClientDBCtx = serviceProvider.GetService<ICVClientDbContext>();
            foreach (var type in entities.Keys)
            {
                logger.Write(Severity.DebugInfo, string.Format("Getting company info for {0} entities of type {1}", entities[type].Count, type), "PopulateEntityInfo", 30);
                // Each entity type is fetched in one call for its whole id list, and the result
                // becomes that type's inner map.
                entityInfoMap[type] = cvClientDBCtx.GetEntityBaseInfo(entities[type], type);
            }
        }

        public void Process(CSMessageBase baseMessage, int entityType, int entityId)
        {
            logger.Write(Severity.DebugLocal, string.Format("Updating info entity {0} object for type {1}", entityId, entityType), "Process", 37);
            // An entity missing at either level of the map still gets an entityInfo value, so
            // every processed message carries the field.
            if (entityInfoMap.ContainsKey(entityType) && entityInfoMap[entityType].ContainsKey(entityId))
            {
                var entityInfo = entityInfoMap[entityType][entityId];
                logger.Write(Severity.DebugLocal, string.Format("Company name is {0} and commcell id is {1}", entityInfo.companyName, entityInfo.multiCommcellId), "Process", 41);
                baseMessage.setFieldValue(baseMessage.getNameToFieldId("entityInfo"), entityInfo);
            }
            else
            {
                var emptyEnityInfo = new EntityBaseInfo { companyId = 0, companyName = "", multiCommcellId = 0 };
                logger.Write(Severity.DebugLocal, string.Format("Company name is {0} and commcell id is {1}", emptyEnityInfo.companyName, emptyEnityInfo.multiCommcellId), "Process", 53);
                baseMessage.setFieldValue(baseMessage.getNameToFieldId("entityInfo"), emptyEnityInfo);
            }
        }

        public bool ShouldVisit(CSMessageBase baseMessage)
        {
            // The MSP flag is read from the application cache first. Only when it is absent is the
            // database asked, and the answer is stored under the same key so later calls skip the
            // query.
            if (appCache.TryGet(appCache.CacheKey.APP_CACHEKEY_ISMSP, out bool isMSP))
            {
                if (!isMSP)
                {
                    return false;
                }
            }
            else
            {
                var cvClientDBCtx = serviceProvider.GetService<ICVClientDbContext>();

                //Check if the commcell is MSP commcell
                var isMspCommcell = cvClientDBCtx.IsMSPCommcell();
                appCache.Set(appCache.CacheKey.APP_CACHEKEY_ISMSP, isMspCommcell, 1800);
                if (!isMspCommcell)
                {
                    return false;
                }
            }
            
            // On an MSP commcell only these response types are tagged, and any other message
            // returns false; because is also matches derived types, subclasses of these responses
            // are tagged too.
            if (baseMessage is GetClientPropertiesResponse ||
                baseMessage is VMStatusInfoResp ||
                baseMessage is GetBackupsetPropertiesResponse ||
                baseMessage is GetSubClientPropertiesResponse ||
                baseMessage is GetInstancePropertiesResponse ||
                baseMessage is GetUserPropertiesResponse ||
                baseMessage is GetUserGroupPropertiesResponse ||
                baseMessage is SecurityMsg.GetRolesPropertiesResponse ||
                baseMessage is GetIdentityServersResponse ||
                baseMessage is ApiMsg.GetResourcePoolListResp ||
                baseMessage is GetMediaAgentsResponse ||
                baseMessage is TMMsgMsg.GetTaskListResp ||
                baseMessage is IdaMsg.GetRegionListResp ||
                baseMessage is ApiMsg.GetStoragePoolListResp ||
                baseMessage is LapTopClientLstResp ||
                baseMessage is VSPseudoClientsResponse ||
                baseMessage is EVGuiMsg.GetLibraryListWCResp ||
                baseMessage is GetServerListResp ||
                baseMessage is ApiMsg.GetPlanSummaryResp ||
                baseMessage is GetCredentialRecordResp ||
                baseMessage is CloudAppsClientsResponse ||
                baseMessage is Office365PseudoClientsResp ||
                baseMessage is AppGetADClientsResp ||
                baseMessage is AdminConsoleExchangeClientsResp ||
                baseMessage is ApiMsg.GetDBInstancesResponse ||
                baseMessage is ApiMsg.GetClonesResponse ||
                baseMessage is ApiMsg.GetDatabasesResponse ||
                baseMessage is EVGuiMsg.MMSMGetArrayListResp ||
                baseMessage is ApiMsg.CloudStorageAccountsResp)
            {
                logger.Write(Severity.DebugLocal, "Message is supported for company tagging", "ShouldVisit", 107);
                return true;
            }

            logger.Write(Severity.DebugLocal, "Message is not supported for company tagging", "ShouldVisit", 111);
            return false;
        }
    }
}
