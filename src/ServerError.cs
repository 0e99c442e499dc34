/*
 * Codes read from a reply's "error" field into RequestResult.Error.
 */
namespace Elravan.Server
{
    public enum ServerError
    {
        None = 0,
        AuthError = 1,
        UnknownError = 2,
        UnknownUser = 3,
        HashMismatch = 4,
        ProcessError = 5,
        ServiceError = 6,
        PaymentError = 7,
        CommonError = 8,
        DbError = 9,
        UnderAttack = 10,
        InvalidBuildId = 11,
        ClanLocked = 12,
        ClanCommandError = 13,
        ClanNameExists = 14,

        /// <summary>
        /// ServerCommandTask assigns Timeout itself when a request times out without a response
        /// body.
        /// </summary>
        Timeout = 15,
        DuplicatedCommandId = 16,
        LongDeliveryTime = 17,
    }
}
