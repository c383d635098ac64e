/*
 * Tests for the audit trail service: each one builds the service through MEF as the host does,
 * hands it messages with Bus.Deliver and checks the replies it publishes. Bus.Published feeds
 * every published message into _published, and Send clears that list before each delivery, so a
 * test sees only the reply to its latest request. Query always overwrites Originator with the
 * per-test GUID, so counts and orderings see only that test's entries, even in a database shared
 * with other tests. Dispose undoes the static state a test changes: the event handler, the
 * service's bus subscriptions and the configuration folder.
 */
using MongoDB.Bson;
using MongoDB.Driver;
using NationalInstruments.Skyline.AuditTrail;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.SkylineMessageLibrary.AuditTrailMessages;
using NationalInstruments.Skyline.SkylineMessageLibrary.ConfigurationMessages;
using NationalInstruments.Skyline.SkylineMessageLibrary.TimerMessages;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Xunit;

namespace NationalInstruments.Skyline.AuditTrail.Tests
{
    /// <summary>
    /// Runs the service as the host creates it, against the MongoDB stand-in that the README's test
    /// command starts. Each test keeps to entries of its own originator.
    /// </summary>
    public sealed class AuditTrailServiceTests : IDisposable
    {
        /// <summary>
        /// Read once before any test changes the folder, so Dispose can restore it and the aging
        /// test can read the default AuditTrail.json from it.
        /// </summary>
        private static readonly string DefaultConfigDirectory = ConfigurationManagerService.ConfigDirectory;
        /// <summary>
        /// After Start it still holds what the service published while starting, because only Send
        /// clears it.
        /// </summary>
        private readonly List<GenericMessage> _published = new();
        private readonly string _originator = Guid.NewGuid().ToString();
        /// <summary>
        /// Stays null in a test that never calls Start, hence the null-conditional call in Dispose.
        /// </summary>
        private ManagedServiceBase _service;

        public AuditTrailServiceTests()
        {
            Bus.Published += _published.Add;
        }

        public void Dispose()
        {
            // Removing a fresh method-group delegate works because delegates compare equal by
            // target and method, so this detaches the handler added in the constructor.
            Bus.Published -= _published.Add;
            // Disposing removes the service's bus subscriptions, so a later test's Deliver cannot
            // reach this instance as well.
            _service?.Dispose();
            ConfigurationManagerService.ConfigDirectory = DefaultConfigDirectory;
        }

        private void Start(string config = null)
        {
            if (config != null)
            {
                // A new temporary folder holds only this file, so the configuration store sees
                // nothing but the given JSON.
                ConfigurationManagerService.ConfigDirectory = Directory.CreateTempSubdirectory().FullName;
                File.WriteAllText(Path.Combine(ConfigurationManagerService.ConfigDirectory, "AuditTrail.json"), config);
            }

            var container = new CompositionContainer(new AssemblyCatalog(typeof(AuditTrailService).Assembly));
            container.ComposeExportedValue(new ManualResetEvent(false));
            // Single throws unless exactly one export has Option "-at"; reading Value is what
            // creates the service instance.
            _service = container.GetExports<ManagedServiceBase, IDictionary<string, object>>().Single(e => (string)e.Metadata["Option"] == "-at").Value;
        }

        private T Send<T>(GenericMessage message)
        {
            _published.Clear();
            Bus.Deliver(message);
            // Deliver runs the callbacks synchronously, so any reply is already in the list;
            // OfType also matches subclasses, so Send<GenericResponse> accepts any response type
            // and gives null when none was published.
            return _published.OfType<T>().SingleOrDefault();
        }

        /// <summary>
        /// Midnight UTC, so two calls in one test give equal values and the millisecond precision
        /// of stored BSON dates loses nothing.
        /// </summary>
        private static DateTime DaysAgo(int days) => DateTime.UtcNow.Date.AddDays(-days);

        private AuditEntry Entry(string recordType = "Login", DateTime? timestamp = null, string str1 = null, int int1 = 0, int int2 = 0) =>
            new() { RecordType = recordType, Originator = _originator, Timestamp = timestamp ?? DateTime.UtcNow, Str1 = str1, Int1 = int1, Int2 = int2 };

