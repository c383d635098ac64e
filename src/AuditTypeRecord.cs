using MongoDB.Bson.Serialization.Attributes;
using NationalInstruments.Skyline.AuditTrail.EventRecordRequests;
using NationalInstruments.Skyline.SkylineMessageLibrary.AuditTrailMessages;

namespace NationalInstruments.Skyline.AuditTrail
{
    /// <summary>
    /// The database type used to save an audit type.
    /// </summary>
    internal class AuditTypeRecord : AuditTypeEntry
    {
        /// <summary>
        /// Create a MongoDB entry based on given <see cref="AuditTypeEntry"/>.
        /// </summary>
        /// <param name="entry"><see cref="AuditTypeEntry"/> to copy.</param>
        public AuditTypeRecord(AuditTypeEntry entry) : base(entry)
        {
            // A copied entry still gets a fresh Id, so copying never reuses the source's database
            // identity.
            Id = IdGenerator.GetId();
        }

        /// <summary>
        /// Create a MongoDB entry based on short name.
        /// </summary>
        /// <param name="shortName">Short name of audit type.</param>
        public AuditTypeRecord(string shortName) : base(shortName)
        {
            // Each new record needs its own Id before it is saved.
            Id = IdGenerator.GetId();
        }

        /// <summary>
        /// Id is kept as a string in C# but stored as a BSON ObjectId, so it must always hold a
        /// valid 24-hex-digit ObjectId string; GetId supplies one.
        /// </summary>
        [BsonRepresentation(MongoDB.Bson.BsonType.ObjectId)]
        [BsonId]
        public string Id { get; set; }
    }
}
