/*
 * Runs the audit-trail service on the message bus. It stores audit entries and their record types
 * in two MongoDB collections and answers requests to add, delete and query entries and to add,
 * delete and list types. TrySetConfiguration reads the AuditTrail and Audit sections, opens both
 * collections and sets the aging period. Every handler uses those collections, so handlers work
 * only after a successful configuration. Each handler converts the incoming GenericMessage to its
 * request type, does its database work inside a MongoException catch and publishes one response,
 * which carries an Error when a step failed. Aging deletes records older than the configured
 * number of days when the service goes live and again on each timer callback.
 */
using MongoDB.Driver;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.MessageBus.Interfaces;
using NationalInstruments.Skyline.SkylineMessageLibrary.AuditTrailMessages;
using NationalInstruments.Skyline.SkylineMessageLibrary.ConfigurationMessages;
using NationalInstruments.Skyline.SkylineMessageLibrary.TimerMessages;
using NationalInstruments.Skyline.SkylineUtilities;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;

namespace NationalInstruments.Skyline.AuditTrail
{
    [Export(typeof(ManagedServiceBase))]
    [ExportMetadata("ServiceName", "AuditTrail")]
    [ExportMetadata("Option", "-at")]
    public class AuditTrailService : ManagedServiceBase
    {
        /// <summary>
        /// Serves as the service name and as the name of the configuration section that
        /// TrySetConfiguration requires.
        /// </summary>
        public const string Name = "AuditTrail";

        /// <summary>
        /// These three values are passed to MongoConnectionSettings together with the AuditTrail
        /// section.
        /// </summary>
        public static readonly string DefaultMongoUser = "niaudittrail";
        public static readonly string DefaultMongoPassword = "<mongo-password>";
        public static readonly string DefaultMongoDatabase = "niaudittrail";

        /// <summary>
        /// Used when the Audit section gives no AgingDays value.
        /// </summary>
        public const int DefaultAgingDays = 90;

        private readonly TracePoint _tracePointInfo;
        private IMongoCollection<AuditRecord> _auditRecordCollection;
        private IMongoCollection<AuditTypeRecord> _auditRecordTypeCollection;
        /// <summary>
        /// A negative value turns aging off; zero or more is the number of days a record is kept.
        /// </summary>
        private int _agingDays;
        private bool _disposed;

        /// <summary>
        /// Caps how many records one query returns, and is also the page size when a query gives no
        /// usable take.
        /// </summary>
        public const int MaxTakeCount = 1000;

        /// <summary>
        /// Asks for both configuration sections that TrySetConfiguration reads: AuditTrail for the
        /// database and Audit for aging.
        /// </summary>
        private static ManagedServiceBuilder GetServiceBuilder()
        {
            return new ManagedServiceBuilder(Name)
            {
                NoConfigurationRequest = false,
                ConfigurationSections = new List<string> { Name, "Audit" }
            };
        }

        [ImportingConstructor]
        public AuditTrailService([Import] ManualResetEvent shutdownEvent)
            : base(GetServiceBuilder(), shutdownEvent)
        {
            _tracePointInfo = TraceLogger.MakeTracePoint("Info");

            // Each request type is mapped to its handler before Initialize runs.
            RegisterWorkSubscriberCallback(typeof(AuditTypeListRequest), RecordTypesListRequest);
            RegisterWorkSubscriberCallback(typeof(AuditTypeAddRoutedMessage), RecordTypesAddRequest);
            RegisterWorkSubscriberCallback(typeof(AuditTypeDeleteRequest), RecordTypesDeleteRequest);
            RegisterWorkSubscriberCallback(typeof(AuditAddRoutedMessage), ReceiveRecordAddRequest);
            RegisterWorkSubscriberCallback(typeof(AuditDeleteRoutedMessage), ReceiveRecordDeleteRequest);
            RegisterWorkSubscriberCallback(typeof(AuditQueryRequest), ReceiveQueryRequest);
            // On each timer callback, AgeEntries runs first and the timer message is answered
            // afterwards. AgeEntries logs database errors instead of throwing, so the answer is
            // still sent.
            RegisterInstanceSubscriberCallback(
                typeof(TimerCallbackResponseRoutedMessage),
                msg =>
                {
                    AgeEntries();
                    PublishGenericResponse(msg.ToTimerCallbackResponseRoutedMessage());
                });

            Initialize();
        }

