using System;

namespace SecurityManager.Tokens
{
    internal static class GetInternalTokenExpiration
    {
        /// <summary>
        /// Never returns less than one minute, even for a token that has already expired: a validTo
        /// 10 seconds ago still yields 1 minute.
        /// </summary>
        internal static TimeSpan FromValidTo(DateTime validTo, DateTimeOffset utcNow)
        {
            // utcNow.DateTime drops the offset, so validTo is expected to be UTC for the
            // subtraction to be correct.
            TimeSpan result = validTo.Subtract(utcNow.DateTime);
            return result < MIN_EXPIRATION ? MIN_EXPIRATION : result;
        }

        // 2023-09-24 Plastic doesn't renew jwt tokens internally, so decided to bet for
        // a couple minutes expiration and no internal renew. The idea is to be able to follow any existing
        // unity session ("every session unity token is valid until its dependent unity token expires")
        static readonly TimeSpan MIN_EXPIRATION = TimeSpan.FromMinutes(1);
    }
}
