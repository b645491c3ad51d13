// A stand-in for the CRM organization service: it answers the tool's requests in-process from the
// records of an XML data file, since no CRM server can be had here, and needs a configuration that
// lets the SDK's proxy be built with no server behind it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.Xml.Linq;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Client;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Query;

namespace CrmStandIn
{
    /// <summary>
    /// Holds the users, entities, personal views and shares of one data file, and answers as the
    /// caller: CallerId when it is set, else the signed-in user
    /// </summary>
    class StandInService : OrganizationServiceProxy
    {
        readonly List<Entity> records = new List<Entity>();
        readonly List<EntityMetadata> entities = new List<EntityMetadata>();
        readonly Guid signedInUserId;

        internal StandInService(string dataFile) : base(new StandInConfiguration(), new ClientCredentials())
        {
            XElement organization = XElement.Load(dataFile);
            signedInUserId = (Guid)organization.Attribute("signedin");
            foreach (XElement element in organization.Elements())
            {
                if (element.Name == "entity")
                {
                    EntityMetadata metadata = new EntityMetadata() { LogicalName = (string)element.Attribute("name"), IsCustomizable = new BooleanManagedProperty((bool)element.Attribute("customizable")) };
                    metadata.DisplayName = element.Attribute("label") == null ? new Label() : new Label((string)element.Attribute("label"), 1033);
                    typeof(EntityMetadata).GetProperty("ObjectTypeCode").SetValue(metadata, (int?)element.Attribute("typecode"));
                    entities.Add(metadata);
                    continue;
                }
                Entity record = new Entity(element.Name.LocalName);
                foreach (XAttribute attribute in element.Attributes())
                    record[attribute.Name.LocalName] = Typed(attribute.Name.LocalName, attribute.Value);
                record.Id = record.Contains(record.LogicalName + "id") ? (Guid)record[record.LogicalName + "id"] : Guid.NewGuid();
                records.Add(record);
            }
        }

        Guid Caller => CallerId == Guid.Empty ? signedInUserId : CallerId;

        static object Typed(string name, string value)
        {
            if (name == "ownerid") return new EntityReference("systemuser", new Guid(value));
            if (name.EndsWith("id")) return new Guid(value);
            if (name == "isdisabled") return bool.Parse(value);
            if (name == "querytype" || name == "objecttypecode" || name == "accessrightsmask") return int.Parse(value);
            return value;
        }

        protected override EntityCollection RetrieveMultipleCore(QueryBase query)
        {
            // Fetch XML is turned into a query from its attribute, filter condition and
            // link-entity elements only, with eq and ne as the only operators; the real service
            // also takes ordering and other operators.
            QueryExpression expression = query is FetchExpression fetch ? FromFetch(XElement.Parse(fetch.Query)) : (QueryExpression)query;
            // Only the first link entity is joined, whereas the real service joins every one.
            LinkEntity link = expression.LinkEntities.FirstOrDefault();
            List<Entity> rows = new List<Entity>();
            HashSet<string> keys = new HashSet<string>();
            // Only personal views are filtered by the caller's access here; other records are
            // returned whatever the caller's rights.
            foreach (Entity record in Visible(expression.EntityName).Where(r => Matches(r, expression.Criteria)))
            {
                IEnumerable<Entity> linkedRecords = link == null ? new Entity[] { null } : Visible(link.LinkToEntityName)
                    .Where(l => Same(record.GetAttributeValue<object>(link.LinkFromAttributeName), l.GetAttributeValue<object>(link.LinkToAttributeName)) && Matches(l, link.LinkCriteria));
                foreach (Entity linked in linkedRecords)
                {
                    Entity row = new Entity(record.LogicalName, record.Id);
                    foreach (KeyValuePair<string, object> attribute in record.Attributes.Where(a => expression.ColumnSet.AllColumns || expression.ColumnSet.Columns.Contains(a.Key)))
                        row[attribute.Key] = attribute.Value;
                    if (linked != null)
                        foreach (string column in link.Columns.Columns.Where(linked.Contains))
                            row[link.EntityAlias + "." + column] = new AliasedValue(link.LinkToEntityName, column, linked[column]);
                    if (!expression.Distinct || keys.Add(Key(row))) rows.Add(row);
                }
            }
            return new EntityCollection(rows) { EntityName = expression.EntityName };
        }

