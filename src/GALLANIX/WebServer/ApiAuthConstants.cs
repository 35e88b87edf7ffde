/*
 * Compile-time constants: one interval value and two setting names for code that refers to them.
 */
using System;

namespace GALLANIX.WebServer
{
    public class ApiAuthConstants
    {
        public const int VALID_TIME_INTERVAL = 20;
        public const String REG_SECURE_LOGIN_TIME_DIFF_NAME = "iSecureLoginTimeDiff";
        public const String REG_SECURE_LOGIN_NAME = "bIsSecureLoginEnabled";
    }
}
