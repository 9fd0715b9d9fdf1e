/*
 * Holds process-wide settable state in two singletons: the server's maintenance flag and type, and
 * the last forced coupon and gift card expiry values. Instance() hands every caller the same
 * object.
 */
using Common.Enum;

namespace Common.GlobalProperties
{
    public class GlobalServerProperty
    {
        private static readonly GlobalServerProperty _instance = new GlobalServerProperty();

        public static GlobalServerProperty Instance() => _instance;

        public bool InMaintenance { get; set; }

        public ServerType ServerType { get; set; }
    }

    public class ServerConfigProperty
    {
        private static readonly ServerConfigProperty _instance = new ServerConfigProperty();

        public static ServerConfigProperty Instance() => _instance;

        public long LastForceCouponExpired { get; set; }

        public long LastForceGiftCardExpired { get; set; }
    }
}