        private GenericResponse Add(params AuditEntry[] entries) => Send<GenericResponse>(new AuditAddRoutedMessage { Entries = entries.ToList() });

        private AuditQueryResponse Query(AuditQueryParameters parameters = null, int? skip = null, int? take = null, bool? count = null)
        {
            parameters ??= new AuditQueryParameters();
            parameters.Originator = _originator;
            return Send<AuditQueryResponse>(new AuditQueryRequest { Parameters = parameters, SkipCount = skip, TakeCount = take, CalculateFullCount = count });
        }

        /// <summary>
        /// The bus hands the service's own objects to the test without serializing them, so the
        /// entries in a response can be cast back to AuditRecord.
        /// </summary>
        private static string Id(AuditEntry entry) => ((AuditRecord)entry).Id;

        private GenericResponse AddType(string shortName, string description) =>
            Send<GenericResponse>(new AuditTypeAddRoutedMessage { Entry = new AuditTypeEntry(shortName) { Description = description } });

        /// <summary>
        /// Cast throws if any listed entry is not an AuditTypeRecord.
        /// </summary>
        private List<AuditTypeRecord> Types() => Send<AuditTypeListResponse>(new AuditTypeListRequest()).Entries.Cast<AuditTypeRecord>().ToList();

        [Fact]
        public void StartGoesLiveWithOneDayOneShotTimer()
        {
            Start();
            var timer = _published.OfType<TimerRegisterCallbackRoutedMessage>().Single();
            // 1440 minutes is 24 × 60, one day.
            Assert.Equal((TimerCallbackType.OneShot, 1440.0), (timer.Type, timer.Minutes));
        }

        /// <summary>
        /// The first config lacks an AuditTrail section, the second gives a Port but no Host, which
        /// the stub settings turn into an empty connection string, and the third gives a host with
        /// a wrong password.
        /// </summary>
        [Theory]
        [InlineData("{\"Audit\":{}}", "AuditTrail.InvalidConfiguration")]
        [InlineData("{\"AuditTrail\":{\"Port\":27018}}", "AuditTrail.InvalidConfiguration")]
        [InlineData("{\"AuditTrail\":{\"Host\":\"localhost\",\"Port\":27018,\"Password\":\"wrong\"}}", "AuditTrail.DatabaseError")]
        public void BadConfigurationIsReportedAndServiceStaysOffline(string config, string code)
        {
            var log = new StringWriter();
            var stderr = Console.Error;
            // Errors reach standard error as trace point name, ": ", code, so a failed start
            // writes, for example, "Error: AuditTrail.InvalidConfiguration"; the finally block
            // restores the stream even if Start throws.
            Console.SetError(log);
            try
            {
                Start(config);
            }
            finally
            {
                Console.SetError(stderr);
            }

            Assert.Contains("Error: " + code, log.ToString());
            // Nothing was published, not even the timer registration seen on a good start.
            Assert.Empty(_published);
        }

        [Fact]
        public void AddedEntriesAreStoredAsSeparateRecords()
        {
            Start();
            Assert.Null(Add(Entry(), Entry()).Error);
            var entries = Query().Entries;
            // Two identical entries still get two distinct ids.
            Assert.Equal(2, entries.Select(Id).Distinct().Count());
            Assert.All(entries, e => Assert.Equal("Login", e.RecordType));
        }

        [Fact]
        public void EntryWithoutRecordTypeIsSkippedAndUnknownTypeIsRegistered()
        {
            Start();
            var recordType = Guid.NewGuid().ToString();
            var response = Add(Entry(""), Entry(recordType));
            // The entry with an empty RecordType makes the reply carry an error, yet the other
            // entry is stored and its unknown type registered.
            Assert.Equal(("ArgumentIsInvalid", "RecordType"), (response.Error.Code.Name, response.Error.Argument));
            Assert.Equal(recordType, Assert.Single(Query().Entries).RecordType);
            Assert.Single(Types(), t => t.ShortName == recordType);
        }

