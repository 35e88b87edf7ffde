/*
 * Rewrites an action's result after the action runs: when the result is an ObjectResult whose
 * value is a CSMessageBase, the message is encoded to XML and walked twice with XMLTraverse. The
 * first walk uses EntityIDMapProcessor to collect the entity ids per entity type. The applicable
 * processors (company info, entity tags) then load data for those ids in PopulateEntityInfo. The
 * second walk calls each processor's Process for every entity found, and the walk's return value
 * replaces the result value. Entities are found through a "_type_" field and a type-to-field-name
 * map that is kept in the application cache.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using System;
using System.Collections.Generic;
using System.Linq;
using XmlManagedMsg;
using System.Data;
using GALLANIX.WebServer.Services;
using Microsoft.Extensions.Primitives;
using GALLANIX.WebServer.Controllers;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;

namespace GALLANIX.WebServer.Filters
{
    /// <summary>
    /// It is an action filter with constructor-injected services, and only OnActionExecuted is
    /// overridden, so its work happens after the action has produced context.Result.
    /// </summary>
    public class ExtendedEntityInfoPopulateFilter : ActionFilterAttribute
    {
        private ICVClientDbContext dbContext;
        /// <summary>
        /// This maps an entity type number to the name of the message field that holds that
        /// entity's id. The same dictionary is handed to every EntityTypeVisitor this filter
        /// creates.
        /// </summary>
        private Dictionary<int, string> entityTypeNameMap;
        private bool ProcessedOnce = false;

        private ICVManagedLoggerService Logger { get; }
        private IWebSessionInfoService WebSessionInfo { get; }
        private IServiceProvider ServiceProvider { get; }

        public ExtendedEntityInfoPopulateFilter(ICVManagedLoggerService logger, IWebSessionInfoService webSession, IServiceProvider serviceProvider, IConfiguration config, IApplicationCacheService appCache)
        {
            Logger = logger;
            WebSessionInfo = webSession;
            ServiceProvider = serviceProvider;

            // The database context is resolved here and is used only below, to load the type-name
            // map when the cache does not have it yet.
            dbContext = serviceProvider.GetService<ICVClientDbContext>();

            // Update entity cache. This will be done only the first time Filter is being used
            if (!appCache.TryGet(appCache.CacheKey.APP_CACHEKEY_ENTITYTYPENAMEMAP, out Dictionary<int, string> typeNameMap))
            {
                // On a cache miss the map comes from the database and is stored with
                // ValidUntilApplicationExit, so later filter instances read it from the cache
                // instead of querying again.
                typeNameMap = dbContext.GetEntityTypeNameMap();
                appCache.Set(appCache.CacheKey.APP_CACHEKEY_ENTITYTYPENAMEMAP, typeNameMap, ApplicationCacheEvictionRule.ValidUntilApplicationExit);
            }
            this.entityTypeNameMap = typeNameMap;
        }

        public override void OnActionExecuted(ActionExecutedContext context)
        {
            // Entity info is updated before the base call, while context.Result still holds the
            // value the action returned.
            UpdateEntityInfo(context, ServiceProvider);
            base.OnActionExecuted(context);
        }

        /// <summary>
        /// New processor instances are created on every call, so no per-request state carries over
        /// between responses. Only processors whose ShouldVisit accepts this message are kept, in
        /// the order company info, then entity tags.
        /// </summary>
        private List<IEntityTypeVisitorProcessor> GetProcessorList(CSMessageBase baseMessage)
        {
            List<IEntityTypeVisitorProcessor> applicableProcessors = new List<IEntityTypeVisitorProcessor>();
            List<IEntityTypeVisitorProcessor> allProcessors = new List<IEntityTypeVisitorProcessor>();
            allProcessors.Add(new CompanyInfoProcessor(ServiceProvider, Logger));
            allProcessors.Add(new EntityTagInfoProcessor(ServiceProvider, Logger));

            foreach (IEntityTypeVisitorProcessor processor in allProcessors)
            {
                if (processor.ShouldVisit(baseMessage))
                {
                    applicableProcessors.Add(processor);
                }
            }
            return applicableProcessors;
        }

        private void UpdateEntityInfo(FilterContext context, IServiceProvider serviceProvider)
        {
            try
            {
                // The helper accepts any FilterContext, so this check stops work for contexts that
                // carry no action result. It logs at debug level and returns.
                if (!(context is ActionExecutedContext eContext))
                {
                    Logger.Write(Severity.debug, $"Not tagging company as context is not for Action Execution");
                    return;
                }

                IActionResult response = null;
                response = eContext.Result;
                object baseObject = null;
                // Only an ObjectResult with a non-null Value is considered. Any other result type
                // is left as it is.
                if (response is ObjectResult result)
                {
                    if (result.Value != null)
                    {
                        baseObject = result.Value;
                    }
                }

                if (baseObject != null && baseObject is CSMessageBase)
                {
                    CSMessageBase baseMessage = baseObject as CSMessageBase;
                    List<IEntityTypeVisitorProcessor> processors = GetProcessorList(baseMessage);
                    // When no processor applies, the message is not traversed at all.
                    if (processors.Count == 0)
                    {
                        return;
                    }

                    // The HasEntityInfo header is added whenever the company processor applies.
                    // This happens before the entity scan, so the header is set even if the scan
                    // then finds no entities.
                    if (processors.Where(pr => pr.GetType() == typeof(CompanyInfoProcessor)).Count() > 0)
                    {
                        context.HttpContext.Response.Headers.Add("HasEntityInfo", "true");
                    }

                    Logger.Write(Severity.debug, $"Fetching company info");
                    // This is the first traversal. It produces a dictionary from entity type to
                    // the ids seen for that type.
                    Dictionary<int, List<int>> allEntities = GetAllEntities(baseMessage);

                    // An empty map means no "_type_" field carried a type present in the name map,
                    // so there is nothing to look up or rewrite.
                    if (allEntities.Count == 0)
                    {
                        Logger.Write(Severity.notification, $"CompanyInfoFilter.UpdateCompanyInfo : No entities found in message. Nothing to tag");
                        return;
                    }

                    // Each processor loads its data in its own try block, so an exception in one
                    // is logged and the others still run.
                    foreach (IEntityTypeVisitorProcessor processor in processors)
                    {
                        try
                        {
                            processor.PopulateEntityInfo(allEntities);
                        }
                        catch (Exception e)
                        {
                            Logger.Write(Severity.failure, e);
                        }
                    }
                    Dictionary<int, Dictionary<int, CvEntitiesMsg.EntityBaseInfo>> entityInfos = new Dictionary<int, Dictionary<int, CvEntitiesMsg.EntityBaseInfo>>();

                    var actionResult = context as ActionExecutedContext;
                    ObjectResult resultObject = actionResult.Result as ObjectResult;
                    // This is the second traversal. Its return value becomes the new response
                    // value, replacing the original message object.
                    resultObject.Value = UpdateEntityInfo(baseMessage, processors);
                }
            }
            catch (Exception e)
            {
                Logger.Write(Severity.failure, $"Failed to update company info : {e.Message}");
                Logger.Write(Severity.failure, $"Stack Trace : {e.StackTrace}");
            }
        }

        /// <summary>
        /// Encodes the message to XML and walks it with a visitor that carries the given
        /// processors. It returns whatever XMLTraverse.Traverse produces.
        /// </summary>
        private object UpdateEntityInfo(CSMessageBase baseMessage, List<IEntityTypeVisitorProcessor> processors)
        {
            var v = new EntityTypeVisitor(Logger, this.entityTypeNameMap, processors);

            string xml = XMLEncoder.encode(baseMessage);
            return XMLTraverse.Traverse(xml, v, null, true, false);
        }

        /// <summary>
        /// Runs the same traversal with a single EntityIDMapProcessor and discards the traversal's
        /// return value. The map is gathered as a side effect of the visitor calling Process.
        /// </summary>
        private Dictionary<int, List<int>> GetAllEntities(CSMessageBase baseMessage)
        {
            EntityIDMapProcessor processor = new EntityIDMapProcessor();
            List<IEntityTypeVisitorProcessor> processors = new List<IEntityTypeVisitorProcessor>();
            processors.Add(processor);
            var v = new EntityTypeVisitor(Logger, this.entityTypeNameMap, processors);

            string xml = XMLEncoder.encode(baseMessage);
            XMLTraverse.Traverse(xml, v, null, true, false);
            return processor.EntityMap;
        }

        /// <summary>
        /// Collects ids per entity type and accepts every message. Duplicates are kept: type 3 seen
        /// twice with id 7 gives {3: [7, 7]}.
        /// </summary>
        public class EntityIDMapProcessor : IEntityTypeVisitorProcessor
        {
            public Dictionary<int, List<int>> EntityMap { get; set; }
            public EntityIDMapProcessor()
            {
                EntityMap = new Dictionary<int, List<int>>();
            }
            public bool ShouldVisit(CSMessageBase baseMsg)
            {
                return true;
            }

            public void PopulateEntityInfo(Dictionary<int, List<int>> entities)
            {
                // The entity map is filled while traversing, so nothing is needed here
            }

            public void Process(CSMessageBase baseMessage, int entityType, int entityId)
            {
                // A list is created the first time a type is seen, so the Add on the next line
                // always finds one.
                if (!EntityMap.ContainsKey(entityType))
                {
                    EntityMap.Add(entityType, new List<int>());
                }
                EntityMap[entityType].Add(entityId);
            }
        }
        /// <summary>
        /// Called by XMLTraverse for each visited field. It acts only on fields named "_type_" and
        /// passes each resolved (type, id) pair to every processor in its list.
        /// </summary>
        private class EntityTypeVisitor : XMLTraverseHandler
        {
            ICVManagedLoggerService logger;
            private Dictionary<int, string> entityTypeNameMap;
            private List<IEntityTypeVisitorProcessor> processors; 
            public EntityTypeVisitor(ICVManagedLoggerService logger, Dictionary<int, string> entityTypeNameMap, List<IEntityTypeVisitorProcessor> processors)
            {
                this.logger = logger;
                this.entityTypeNameMap = entityTypeNameMap;
                this.processors = processors;
            }
            public void Visit(object objectVal, Fdef field, object fieldObject)
            {
                // The visited object is cast directly, so it must be a CSMessageBase.
                CSMessageBase baseObj = (CSMessageBase)objectVal;
                if (field.Name == "_type_")
                {
                    object obj = null;

                    baseObj.getFieldValue((int)field.HashId, ref obj);

                    if (obj != null)
                    {
                        // The field value is unboxed as int, so it has to be a boxed int.
                        int entityType = (int)obj;
                        if (TryGetEntityId(baseObj, entityType, out int entityId))
                        {
                            logger.Write(Severity.debug, $"Adding entity id {entityId} for type {entityType}");
                            // Each processor gets the same message, type and id. An exception from
                            // one processor is logged and the remaining processors still run.
                            foreach (IEntityTypeVisitorProcessor processor in processors)
                            {
                                try
                                {
                                    processor.Process(baseObj, entityType, entityId);
                                }
                                catch (Exception e)
                                {
                                    logger.Write(Severity.failure, e);
                                }
                            }
                        }                        
                    }
                }
            }

            /// <summary>
            /// Looks up the id field name for the type, reads that field by name, and converts it
            /// with Convert.ToInt32. For example, a mapped field holding 12 gives entityId 12, and
            /// a null value gives 0. A type missing from the map returns false with -1, so that
            /// entity is skipped.
            /// </summary>
            private bool TryGetEntityId(CSMessageBase obj, int entityType, out int entityId)
            {
                if (entityTypeNameMap.TryGetValue(entityType, out string value))
                {
                    int fieldId = obj.getNameToFieldId(value);
                    object objVal = null;
                    obj.getFieldValue(fieldId, ref objVal);

                    entityId = Convert.ToInt32(objVal);

                    return true;                    
                }
                entityId = -1;
                return false;
            }
        }
    }
}