        /// <summary>
        /// Returns null on success and an Error otherwise. A missing AuditTrail section or an empty
        /// connection string stops it before any database access.
        /// </summary>
        protected override Error TrySetConfiguration(List<SectionKeyValues> sections)
        {
            var auditTrailSettings = ConfigurationManagerService.GetSection(sections, Name);
            if (auditTrailSettings is null)
            {
                TraceLogger.Error("AuditTrail Configuration Missing. Please check AuditTrail.json in Config directory");
                return new Error(ErrorCodes.InvalidConfiguration);
            }

            var connectionSettings = new MongoConnectionSettings(auditTrailSettings, DefaultMongoUser, DefaultMongoPassword, DefaultMongoDatabase, TraceLogger);
            if (string.IsNullOrEmpty(connectionSettings.ConnectionString))
            {
                TraceLogger.Error("Invalid database configuration. Please check AuditTrail.json in Config directory");
                return new Error(ErrorCodes.InvalidConfiguration);
            }

            var auditSettings = ConfigurationManagerService.GetSection(sections, "Audit");
            // Falls back to 90 when AgingDays is absent, so records are kept for 90 days by
            // default.
            _agingDays = ConfigurationManagerService.GetValue(auditSettings, "AgingDays", DefaultAgingDays);

            try
            {
                var database = new MongoClient(connectionSettings.ConnectionString).GetDatabase(connectionSettings.Database);
                _auditRecordCollection = database.GetCollection<AuditRecord>("audit_record");
                _auditRecordTypeCollection = database.GetCollection<AuditTypeRecord>("audit_record_type");
                // The descending Timestamp index serves both the query sort and the aging delete.
                // The other two indexes back equality filters on RecordType and Str1. All three
                // are requested again on each configuration.
                _auditRecordCollection.Indexes.CreateOne(new CreateIndexModel<AuditRecord>(Builders<AuditRecord>.IndexKeys.Descending(m => m.Timestamp)));
                _auditRecordCollection.Indexes.CreateOne(new CreateIndexModel<AuditRecord>(Builders<AuditRecord>.IndexKeys.Ascending(m => m.RecordType)));
                _auditRecordCollection.Indexes.CreateOne(new CreateIndexModel<AuditRecord>(Builders<AuditRecord>.IndexKeys.Ascending(m => m.Str1)));
            }
            catch (MongoException e)
            {
                // The Mongo error message is returned with the error code, so the failed
                // configuration reports why it failed.
                return new Error(ErrorCodes.DatabaseError, e.Message);
            }

            return null;
        }

        protected override void GoLive()
        {
            // Base GoLive runs first, then the timer is registered. Aging also runs at once, so
            // expired records go at startup without waiting for the first callback.
            base.GoLive();

            PublishRoutedMessage(new TimerRegisterCallbackRoutedMessage(TimerCallbackType.OneShot, 1.0 * 1440, string.Empty, false));
            AgeEntries();
        }