        [Fact]
        public void QueryReturnsNewestFirstWithFullCount()
        {
            Start();
            Add(Entry(timestamp: DaysAgo(2)), Entry(timestamp: DaysAgo(1)), Entry(timestamp: DaysAgo(3)));
            var response = Query();
            // Added in the order 2, 1, 3 days ago, they come back newest first.
            Assert.Equal(new[] { DaysAgo(1), DaysAgo(2), DaysAgo(3) }, response.Entries.Select(e => e.Timestamp));
            Assert.Equal(3, response.TotalCount);
        }

        [Fact]
        public void QueryFiltersOnStringsChosenIntsAndInclusiveTimestamps()
        {
            Start();
            Add(Entry(timestamp: DaysAgo(3), str1: "a", int1: 1, int2: 5), Entry(timestamp: DaysAgo(2), str1: "a", int1: 1), Entry(timestamp: DaysAgo(1), str1: "b", int1: 2));
            Assert.Equal(2, Query(new AuditQueryParameters { Str1 = "a" }).TotalCount);
            Assert.Equal(2, Query(new AuditQueryParameters { Int1 = 1, QueryUsingInts = new() { 1 } }).TotalCount);
            // Int1 = 1 matches 2 of the 3 entries when the list names 1; a list naming only 5,
            // none of Int1 to Int4, filters nothing, so all 3 match.
            Assert.Equal(3, Query(new AuditQueryParameters { Int1 = 1, QueryUsingInts = new() { 5 } }).TotalCount);
            // Int1 = 1 together with Int2 = 5 leaves only the first entry.
            Assert.Equal(1, Query(new AuditQueryParameters { Int1 = 1, Int2 = 5, QueryUsingInts = new() { 1, 2 } }).TotalCount);
            var range = new AuditQueryParameters { QueryUsingTimestamps = true, TimestampFrom = DaysAgo(3), TimestampTo = DaysAgo(2) };
            // Both bounds are inclusive, so the entries at exactly 3 and 2 days ago both count.
            Assert.Equal(2, Query(range).TotalCount);
        }

        [Fact]
        public void QueryOrdersByTimestampAndPages()
        {
            Start();
            Add(Entry(timestamp: DaysAgo(2)), Entry(timestamp: DaysAgo(1)), Entry(timestamp: DaysAgo(3)));
            var response = Query(new AuditQueryParameters { OrderBy = "timestamp" }, skip: 1, take: 2);
            // In ascending order the entries are 3, 2 and 1 days ago; skipping 1 and taking 2
            // leaves 2 and 1 days ago, while TotalCount still counts all 3.
            Assert.Equal(new[] { DaysAgo(2), DaysAgo(1) }, response.Entries.Select(e => e.Timestamp));
            Assert.Equal(3, response.TotalCount);
            // Asking for no full count gives -1 rather than a count.
            Assert.Equal(-1, Query(count: false).TotalCount);
        }

        [Fact]
        public void QueryTakesAtMostAThousand()
        {
            Start();
            Add(Enumerable.Range(0, AuditTrailService.MaxTakeCount + 1).Select(_ => Entry()).ToArray());
            // With 1001 entries, a take above the limit, a negative take and a zero take all
            // return 1000.
            Assert.Equal(1000, Query(take: 5000).Entries.Count);
            Assert.Equal(1000, Query(take: -1).Entries.Count);
            Assert.Equal(1000, Query(take: 0).Entries.Count);
        }

