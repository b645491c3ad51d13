/*
 * Wraps Dynamics CRM SDK calls that read enabled users, personal views (userquery records) and
 * entity metadata, and that grant or revoke other users' access to those views. Several methods
 * impersonate by setting CallerId on the shared OrganizationServiceProxy and never reset it, so
 * any later call on the same proxy still runs as the last user set. ReadUsersPersonalViews and
 * GetCrmEntities supply the lists that PopulateEntityWithUserQueries joins into grid rows.
 * GetUsersToWhichViewsAreShared reads a view's current shares as ShareAccess rows, and
 * RemoveAccessRights and GrantAccessRights write edited rows back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Xrm.Sdk.Client;
using PersonalViewManager.DataClasses;
using System.ComponentModel;
using Microsoft.Crm.Sdk;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata;

namespace PersonalViewManager.Helpers
{
    /// <summary>
    /// Stateless static helpers; every method takes the service or proxy to use as a parameter.
    /// </summary>
    class CrmHelper
    {
        /// <summary>
        /// Method to read enabled system users
        /// </summary>
        internal static IList<User> GetSystemUsers(IOrganizationService service)
        { 
            //Read Enabled Users
            QueryExpression userQuery = new QueryExpression("systemuser");
            // Only users whose isdisabled flag is false are returned, so disabled owners never
            // show up in the list.
            userQuery.Criteria.AddCondition(new ConditionExpression("isdisabled", ConditionOperator.Equal, false));//Enabled Users
            userQuery.ColumnSet.AddColumns("fullname", "domainname");
            EntityCollection fetchResult = service.RetrieveMultiple(userQuery);

            List<User> users = new List<User>();
            foreach (Entity entity in fetchResult.Entities)
            {
                users.Add(new User() {
                    DomainName = entity.GetAttributeValue<string>("domainname"), FullName = entity.GetAttributeValue<string>("fullname"), UserId = entity.Id.ToString()
                });
            }
            // Sorting uses the default string comparer, so users with a null full name come first.
            return users.OrderBy(u => u.FullName).ToList();
        }

        /// <summary>
        /// Method to read Private Views of a user
        /// </summary>
        internal static List<UserQuery> ReadUsersPersonalViews(Guid userId, OrganizationServiceProxy service)
        {
             //Impersonate user
            service.CallerId = userId;

            // Runs under the impersonation just set, so owned views are read as that user.
            List<UserQuery> uqList=GetUserQueriesOwnedByUser(service, userId);
            
            // The shared list comes first and the owned views are appended after it, so the merged
            // list keeps that order.
            List<UserQuery> uqList_Shared = GetUserQueriesSharedWithUser(userId, service);
            uqList_Shared.AddRange(uqList); //Merge
            return uqList_Shared;
        }

        /// <summary>
        /// Returns one ShareAccess row for each user holding a principalobjectaccess record with a
        /// nonzero mask on the given view. The row carries the view's id and name so it can be
        /// passed straight back to the grant and revoke methods.
        /// </summary>
        internal static List<ShareAccess> GetUsersToWhichViewsAreShared(UserQuery selectedUserQuery, OrganizationServiceProxy proxy)
        {
            // The query runs as the view's owner, and the proxy keeps this CallerId after the
            // method returns.
            proxy.CallerId = selectedUserQuery.OwnerId;
            string fetch = string.Format(@"<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='true'>
                                                      <entity name='systemuser'>
                                                        <attribute name='systemuserid' />
                                                        <attribute name='fullname' />
                                                        <link-entity name='principalobjectaccess' from='principalid' to='systemuserid' alias='aa'>
                                                          <attribute name='objectid' />
                                                          <attribute name= 'accessrightsmask' />
                                                          <filter type='and'>
                                                            <condition attribute='objectid' operator='eq' value='{0}' />
                                                            <condition attribute='objecttypecode' operator='eq' value='4230' />
                                                            <condition attribute='accessrightsmask' operator='ne' value='0' />
                                                          </filter>
                                                        </link-entity>
                                                      </entity>
                                                    </fetch>",selectedUserQuery.UserQueryId);
            // With distinct='true', a user appears once per distinct combination of the selected
            // columns, including the linked object id and mask.
            EntityCollection fetchResult = proxy.RetrieveMultiple(new FetchExpression(fetch));
            List<ShareAccess> lstUsersSharedWith = new List<ShareAccess>();
            ShareAccess share_Access; AccessRights rights;
            foreach (Entity entity in fetchResult.Entities)
            {
                share_Access = new ShareAccess(); share_Access.UserName = entity.GetAttributeValue<string>("fullname");
                share_Access.UserId = entity.GetAttributeValue<Guid>("systemuserid"); share_Access.UserQueryId = selectedUserQuery.UserQueryId;
                share_Access.UserQueryName = selectedUserQuery.UserQueryName;
                // The aliased mask is parsed from its numeric string. For example, 262147 is
                // ReadAccess (1) plus WriteAccess (2) plus ShareAccess (262144). AppendToAccess
                // bits are not mapped to any ShareAccess flag.
                rights = (AccessRights)Enum.Parse(typeof(AccessRights), entity.GetAttributeValue<AliasedValue>("aa.accessrightsmask").Value.ToString());
                share_Access.HasRead = rights.HasFlag(AccessRights.ReadAccess);
                share_Access.HasWrite = rights.HasFlag(AccessRights.WriteAccess); share_Access.HasDelete = rights.HasFlag(AccessRights.DeleteAccess);
                share_Access.HasShare = rights.HasFlag(AccessRights.ShareAccess); share_Access.HasAppend = rights.HasFlag(AccessRights.AppendAccess);
                share_Access.HasAssign = rights.HasFlag(AccessRights.AssignAccess);
                lstUsersSharedWith.Add(share_Access);
            }
            return lstUsersSharedWith;
        }

        /// <summary>
        /// Returns views, other than those with querytype 16, that have an access record naming
        /// this user as principal. In other words, these are views shared with the user rather than
        /// owned by the user.
        /// </summary>
        internal static List<UserQuery> GetUserQueriesSharedWithUser(Guid userId, OrganizationServiceProxy service)
        {
            // The user is impersonated before the query, and the CallerId stays set on the proxy
            // afterwards.
            service.CallerId = userId;
            string fetch = string.Format(@"<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='true'>
                                                      <entity name='userquery'>
                                                        <attribute name='userqueryid' />
                                                        <attribute name='name' />
                                                        <attribute name='returnedtypecode' />
                                                        <attribute name='ownerid' />
                                                        <filter type='and'>
                                                            <condition attribute='querytype' operator='ne' value='16' />
                                                        </filter>
                                                        <link-entity name='principalobjectaccess' from='objectid' to='userqueryid' alias='aa'>
                                                          <filter type='and'>
                                                            <condition attribute='principalid' operator='eq' value='{0}' />
                                                            <condition attribute='objecttypecode' operator='eq' value='4230' />
                                                          </filter>
                                                        </link-entity>
                                                      </entity>
                                                    </fetch>", userId);
            EntityCollection fetchResult = service.RetrieveMultiple(new FetchExpression(fetch));
            List<UserQuery> uQueries = new List<UserQuery>();
            foreach (Entity entity in fetchResult.Entities)
            {
                // ReturnedTypeCode holds the entity logical name as a string.
                // PopulateEntityWithUserQueries joins on it against EntitySchemaName.
                uQueries.Add(new UserQuery() { OwnerId = entity.GetAttributeValue<EntityReference>("ownerid").Id, UserQueryId = entity.GetAttributeValue<Guid>("userqueryid"), UserQueryName = entity.GetAttributeValue<string>("name"), ReturnedTypeCode=entity.GetAttributeValue<string>("returnedtypecode") });
            }
            return uQueries;
        }

        /// <summary>
        /// Returns views whose owner is userId. The query runs as whatever CallerId the proxy
        /// currently has.
        /// </summary>
        internal static List<UserQuery> GetUserQueriesOwnedByUser(OrganizationServiceProxy service, Guid userId)
        {
            QueryExpression userQueryQuery = new QueryExpression("userquery");
            userQueryQuery.Criteria.AddCondition(new ConditionExpression("ownerid", ConditionOperator.Equal, userId));
            userQueryQuery.ColumnSet.AddColumn("name");
            userQueryQuery.ColumnSet.AddColumn("returnedtypecode");
            userQueryQuery.ColumnSet.AddColumn("ownerid");
            // Offline filter views are excluded, so only views usable in the grid are listed.
            userQueryQuery.Criteria.AddCondition(new ConditionExpression("querytype", ConditionOperator.NotEqual, UserQueryQueryType.OfflineFilters));
            EntityCollection fetchResult = service.RetrieveMultiple(userQueryQuery);
            List<UserQuery> uQueries = new List<UserQuery>();
            foreach (Entity entity in fetchResult.Entities)
            {
                // The id comes from entity.Id here, while the shared-view query reads it from the
                // userqueryid attribute.
                uQueries.Add(new UserQuery() { OwnerId = entity.GetAttributeValue<EntityReference>("ownerid").Id, UserQueryId = entity.Id, UserQueryName = entity.GetAttributeValue<string>("name"), ReturnedTypeCode = entity.GetAttributeValue<string>("returnedtypecode") });
            }
            return uQueries;
        }

        /// <summary>
        /// Read all customizable Crm entities
        /// </summary>
        internal static List<CrmEntity> GetCrmEntities(IOrganizationService service)
        {
            // Only entity-level metadata is requested, without attributes or relationships.
            // RetrieveAsIfPublished includes unpublished changes.
            RetrieveAllEntitiesRequest request = new RetrieveAllEntitiesRequest();
            request.EntityFilters = EntityFilters.Entity;
            request.RetrieveAsIfPublished = true;
            RetrieveAllEntitiesResponse response = (RetrieveAllEntitiesResponse)service.Execute(request);
            List<CrmEntity> crmEntities = new List<CrmEntity>();
            foreach (EntityMetadata metaData in response.EntityMetadata)
            {
                // IsCustomizable is a managed property whose Value is read directly.
                // Non-customizable entities are dropped, so their views later disappear from the
                // join.
                if (metaData.IsCustomizable.Value)
                {
                    // An entity without localized labels gets an empty display name, which sorts
                    // it ahead of named entities.
                    crmEntities.Add(new CrmEntity()
                   {
                        EntityDisplayName = metaData.DisplayName.LocalizedLabels.Count > 0
                           ? metaData.DisplayName.LocalizedLabels[0].Label
                           : string.Empty,
                        EntitySchemaName = metaData.LogicalName,
                       ObjectTypeCode=metaData.ObjectTypeCode.Value
                   });
                }
            }
            return crmEntities.OrderBy(c=>c.EntityDisplayName).ToList();
        }

        /// <summary>
        /// This method is used for populating entity grid with user queries
        /// </summary>
        internal static List<UserQuery> PopulateEntityWithUserQueries(List<CrmEntity> entities, List<UserQuery> userQueries, List<UserQuery> userQueriesForCurrentUser)
        {
            // This is an inner join on logical name, so views whose type is not in the entity list
            // are silently omitted. Rows are sorted by entity display name, then by view name. The
            // join builds new UserQuery objects, so ReturnedTypeCode is not carried over and the
            // input lists are left unchanged.
            var joinResults = entities.Join(userQueries, e => e.EntitySchemaName, u => u.ReturnedTypeCode, (e, u) => new { e, u }).OrderBy(a => a.e.EntityDisplayName)
                .ThenBy(a => a.u.UserQueryName).Select(a => new UserQuery {CrmEntityDisplayName=a.e.EntityDisplayName, CrmEntitySchemaName=a.e.EntitySchemaName,
                 UserQueryId=a.u.UserQueryId,UserQueryName=a.u.UserQueryName,OwnerId=a.u.OwnerId}).ToList();
            foreach (UserQuery uQuery in joinResults)
            {
                // A row is flagged as shared when its id appears in the current user's list, which
                // also sets the image. This is a linear scan for each row, so the cost grows with
                // the product of the two list sizes.
                if (userQueriesForCurrentUser.Any(u => u.UserQueryId.Equals(uQuery.UserQueryId)))
                { uQuery.IsShared = "Yes";uQuery.ImageUrl = "Privilege.gif"; }
                else
                { uQuery.IsShared = "No"; }
            }
            return joinResults;
        }

        /// <summary>
        /// Method to get current logged in user
        /// </summary>
       internal static Guid GetCurrentLoggedInId(IOrganizationService service)
       {
           // WhoAmI returns the id of the user the service is executing as.
           WhoAmIRequest req = new WhoAmIRequest();
           WhoAmIResponse resp = (WhoAmIResponse)service.Execute(req);
           return resp.UserId;
       }

        /// <summary>
        /// For each selected view, this grants the current user every listed right, which excludes
        /// CreateAccess. The grant is executed while impersonating that view's owner.
        /// </summary>
        internal static void GrantAccessToPersonalView(List<UserQuery> userQueriesSelected, Guid currentUserId, IOrganizationService service)
        {

            foreach (UserQuery uQuery in userQueriesSelected)
            {
                PrincipalAccess pa = new PrincipalAccess()
                {
                    Principal =new EntityReference(){ Id = currentUserId, LogicalName="systemuser"},
                    AccessMask = AccessRights.ReadAccess | AccessRights.WriteAccess | AccessRights.AppendAccess | AccessRights.AppendToAccess |
                                 AccessRights.DeleteAccess | AccessRights.ShareAccess | AccessRights.AssignAccess
                };
                GrantAccessRequest ga = new GrantAccessRequest()
                {
                    Target = new EntityReference() { Id = uQuery.UserQueryId, LogicalName = "userquery" },
                    PrincipalAccess=pa
                };
                // The cast throws InvalidCastException if the service is not an
                // OrganizationServiceProxy. After the loop, CallerId is left as the last view's
                // owner.
                OrganizationServiceProxy proxy = (OrganizationServiceProxy)service;
                proxy.CallerId = uQuery.OwnerId;
                proxy.Execute(ga);
            }
        }

        /// <summary>
        /// Remove access 
        /// </summary>
        internal static void RemoveAccessRights(List<ShareAccess> removeList, OrganizationServiceProxy serviceProxy)
        {
            foreach (ShareAccess shareAccess in removeList)
            {
                // Rows added in the grid but not yet saved have no server-side share, so revoking
                // them is skipped.
                if (!shareAccess.IsNewRow) //remove rows only updated and not added new
                {
                    // A revoke removes every right the user holds on the view, not just individual
                    // flags. It executes as the proxy's current CallerId.
                    RevokeAccessRequest ra = new RevokeAccessRequest();
                    ra.Revokee = new EntityReference() { LogicalName = "systemuser", Id = shareAccess.UserId };
                    ra.Target = new EntityReference() { LogicalName = "userquery", Id = shareAccess.UserQueryId };
                    serviceProxy.Execute(ra);
                }
            }
        }

        /// <summary>
        /// Give access to users on personal views
        /// </summary>
        /// <param name="accessList">collection of user/view access entries to grant</param>
        /// <param name="serviceProxy">CRM Service proxy instance</param>
        internal static void GrantAccessRights(List<ShareAccess> accessList, OrganizationServiceProxy serviceProxy)
        {
            foreach (ShareAccess shareAccess in accessList)
            {
                // Each row becomes one GrantAccessRequest, sent as the proxy's current CallerId.
                GrantAccessRequest ga = new GrantAccessRequest();
                ga.Target = new EntityReference() { LogicalName = "userquery", Id = shareAccess.UserQueryId };
                ga.PrincipalAccess = new PrincipalAccess();
                ga.PrincipalAccess.Principal = new EntityReference("systemuser",shareAccess.UserId);
                // ReadAccess is always granted whatever HasRead says, and the other flags are
                // OR-ed on top of it. For example, HasWrite plus HasShare gives 1 | 2 | 262144 =
                // 262147. AppendToAccess is never added.
                ga.PrincipalAccess.AccessMask = AccessRights.ReadAccess;
                if (shareAccess.HasWrite) ga.PrincipalAccess.AccessMask |= AccessRights.WriteAccess;
                if (shareAccess.HasShare) ga.PrincipalAccess.AccessMask |= AccessRights.ShareAccess;
                if (shareAccess.HasDelete) ga.PrincipalAccess.AccessMask |= AccessRights.DeleteAccess;
                if (shareAccess.HasAssign) ga.PrincipalAccess.AccessMask |= AccessRights.AssignAccess;
                if (shareAccess.HasAppend) ga.PrincipalAccess.AccessMask |= AccessRights.AppendAccess;
                serviceProxy.Execute(ga);
            }
        }
    }
}
