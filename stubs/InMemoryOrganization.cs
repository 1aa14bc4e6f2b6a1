// Stand-in for the Dynamics 365 organization (Dataverse), in memory, for running the plug-in here.
// It stores records by logical name and id, answers the queries that AutoNumberService makes and,
// as the server does, runs the plug-ins registered for Create after the record is stored.
// It is not Dynamics 365: what the plug-in does not call throws NotSupportedException.
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;

namespace Microsoft.Crm.Sdk.Samples
{
    public class InMemoryOrganization : IOrganizationService, IOrganizationServiceFactory, ITracingService
    {
        readonly Dictionary<string, Dictionary<Guid, Entity>> records;
        readonly List<KeyValuePair<string, IPlugin>> createplugins;
        readonly Guid userid;

        public InMemoryOrganization()
            : this(new Dictionary<string, Dictionary<Guid, Entity>>(), new List<KeyValuePair<string, IPlugin>>(), Guid.Empty)
        {
        }

        InMemoryOrganization(Dictionary<string, Dictionary<Guid, Entity>> records, List<KeyValuePair<string, IPlugin>> createplugins, Guid userid)
        {
            this.records = records;
            this.createplugins = createplugins;
            this.userid = userid;
        }

        //post-operation plug-in on Create of the entity
        public void RegisterCreatePlugin(string entityName, IPlugin plugin)
        {
            createplugins.Add(new KeyValuePair<string, IPlugin>(entityName, plugin));
        }

        public IOrganizationService CreateOrganizationService(Guid? userId)
        {
            return new InMemoryOrganization(records, createplugins, userId ?? Guid.Empty);
        }

        public Guid Create(Entity entity)
        {
            Guid id = entity.Id == Guid.Empty ? Guid.NewGuid() : entity.Id;
            if (!records.ContainsKey(entity.LogicalName))
                records[entity.LogicalName] = new Dictionary<Guid, Entity>();
            Entity record = Copy(entity, new ColumnSet(true));
            record.Id = id;
            record[entity.LogicalName + "id"] = id;
            // A record whose id is already stored is overwritten here, whereas Dataverse refuses a
            // Create with an existing id.
            records[entity.LogicalName][id] = record;

            foreach (KeyValuePair<string, IPlugin> registration in createplugins.Where(p => p.Key == entity.LogicalName).ToList())
            {
                RemoteExecutionContext context = new RemoteExecutionContext
                {
                    MessageName = "Create",
                    Stage = 40,
                    PrimaryEntityName = entity.LogicalName,
                    PrimaryEntityId = id,
                    UserId = userid,
                    InitiatingUserId = userid
                };
                context.InputParameters["Target"] = entity;
                context.OutputParameters["id"] = id;
                registration.Value.Execute(new PluginServiceProvider(context, this));
            }
            return id;
        }

        public Entity Retrieve(string entityName, Guid id, ColumnSet columnSet)
        {
            return Copy(Find(entityName, id), columnSet);
        }

        public void Update(Entity entity)
        {
            Entity record = Find(entity.LogicalName, entity.Id);
            foreach (KeyValuePair<string, object> attribute in entity.Attributes)
                record[attribute.Key] = attribute.Value;
        }

        public EntityCollection RetrieveMultiple(QueryBase query)
        {
            QueryExpression expression = query as QueryExpression;
            // Only QueryExpression is read in this stub; the real service also takes
            // FetchExpression and QueryByAttribute.
            if (expression == null)
                throw new NotSupportedException("Only QueryExpression is supported.");
            EntityCollection result = new EntityCollection { EntityName = expression.EntityName };
            if (records.ContainsKey(expression.EntityName))
                result.Entities.AddRange(records[expression.EntityName].Values.Where(r => Matches(r, expression.Criteria)).Select(r => Copy(r, expression.ColumnSet)));
            return result;
        }

        public void Trace(string format, params object[] args)
        {
            // Output goes to System.Diagnostics.Trace, not to the plug-in trace log that Dataverse
            // keeps.
            System.Diagnostics.Trace.WriteLine(string.Format(format, args));
        }

        /// <summary>
        /// Delete, Execute, Associate and Disassociate throw in this stub, where the real service
        /// carries them out.
        /// </summary>
        public void Delete(string entityName, Guid id) { throw new NotSupportedException(); }

        public OrganizationResponse Execute(OrganizationRequest request) { throw new NotSupportedException(); }

        public void Associate(string entityName, Guid entityId, Relationship relationship, EntityReferenceCollection relatedEntities) { throw new NotSupportedException(); }

        public void Disassociate(string entityName, Guid entityId, Relationship relationship, EntityReferenceCollection relatedEntities) { throw new NotSupportedException(); }

        Entity Find(string entityName, Guid id)
        {
            if (!records.ContainsKey(entityName) || !records[entityName].ContainsKey(id))
            {
                string message = entityName + " With Id = " + id + " Does Not Exist";
                throw new FaultException<OrganizationServiceFault>(new OrganizationServiceFault { Message = message }, message);
            }
            return records[entityName][id];
        }

        //all Equal conditions, of the filter and of its inner filters, must hold
        static bool Matches(Entity record, FilterExpression filter)
        {
            // Every condition and inner filter must hold whatever the filter's operator, and only
            // Equal is accepted; Dataverse honours Or filters and many other condition operators.
            foreach (ConditionExpression condition in filter.Conditions)
            {
                if (condition.Operator != ConditionOperator.Equal)
                    throw new NotSupportedException("Only the Equal condition is supported.");
                if (!record.Attributes.Contains(condition.AttributeName) || !Equals(record[condition.AttributeName], condition.Values[0]))
                    return false;
            }
            return filter.Filters.All(f => Matches(record, f));
        }

        //the asked columns that have a value, and the primary id as the server always returns it
        static Entity Copy(Entity record, ColumnSet columnSet)
        {
            Entity copy = new Entity(record.LogicalName, record.Id);
            foreach (KeyValuePair<string, object> attribute in record.Attributes)
            {
                if (attribute.Value != null && (columnSet.AllColumns || columnSet.Columns.Contains(attribute.Key) || attribute.Key == record.LogicalName + "id"))
                    copy[attribute.Key] = attribute.Value;
            }
            return copy;
        }

        class PluginServiceProvider : IServiceProvider
        {
            readonly IPluginExecutionContext context;
            readonly InMemoryOrganization organization;

            public PluginServiceProvider(IPluginExecutionContext context, InMemoryOrganization organization)
            {
                this.context = context;
                this.organization = organization;
            }

            public object GetService(Type serviceType)
            {
                if (serviceType == typeof(IPluginExecutionContext))
                    return context;
                if (serviceType == typeof(IOrganizationServiceFactory) || serviceType == typeof(ITracingService))
                    return organization;
                return null;
            }
        }
    }
}