        [Fact]
        public void QueryRepliesErrorOnNegativeSkipAndMalformedRecord()
        {
            Start();
            var request = new AuditQueryRequest { Parameters = new AuditQueryParameters { Originator = _originator }, SkipCount = -1 };
            Assert.Equal("ArgumentIsInvalid", Send<GenericResponse>(request).Error.Code.Name);
            // Reads the service's private collection field by reflection to reach its database;
            // renaming that field breaks this line.
            var records = (IMongoCollection<AuditRecord>)typeof(AuditTrailService).GetField("_auditRecordCollection", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(_service);
            // A raw BsonDocument skips the typed mapping, so a string Timestamp is stored and
            // reading it back as an AuditRecord fails, which the service reports as a
            // DatabaseError.
            records.Database.GetCollection<BsonDocument>("audit_record").InsertOne(new BsonDocument { { "Originator", _originator }, { "Timestamp", "today" } });
            request.SkipCount = 0;
            Assert.Equal("DatabaseError", Send<GenericResponse>(request).Error.Code.Name);
        }

        [Fact]
        public void DeleteRemovesEntryAndRefusesUnknownId()
        {
            Start();
            Add(Entry());
            var id = Id(Query().Entries.Single());
            Assert.Null(Send<GenericResponse>(new AuditDeleteRoutedMessage { Id = id }).Error);
            Assert.Empty(Query().Entries);
            // Deleting the same id again fails because the record is already gone.
            Assert.Equal("DatabaseEntryCannotBeDeleted", Send<GenericResponse>(new AuditDeleteRoutedMessage { Id = id }).Error.Code.Name);
        }

        [Fact]
        public void TypeAddInsertsNewShortName()
        {
            Start();
            var shortName = Guid.NewGuid().ToString();
            Assert.Null(AddType(shortName, "first").Error);
            Assert.Equal("first", Types().Single(t => t.ShortName == shortName).Description);
        }

        [Fact]
        public void TypeAddIgnoresSameDescriptionUpdatesChangedOneAndRefusesEmptyShortName()
        {
            Start();
            var shortName = Guid.NewGuid().ToString();
            AddType(shortName, "first");
            var id = Types().Single(t => t.ShortName == shortName).Id;
            AddType(shortName, "first");
            AddType(shortName, "second");
            var stored = Types().Single(t => t.ShortName == shortName);
            // Adding the same description again changes nothing, and a new description updates the
            // existing record in place, keeping its id.
            Assert.Equal((id, "second"), (stored.Id, stored.Description));
            Assert.Equal("ArgumentIsInvalid", AddType("", "none").Error.Code.Name);
        }

        [Fact]
        public void TypeListHoldsEveryStoredTypeWithId()
        {
            Start();
            var names = new[] { Guid.NewGuid().ToString(), Guid.NewGuid().ToString() };
            Array.ForEach(names, name => AddType(name, name));
            // A 24-character lowercase hex string is how a MongoDB ObjectId is written as a
            // string.
            Assert.All(names, name => Assert.Matches("^[0-9a-f]{24}$", Types().Single(t => t.ShortName == name).Id));
        }

        [Fact]
        public void TypeDeleteRemovesTypeAndRefusesUnknownId()
        {
            Start();
            var shortName = Guid.NewGuid().ToString();
            AddType(shortName, null);
            var request = new AuditTypeDeleteRequest { Id = Types().Single(t => t.ShortName == shortName).Id };
            Assert.Null(Send<AuditTypeDeleteResponse>(request).Error);
            Assert.DoesNotContain(Types(), t => t.ShortName == shortName);
            Assert.Equal("DatabaseEntryCannotBeDeleted", Send<AuditTypeDeleteResponse>(request).Error.Code.Name);
        }

        [Theory]
        [InlineData(90, 1)]
        [InlineData(-1, 2)]
        public void TimerCallbackAgesEntriesAndReplies(int agingDays, int kept)
        {
            // The text replacement only works if the default file spells "AgingDays": 90 exactly;
            // otherwise the -1 case runs with 90 days.
            Start(File.ReadAllText(Path.Combine(DefaultConfigDirectory, "AuditTrail.json")).Replace("\"AgingDays\": 90", "\"AgingDays\": " + agingDays));
            Add(Entry(timestamp: DaysAgo(100)), Entry(timestamp: DaysAgo(10)));
            Assert.Equal("TimerCallbackResponseRoutedMessage", Send<GenericResponse>(new TimerCallbackResponseRoutedMessage()).Request);
            // With 90 days the 100-day-old entry is removed and 1 remains; with -1 both remain.
            Assert.Equal(kept, Query().TotalCount);
        }

        [Fact]
        public void DisposedServiceTakesNoMoreMessages()
        {
            Start();
            _service.Dispose();
            // After Dispose the bus has no callback for the request, so no reply is published and
            // Send gives null; the class's Dispose later disposes the service again, which in the
            // stub removes nothing.
            Assert.Null(Send<AuditTypeListResponse>(new AuditTypeListRequest()));
        }
    }
}