        /// <summary>
        /// Deletes every record whose Timestamp is strictly before now minus the aging period. For
        /// example, with 90 days and a current time of day 100, records from before day 10 are
        /// removed and a record at exactly day 10 stays.
        /// </summary>
        private void AgeEntries()
        {
            if (_agingDays < 0)
            {
                return;
            }

            var expire = DateTime.UtcNow.AddDays(-_agingDays);

            try
            {
                // The filter names the field by its string "Timestamp", so it must match the
                // stored field name.
                var result = _auditRecordCollection.DeleteMany(Builders<AuditRecord>.Filter.Lt("Timestamp", expire));
                TraceLogger.Log(_tracePointInfo, "Run audit entry aging | Expire: {0} | Entries: {1}", expire, result.DeletedCount);
            }
            catch (MongoException e)
            {
                var error = new Error(ErrorCodes.DatabaseError, e.Message);
                // The error is only logged; aging has no caller to report to.
                TraceLogger.Error(error);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && !_disposed)
            {
                _disposed = true;
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Processes entries one by one, and a bad entry does not stop the rest. The response
        /// carries only the last error seen, and a later success does not clear it. For example,
        /// with entries [valid, empty RecordType, valid], both valid entries are stored and the
        /// reply carries ArgumentIsInvalid.
        /// </summary>
        [SuppressMessage("Globalization", "CA1305:Specify IFormatProvider", Justification = "Suppressed to enable code analysis ruleset. Evaluate and potentially fix.")]
        private void ReceiveRecordAddRequest(GenericMessage message)
        {
            var request = message.ToAuditAddRoutedMessage();
            Error error = null;
            foreach (var entry in request.Entries)
            {
                if (string.IsNullOrEmpty(entry.RecordType))
                {
                    error = new Error(ErrorCodes.ArgumentIsInvalid, "RecordType");
                    continue;
                }

                TraceLogger.Log(_tracePointInfo, string.Format("Received AUDIT_RECORD_ADD (Originator='{0}', Username='{1}')", entry.Originator, entry.UserName));

                try
                {
                    // A record type that has not been seen before is registered on the fly with
                    // just its short name, so queries by type can list it.
                    var auditTypeRecord = _auditRecordTypeCollection.Find(Builders<AuditTypeRecord>.Filter.Eq("ShortName", entry.RecordType)).FirstOrDefault();
                    if (auditTypeRecord is null)
                    {
                        _auditRecordTypeCollection.InsertOne(new AuditTypeRecord(entry.RecordType));
                    }

                    var rec = new AuditRecord(entry);
                    _auditRecordCollection.InsertOne(rec);

                    TraceLogger.Log(_tracePointInfo, string.Format("AUDIT_RECORD_ADD Success: id={0}, type={1}, originator={2}", rec.Id, rec.RecordType, rec.Originator));
                }
                catch (MongoException e)
                {
                    error = new Error(ErrorCodes.DatabaseError, e.Message);
                    TraceLogger.Error(error);
                }
            }

            PublishGenericResponse(request, error);
        }

        [SuppressMessage("Globalization", "CA1305:Specify IFormatProvider", Justification = "Suppressed to enable code analysis ruleset. Evaluate and potentially fix.")]
        private void ReceiveRecordDeleteRequest(GenericMessage message)
        {
            var request = message.ToAuditDeleteRoutedMessage();
            TraceLogger.Log(_tracePointInfo, string.Format("Received AUDIT_RECORD_DELETE (Id='{0}')", request.Id));

            Error error;
            try
            {
                // A count other than 1 means no record had that Id, and that is reported as
                // DatabaseEntryCannotBeDeleted rather than as a database error.
                error = _auditRecordCollection.DeleteOne(Builders<AuditRecord>.Filter.Eq("Id", request.Id)).DeletedCount != 1
                    ? new Error(ErrorCodes.DatabaseEntryCannotBeDeleted)
                    : null;
            }
            catch (MongoException e)
            {
                error = new Error(ErrorCodes.DatabaseError, e.Message);
                TraceLogger.Error(error);
            }

            PublishGenericResponse(request, error);
        }

        /// <summary>
        /// Returns null when skip is negative, when a stored record cannot be deserialized or on a
        /// database error.
        /// totalCount is -1 when the caller asks for no count and 0 on the early return.
        /// </summary>
        private List<AuditEntry> PerformQueryOrderBy(AuditQueryParameters p, int? skip, int? take, bool? calculateTotalCount, out int totalCount)
        {
            totalCount = 0;
            skip = skip ?? 0;
            if (skip < 0)
            {
                return null;
            }

            if (take > 0)
            {
                Math.Min(take ?? 0, MaxTakeCount);
            }

            // Starts from a filter that matches every record. Each supplied parameter is then
            // ANDed onto it.
            var queryFilter = Builders<AuditRecord>.Filter.Where(x => true);
            // A parameter is used only when it is not null. For example, giving only Originator
            // and RecordType yields a filter of Originator equal to the given value AND RecordType
            // equal to the given value.
            AddCondition(p.Originator, Builders<AuditRecord>.Filter.Eq(record => record.Originator, p.Originator), ref queryFilter);
            AddCondition(p.RecordType, Builders<AuditRecord>.Filter.Eq(record => record.RecordType, p.RecordType), ref queryFilter);
            AddCondition(p.Subtype, Builders<AuditRecord>.Filter.Eq(record => record.Subtype, p.Subtype), ref queryFilter);
            AddCondition(p.Device, Builders<AuditRecord>.Filter.Eq(record => record.Device, p.Device), ref queryFilter);
            AddCondition(p.Detail, Builders<AuditRecord>.Filter.Eq(record => record.Detail, p.Detail), ref queryFilter);
            // The integer fields are filtered only when their number is listed in QueryUsingInts.
            // The values 1 to 4 select Int1 to Int4, and any other value is ignored.
            if (p.QueryUsingInts?.Any() == true)
            {
                foreach (var value in p.QueryUsingInts)
                {
                    if (value == 1)
                    {
                        AddCondition(p.Int1, Builders<AuditRecord>.Filter.Eq(record => record.Int1, p.Int1), ref queryFilter);
                    }
                    else if (value == 2)
                    {
                        AddCondition(p.Int2, Builders<AuditRecord>.Filter.Eq(record => record.Int2, p.Int2), ref queryFilter);
                    }
                    else if (value == 3)
                    {
                        AddCondition(p.Int3, Builders<AuditRecord>.Filter.Eq(record => record.Int3, p.Int3), ref queryFilter);
                    }
                    else if (value == 4)
                    {
                        AddCondition(p.Int4, Builders<AuditRecord>.Filter.Eq(record => record.Int4, p.Int4), ref queryFilter);
                    }
                }
            }

            AddCondition(p.Str1, Builders<AuditRecord>.Filter.Eq(record => record.Str1, p.Str1), ref queryFilter);
            AddCondition(p.Str2, Builders<AuditRecord>.Filter.Eq(record => record.Str2, p.Str2), ref queryFilter);
            AddCondition(p.Str3, Builders<AuditRecord>.Filter.Eq(record => record.Str3, p.Str3), ref queryFilter);
            AddCondition(p.Str4, Builders<AuditRecord>.Filter.Eq(record => record.Str4, p.Str4), ref queryFilter);
            // Both bounds are inclusive and are applied only when QueryUsingTimestamps is set.
            if (p.QueryUsingTimestamps)
            {
                AddClause(Builders<AuditRecord>.Filter.Gte(record => record.Timestamp, p.TimestampFrom), ref queryFilter);
                AddClause(Builders<AuditRecord>.Filter.Lte(record => record.Timestamp, p.TimestampTo), ref queryFilter);
            }

            // handle query where no filters are created
            queryFilter = queryFilter ?? new MongoDB.Bson.BsonDocument();

            // handle invalid or missing take values
            take = take ?? MaxTakeCount;
            // A missing take, a take above 1000, a take of 0 (no limit to Limit) or a negative take
            // all become 1000.
            take = take > MaxTakeCount ? MaxTakeCount : take;
            take = take <= 0 ? MaxTakeCount : take;

            try
            {
                SortDefinition<AuditRecord> sortDefinition;
                // Only the exact, case-sensitive string "timestamp" sorts oldest first. Any other
                // value, including null or "Timestamp", sorts newest first.
                if (string.Equals(p.OrderBy, "timestamp", StringComparison.Ordinal))
                {
                    sortDefinition = Builders<AuditRecord>.Sort.Ascending(model => model.Timestamp);
                }
                else
                {
                    sortDefinition = Builders<AuditRecord>.Sort.Descending(model => model.Timestamp);
                }

                var query = _auditRecordCollection.Find(queryFilter, new FindOptions()).Sort(sortDefinition);
                // A null CalculateFullCount counts by default. The count covers every record that
                // matches the filter, before skip and take, so a client can page through the
                // results.
                totalCount = calculateTotalCount.GetValueOrDefault(true) ? (int)query.CountDocuments() : -1;
                // The records are read here, so a malformed record is caught by the FormatException
                // handler.
                return query.Skip(skip ?? 0).Limit(take).ToEnumerable().Cast<AuditEntry>().ToList();
            }
            catch (FormatException e)
            {
                TraceLogger.Error("Malformed database entry: {0}", e);
            }
            catch (MongoException e)
            {
                TraceLogger.Error(new Error(ErrorCodes.DatabaseError, e.Message));
            }

            return null;
        }

        /// <summary>
        /// Adds the clause only when the value is non-null. For a non-nullable value type, the
        /// boxed value is never null, so the clause is always added.
        /// </summary>
        private void AddCondition<T>(T value, FilterDefinition<AuditRecord> filter, ref FilterDefinition<AuditRecord> queryFilter)
        {
            if (value != null)
            {
                AddClause(filter, ref queryFilter);
            }
        }

        /// <summary>
        /// The &amp;= operator ANDs the new clause onto the existing filter. A null filter is
        /// simply replaced by the clause.
        /// </summary>
        private static void AddClause(FilterDefinition<AuditRecord> clause, ref FilterDefinition<AuditRecord> queryFilter)
        {
            if (queryFilter != null)
            {
                queryFilter &= clause;
            }
            else
            {
                queryFilter = clause;
            }
        }

        private void ReceiveQueryRequest(GenericMessage message)
        {
            var request = message.ToAuditQueryRequest();

            // When the query returns null, an error response is published.
            var results = PerformQueryOrderBy(request.Parameters, request.SkipCount, request.TakeCount, request.CalculateFullCount, out var totalCount);
            if (results is null)
            {
                // A null SkipCount counts as 0 in the query, and null < 0 is false. So only an
                // explicitly negative skip is reported as ArgumentIsInvalid, and every other null
                // result becomes DatabaseError.
                PublishGenericResponse(request, request.SkipCount < 0 ? new Error(ErrorCodes.ArgumentIsInvalid, "SkipCount") : new Error(ErrorCodes.DatabaseError));
                return;
            }

            var response = new AuditQueryResponse(request, results, totalCount);
            PublishResponse(response);
        }

        [SuppressMessage("Globalization", "CA1305:Specify IFormatProvider", Justification = "Suppressed to enable code analysis ruleset. Evaluate and potentially fix.")]
        private void RecordTypesAddRequest(GenericMessage message)
        {
            var request = message.ToAuditTypeAddRoutedMessage();

            TraceLogger.Log(_tracePointInfo, string.Format("Received AUDIT_RECORD_TYPE_ADD (ShortName='{0}', Description='{1}')", request.Entry.ShortName, request.Entry.Description));
            // An empty ShortName is rejected before any database access.
            if (string.IsNullOrEmpty(request.Entry.ShortName))
            {
                PublishGenericResponse(request, new Error(ErrorCodes.ArgumentIsInvalid, "ShortName"));
                return;
            }

            Error error = null;
            try
            {
                // does an entry with same short name already exist?
                var auditTypeRecord = _auditRecordTypeCollection.Find(Builders<AuditTypeRecord>.Filter.Eq("ShortName", request.Entry.ShortName)).FirstOrDefault();
                if (auditTypeRecord is null)
                {
                    // no, we will create a new one
                    auditTypeRecord = new AuditTypeRecord(request.Entry);
                    _auditRecordTypeCollection.InsertOne(auditTypeRecord);
                    TraceLogger.Log(_tracePointInfo, string.Format("Added record type: id={0}, name={1}, description={2}", auditTypeRecord.Id, auditTypeRecord.ShortName, auditTypeRecord.Description));
                }
                else if (auditTypeRecord.Description == request.Entry.Description)
                {
                    // yes, but entry is identical
                    TraceLogger.Log(_tracePointInfo, string.Format("Ignored duplicate record type: id={0}, name={1}, description={2}", auditTypeRecord.Id, auditTypeRecord.ShortName, auditTypeRecord.Description));
                }
                else
                {
                    // yes, but description changed. We will update the entry
                    // save previous description for logging
                    string prevDescription = auditTypeRecord.Description;
                    auditTypeRecord.Description = request.Entry.Description;
                    // The replace matches by Id, so the stored record keeps its Id and ShortName
                    // and only its description changes.
                    _auditRecordTypeCollection.ReplaceOne(Builders<AuditTypeRecord>.Filter.Eq("Id", auditTypeRecord.Id), auditTypeRecord);
                    TraceLogger.Log(_tracePointInfo, string.Format("Updated record type: id={0}, name={1}, description={2} previously={3}", auditTypeRecord.Id, auditTypeRecord.ShortName, auditTypeRecord.Description, prevDescription));
                }
            }
            catch (MongoException e)
            {
                error = new Error(ErrorCodes.DatabaseError, e.Message);
                TraceLogger.Error(error);
            }

            PublishGenericResponse(request, error);
        }

        [SuppressMessage("Globalization", "CA1305:Specify IFormatProvider", Justification = "Suppressed to enable code analysis ruleset. Evaluate and potentially fix.")]
        private void RecordTypesDeleteRequest(GenericMessage message)
        {
            var request = message.ToAuditTypeDeleteRequest();

            TraceLogger.Log(_tracePointInfo, string.Format("Received AUDIT_RECORD_TYPE_DELETE (Id='{0}')", request.Id));

            DeleteResult result;
            try
            {
                result = _auditRecordTypeCollection.DeleteOne(Builders<AuditTypeRecord>.Filter.Eq("Id", request.Id));
            }
            catch (MongoException e)
            {
                var error = new Error(ErrorCodes.DatabaseError, e.Message);
                TraceLogger.Error(error);
                PublishResponse(new AuditTypeDeleteResponse(request, error));
                return;
            }

            // A count other than 1 means no type had that Id.
            if (result.DeletedCount != 1)
            {
                var response = new AuditTypeDeleteResponse(request, new Error(ErrorCodes.DatabaseEntryCannotBeDeleted));
                PublishResponse(response);
                return;
            }

            PublishResponse(new AuditTypeDeleteResponse(request));
        }

        private void RecordTypesListRequest(GenericMessage message)
        {
            var request = message.ToAuditTypeListRequest();

            TraceLogger.Log(_tracePointInfo, "Received AUDIT_RECORD_TYPE_LIST");

            List<AuditTypeEntry> entries;
            try
            {
                // The empty BsonDocument filter matches every stored type. Each AuditTypeRecord is
                // returned as an AuditTypeEntry.
                entries = _auditRecordTypeCollection.Find(new MongoDB.Bson.BsonDocument()).ToEnumerable().Cast<AuditTypeEntry>().ToList();
            }
            catch (MongoException e)
            {
                var error = new Error(ErrorCodes.DatabaseError, e.Message);
                TraceLogger.Error(error);
                PublishGenericResponse(request, error);
                return;
            }

            var response = new AuditTypeListResponse(request, entries);
            PublishResponse(response);
        }
    }
}
