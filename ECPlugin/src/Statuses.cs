/*
 * String codes for the offline, invisible, away and online presence states.
 */
using System;

namespace ECPlugin
{
    public class Statuses
    {
        public const String OFFLINE = "0";
        public const String INVISIBLE = "1";
        public const String AWAY = "8";
        public const String ONLINE = "9";
    }
}
