using MongoDB.Bson;

namespace NationalInstruments.Skyline.AuditTrail.EventRecordRequests
{
    /// <summary>
    /// Generates unique ids
    /// </summary>
    public static class IdGenerator
    {
        /// <summary>
        /// Gets a new unique id
        /// </summary>
        /// <returns>A new, unique id</returns>
        public static string GetId()
        {
            //Id cannot be an empty string. If it is, it will be interpreted like an id that is ObjectId type.
            return ObjectId.GenerateNewId().ToString();
        }
    }
}