        static QueryExpression FromFetch(XElement fetch)
        {
            XElement entity = fetch.Element("entity");
            QueryExpression query = new QueryExpression((string)entity.Attribute("name")) { Distinct = (bool?)fetch.Attribute("distinct") ?? false };
            ReadFetch(entity, query.ColumnSet, query.Criteria);
            foreach (XElement linkElement in entity.Elements("link-entity"))
            {
                LinkEntity link = query.AddLink((string)linkElement.Attribute("name"), (string)linkElement.Attribute("to"), (string)linkElement.Attribute("from"));
                link.EntityAlias = (string)linkElement.Attribute("alias");
                ReadFetch(linkElement, link.Columns, link.LinkCriteria);
            }
            return query;
        }

        static void ReadFetch(XElement element, ColumnSet columns, FilterExpression filter)
        {
            columns.AddColumns(element.Elements("attribute").Select(a => (string)a.Attribute("name")).ToArray());
            foreach (XElement condition in element.Elements("filter").Elements("condition"))
            {
                string op = (string)condition.Attribute("operator");
                filter.AddCondition((string)condition.Attribute("attribute"), op == "eq" ? ConditionOperator.Equal
                    : op == "ne" ? ConditionOperator.NotEqual : throw new NotSupportedException(op), (string)condition.Attribute("value"));
            }
        }

        static bool Matches(Entity record, FilterExpression filter)
        {
            // Only top-level conditions are checked, all joined by AND; FilterOperator and child
            // filters are ignored, while the real service honours both.
            return filter.Conditions.All(c => c.Operator == ConditionOperator.Equal || c.Operator == ConditionOperator.NotEqual
                ? Same(record.GetAttributeValue<object>(c.AttributeName), c.Values[0]) == (c.Operator == ConditionOperator.Equal)
                : throw new NotSupportedException(c.Operator.ToString()));
        }

        static bool Same(object a, object b) => string.Equals(Text(a), Text(b), StringComparison.OrdinalIgnoreCase);

        static string Text(object value) => value is EntityReference reference ? reference.Id.ToString()
            : value is AliasedValue aliased ? Text(aliased.Value) : Convert.ToString(value);

        static string Key(Entity row) => string.Join("|", row.Attributes.Select(a => a.Key + "=" + Text(a.Value)));

        /// <summary>
        /// Personal views are private: a view is seen by its owner and by whom it is shared with for reading
        /// </summary>
        IEnumerable<Entity> Visible(string logicalName)
        {
            return records.Where(r => r.LogicalName == logicalName && (logicalName != "userquery" || Holds(r, AccessRights.ReadAccess)));
        }

        bool Holds(Entity view, AccessRights right)
        {
            return view.GetAttributeValue<EntityReference>("ownerid").Id == Caller
                || SharesOf(view.Id, Caller).Any(r => ((AccessRights)r.GetAttributeValue<int>("accessrightsmask")).HasFlag(right));
        }

        IEnumerable<Entity> SharesOf(Guid viewId, Guid principalId)
        {
            return records.Where(r => r.LogicalName == "principalobjectaccess" && r.GetAttributeValue<Guid>("objectid") == viewId && r.GetAttributeValue<Guid>("principalid") == principalId);
        }

