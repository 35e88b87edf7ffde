using System;

namespace GALLANIX.WebServer.Middleware
{
    /// <summary>
    /// Authentication Mode
    /// </summary>
    [Flags]
    public enum AuthenticationMode
    {
        /// <summary>
        /// Default mode
        /// </summary>
        Default = QSDKToken,

        /// <summary>
        /// Authentication performed when QSDK is accepting the Token
        /// </summary>
        QSDKToken = 1 << 0, // 1

        /// <summary>
        /// Authentication offload to gateway mode
        /// </summary>
        Trusted = 1 << 1, // 2

        /// <summary>
        /// Supports both Trusted mode and QSDK Token.
        /// </summary>
        Combined = QSDKToken | Trusted, // 3
    }
}
