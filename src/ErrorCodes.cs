/*
 * Registers, under the AuditTrail group, the four error codes that the service's handlers return.
 */
using NationalInstruments.Skyline.MessageBus;

namespace NationalInstruments.Skyline.AuditTrail
{
    internal static class ErrorCodes
    {
        /// <summary>
        /// Sent together with the name of the rejected field, such as RecordType, ShortName or
        /// SkipCount.
        /// </summary>
        public static readonly ErrorCode ArgumentIsInvalid = ErrorCode.Register("AuditTrail", "ArgumentIsInvalid");
        public static readonly ErrorCode DatabaseEntryCannotBeDeleted = ErrorCode.Register("AuditTrail", "DatabaseEntryCannotBeDeleted");
        public static readonly ErrorCode DatabaseError = ErrorCode.Register("AuditTrail", "DatabaseError");
        public static readonly ErrorCode InvalidConfiguration = ErrorCode.Register("AuditTrail", "InvalidConfiguration");
    }
}
