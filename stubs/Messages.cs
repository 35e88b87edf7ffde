// Stand-in for the generated message definitions (ApiMsg, AppMsg, CvEntitiesMsg, SecurityMsg, TMMsgMsg,
// IdaMsg, EVGuiMsg, DM2ContentIndexingMsg): every type the web server names, with fields only where the
// server reads or writes them.
using System.Collections.Generic;
using CVWebServiceCore;

namespace CvEntitiesMsg
{
    public enum EntityType
    {
        CLIENT_ENTITY = 1,
        INSTANCE_ENTITY,
        BACKUPSET_ENTITY,
        SUBCLIENT_ENTITY
    }

    public class EntityBaseInfo : CSMessageBase
    {
        public int companyId { get; set; }
        public string companyName { get; set; }
        public int multiCommcellId { get; set; }
    }

    public class Tag : CSMessageBase
    {
        public string name { get; set; }
        public string value { get; set; }
    }

    public class UserEntity : CSMessageBase
    {
        public int userId { get; set; }
        public string userName { get; set; }
    }

    /// <summary>
    /// An entity as responses carry it: its type, its id field, and what the filters add.
    /// </summary>
    public class ClientEntity : CSMessageBase
    {
        public int _type_ { get; set; }
        public int clientId { get; set; }
        public string clientName { get; set; }
        public EntityBaseInfo entityInfo { get; set; }
        public List<Tag> tags { get; set; }
    }
}

namespace ApiMsg
{
    public enum DM2ClientType
    {
        ClientTypeInvalid,
        ClientTypeWebConsole = 2
    }

    public enum SubscriptionType
    {
        Product
    }

    public class GenericResp : CSMessageBase
    {
        public int errorCode { get; set; }
        public string errorMessage { get; set; }
    }

    public class Permissions : CSMessageBase
    {
        public List<string> permissions { get; set; }
    }

    public class GetResourcePoolListResp : CSMessageBase
    {
    }

    public class GetStoragePoolListResp : CSMessageBase
    {
    }

    public class GetPlanSummaryResp : CSMessageBase
    {
    }

    public class GetPlanDetailsResp : CSMessageBase
    {
    }

    public class GetDBInstancesResponse : CSMessageBase
    {
    }

    public class GetClonesResponse : CSMessageBase
    {
    }

    public class GetDatabasesResponse : CSMessageBase
    {
    }

    public class CloudStorageAccountsResp : CSMessageBase
    {
    }
}

namespace AppMsg
{
    public class GetClientPropertiesResponse : CSMessageBase
    {
        public List<CvEntitiesMsg.ClientEntity> clients { get; set; }
    }

    /// <summary>
    /// Carries credentials on purpose, so the password clearing leaves it alone.
    /// </summary>
    public class RestoreGLParametersResp : CSMessageBase
    {
        public string password { get; set; }
    }

    public class CometApiInfo : CSMessageBase
    {
        public string uri { get; set; }
        public string method { get; set; }
        public string queryParam { get; set; }
        public string requestPayload { get; set; }
    }

    public class CometServiceCommcell : CSMessageBase
    {
        public string commcellName { get; set; }
        public string url { get; set; }
        public int httpStatusCode { get; set; }
        public string errorMessage { get; set; }
        public CSMessageBase response { get; set; }
    }

    public class CometServiceCCWebOperationList : CSMessageBase
    {
        public CometApiInfo apiInfo { get; set; }
        public List<CometServiceCommcell> serviceCommcells { get; set; }
    }

    public class VMStatusInfoResp : CSMessageBase
    {
    }

    public class GetBackupsetPropertiesResponse : CSMessageBase
    {
    }

    public class GetSubClientPropertiesResponse : CSMessageBase
    {
    }

    public class GetSubclientPoliciesListResp : CSMessageBase
    {
    }

    public class GetSubClientPoliciesResponse : CSMessageBase
    {
    }

    public class GetInstancePropertiesResponse : CSMessageBase
    {
    }

    public class GetUserPropertiesResponse : CSMessageBase
    {
    }

    public class GetUserGroupPropertiesResponse : CSMessageBase
    {
    }

    public class GetIdentityServersResponse : CSMessageBase
    {
    }

    public class GetMediaAgentsResponse : CSMessageBase
    {
    }

    public class LapTopClientLstResp : CSMessageBase
    {
    }

    public class VSPseudoClientsResponse : CSMessageBase
    {
    }

    public class GetServerListResp : CSMessageBase
    {
    }

    public class GetCredentialRecordResp : CSMessageBase
    {
    }

    public class CloudAppsClientsResponse : CSMessageBase
    {
    }

    public class Office365PseudoClientsResp : CSMessageBase
    {
    }

    public class AppGetADClientsResp : CSMessageBase
    {
    }

    public class AdminConsoleExchangeClientsResp : CSMessageBase
    {
    }
}

namespace SecurityMsg
{
    public class GetRolesPropertiesResponse : CSMessageBase
    {
    }
}

namespace TMMsgMsg
{
    public class GetTaskListResp : CSMessageBase
    {
    }
}

namespace IdaMsg
{
    public class GetRegionListResp : CSMessageBase
    {
    }
}

namespace EVGuiMsg
{
    public class GetLibraryListWCResp : CSMessageBase
    {
    }

    public class MMSMGetArrayListResp : CSMessageBase
    {
    }
}

namespace DM2ContentIndexingMsg
{
    public class CheckCredentialReq : CSMessageBase
    {
        public string username { get; set; }
    }
}
