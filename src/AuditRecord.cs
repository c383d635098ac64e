/*
 * Wraps an AuditEntry as a stored MongoDB document: the base constructor copies the entry and each
 * new record gets a fresh Id, stored as an ObjectId.
 */
using MongoDB.Bson.Serialization.Attributes;
using NationalInstruments.Skyline.AuditTrail.EventRecordRequests;
using NationalInstruments.Skyline.SkylineMessageLibrary.AuditTrailMessages;

namespace NationalInstruments.Skyline.AuditTrail
{
    public class AuditRecord : AuditEntry
    {
        [BsonId]
        [BsonRepresentation(MongoDB.Bson.BsonType.ObjectId)]
        public string Id { get; private set; }

        public AuditRecord(AuditEntry entry)
            : base(entry)
        {
            Id = IdGenerator.GetId();
        }
    }
}