        protected override OrganizationResponse ExecuteCore(OrganizationRequest request)
        {
            // The real WhoAmI response also carries the business unit and organization ids; this
            // one holds only UserId.
            if (request is WhoAmIRequest) return new WhoAmIResponse() { Results = { ["UserId"] = Caller } };
            // The request's entity filters are ignored: all metadata read from the file is
            // returned.
            if (request is RetrieveAllEntitiesRequest) return new RetrieveAllEntitiesResponse() { Results = { ["EntityMetadata"] = entities.ToArray() } };
            GrantAccessRequest grant = request as GrantAccessRequest;
            RevokeAccessRequest revoke = request as RevokeAccessRequest;
            // Any other request throws NotSupportedException instead of being carried out as the
            // real service would.
            if (grant == null && revoke == null) throw new NotSupportedException(request.RequestName);
            EntityReference target = grant != null ? grant.Target : revoke.Target;
            Guid principalId = grant != null ? grant.PrincipalAccess.Principal.Id : revoke.Revokee.Id;
            Entity view = records.FirstOrDefault(r => r.LogicalName == target.LogicalName && r.Id == target.Id);
            if (view == null || !Holds(view, AccessRights.ShareAccess))
            {
                string message = string.Format("User {0} may not share record {1}.", Caller, target.Id);
                throw new FaultException<OrganizationServiceFault>(new OrganizationServiceFault() { Message = message }, message);
            }
            records.RemoveAll(SharesOf(view.Id, principalId).ToList().Contains);
            if (revoke != null) return new RevokeAccessResponse();
            records.Add(new Entity("principalobjectaccess", Guid.NewGuid()) { ["objectid"] = view.Id, ["objecttypecode"] = 4230, ["principalid"] = principalId, ["accessrightsmask"] = (int)grant.PrincipalAccess.AccessMask });
            return new GrantAccessResponse();
        }
    }

    /// <summary>
    /// Names an endpoint, no alternate one and Windows sign-in; nothing else of it is called
    /// </summary>
    class StandInConfiguration : IServiceConfiguration<IOrganizationService>, IEndpointSwitch
    {
        static Exception Unused => new NotSupportedException();

        public ServiceEndpoint CurrentServiceEndpoint { get; set; } = new ServiceEndpoint(new ContractDescription("StandIn"));
        public Uri AlternateEndpoint => null;
        public AuthenticationProviderType AuthenticationType => AuthenticationProviderType.ActiveDirectory;
        public bool EndpointAutoSwitchEnabled { get; set; }

        public IssuerEndpoint CurrentIssuer { get => throw Unused; set => throw Unused; }
        public ServiceEndpointDictionary ServiceEndpoints => throw Unused;
        public IssuerEndpointDictionary IssuerEndpoints => throw Unused;
        public CrossRealmIssuerEndpointCollection CrossRealmIssuerEndpoints => throw Unused;
        public PolicyConfiguration PolicyConfiguration => throw Unused;
        public ChannelFactory<IOrganizationService> CreateChannelFactory() => throw Unused;
        public ChannelFactory<IOrganizationService> CreateChannelFactory(ClientAuthenticationType clientAuthenticationType) => throw Unused;
        public ChannelFactory<IOrganizationService> CreateChannelFactory(TokenServiceCredentialType endpointType) => throw Unused;
        public ChannelFactory<IOrganizationService> CreateChannelFactory(ClientCredentials clientCredentials) => throw Unused;
        public SecurityTokenResponse Authenticate(ClientCredentials clientCredentials) => throw Unused;
        public SecurityTokenResponse Authenticate(System.IdentityModel.Tokens.SecurityToken securityToken) => throw Unused;
        public SecurityTokenResponse Authenticate(ClientCredentials clientCredentials, SecurityTokenResponse deviceSecurityToken) => throw Unused;
        public SecurityTokenResponse AuthenticateCrossRealm(ClientCredentials clientCredentials, string appliesTo, Uri crossRealmSts) => throw Unused;
        public SecurityTokenResponse AuthenticateCrossRealm(System.IdentityModel.Tokens.SecurityToken securityToken, string appliesTo, Uri crossRealmSts) => throw Unused;
        public SecurityTokenResponse AuthenticateDevice(ClientCredentials clientCredentials) => throw Unused;
        public IdentityProvider GetIdentityProvider(string userPrincipalName) => throw Unused;

        public Uri PrimaryEndpoint => throw Unused;
        public bool IsPrimaryEndpoint => throw Unused;
        public bool CanSwitch(Uri currentUri) => throw Unused;
        public void SwitchEndpoint() => throw Unused;
        public bool HandleEndpointSwitch() => throw Unused;
        public event EventHandler<EndpointSwitchEventArgs> EndpointSwitched { add => throw Unused; remove => throw Unused; }
        public event EventHandler<EndpointSwitchEventArgs> EndpointSwitchRequired { add => throw Unused; remove => throw Unused; }
    }
}
