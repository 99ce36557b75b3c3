// A plain stand-in for the Dynamics CRM server, which can't be had here. It holds records in memory,
// answers RetrieveMultiple of a QueryExpression with the held records that meet every Equal condition,
// and runs a plug-in registered post-operation on RetrieveMultiple of an entity as CRM's pipeline does.
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;

namespace Stubs
{
    public class CrmServer : IServiceProvider, IOrganizationServiceFactory, IOrganizationService
    {
        private readonly List<Entity> records = new List<Entity>();
        private readonly Dictionary<string, IPlugin> plugins = new Dictionary<string, IPlugin>();
        private readonly string organizationName;
        private RemoteExecutionContext context;

        public CrmServer(string organizationName)
        {
            this.organizationName = organizationName;
        }

        public void Add(Entity record)
        {
            records.Add(record);
        }

        public void Register(string entityName, IPlugin plugin)
        {
            plugins[entityName] = plugin;
        }

        // A caller's request: the result, then the plug-in registered on the entity.
        public EntityCollection Request(QueryExpression query, string messageName = "RetrieveMultiple")
        {
            EntityCollection result = RetrieveMultiple(query);
            if (plugins.TryGetValue(query.EntityName, out IPlugin plugin))
            {
                context = new RemoteExecutionContext { MessageName = messageName, OrganizationName = organizationName, UserId = Guid.NewGuid() };
                context.InputParameters["Query"] = query;
                context.OutputParameters["BusinessEntityCollection"] = result;
                plugin.Execute(this);
            }
            return result;
        }

        public object GetService(Type serviceType)
        {
            // Services other than the context and the factory, such as ITracingService, give null
            // here, while CRM supplies them to plug-ins.
            if (serviceType == typeof(IPluginExecutionContext)) return context;
            if (serviceType == typeof(IOrganizationServiceFactory)) return this;
            return null;
        }

        public IOrganizationService CreateOrganizationService(Guid? userId)
        {
            return this;
        }

        public EntityCollection RetrieveMultiple(QueryBase query)
        {
            QueryExpression qe = (QueryExpression)query;
            // Only Equal is matched, and only against its first value; any other operator throws,
            // though CRM supports them. The ColumnSet is ignored, so every attribute is copied
            // back.
            IEnumerable<Entity> found = records.Where(r => r.LogicalName == qe.EntityName && qe.Criteria.Conditions.All(c =>
                c.Operator == ConditionOperator.Equal ? Equals(r.GetAttributeValue<object>(c.AttributeName), c.Values[0]) : throw new NotSupportedException()));
            return new EntityCollection(found.Select(r => { Entity copy = new Entity(r.LogicalName, r.Id); copy.Attributes.AddRange(r.Attributes); return copy; }).ToList());
        }

        /// <summary>
        /// These throw here, where CRM would carry out each operation.
        /// </summary>
        public Guid Create(Entity entity) { throw new NotSupportedException(); }
        public Entity Retrieve(string entityName, Guid id, ColumnSet columnSet) { throw new NotSupportedException(); }
        public void Update(Entity entity) { throw new NotSupportedException(); }
        public void Delete(string entityName, Guid id) { throw new NotSupportedException(); }
        public OrganizationResponse Execute(OrganizationRequest request) { throw new NotSupportedException(); }
        public void Associate(string entityName, Guid entityId, Relationship relationship, EntityReferenceCollection relatedEntities) { throw new NotSupportedException(); }
        public void Disassociate(string entityName, Guid entityId, Relationship relationship, EntityReferenceCollection relatedEntities) { throw new NotSupportedException(); }
    }
}
