using System;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using Microsoft.AspNetCore.Http;

namespace GALLANIX.WebServer.Services
{
    /// <summary>
    /// Each value is a debug level: a line is written when its level is at most the logger's
    /// CurrentLogLevel, so the level-0 values are always written.
    /// </summary>
    public enum Severity
    {
        INFO = 0,
        Info = 0,
        failure = 0,
        notification = 0,
        DebugError = 1,
        DebugWarning = 2,
        DebugInfo = 3,
        DEBUG = 4,
        debug = 4,
        DebugLocal = 5,
        Verbose1 = 6,
        Verbose2 = 7,
        Verbose3 = 8,
    }

    /// <summary>
    /// Names of the configuration keys the server reads.
    /// </summary>
    public static class ConfigurationKey
    {
        public static class OpenTracing
        {
            public const string OpenTracingCollecterURL = "OpenTracing:CollectorURL";
        }

        public static class Logging
        {
            public const string LogFolder = "CVLogging:LogFolder";
            public const string LogLevel = "CVLogging:LogLevel";
            public const string LogRawRequestBody = "CVLogging:LogRawRequestBody";
            public const string LogRequestResponseSeparately = "CVLogging:LogRequestResponseSeparately";
        }
    }

    public static class CVWebUtil
    {
        /// <summary>
        /// HttpContext.Items keys of the raw request body and its kind.
        /// </summary>
        public const string RequestBodyStr_Key = "CVRequestBodyStr";
        public const string RequestBodyType_Key = "CVRequestBodyType";

        public enum RequestBodyType
        {
            json,
            xml
        }
    }

    /// <summary>
    /// State that follows one request through its async flow.
    /// </summary>
    public static class CVAsyncConsts
    {
        public static readonly AsyncLocal<StringBuilder> ResponseBodyToLog = new AsyncLocal<StringBuilder>();
        public static readonly AsyncLocal<ulong> LoggerRequestId = new AsyncLocal<ulong>();
        public static readonly AsyncLocal<HttpContext> HttpContextAsyncLocal = new AsyncLocal<HttpContext>();
    }

    /// <summary>
    /// Thrown by handlers when a request could not be sent to, or answered by, the backend.
    /// </summary>
    public class BackendProcessException : Exception
    {
        public enum ErrorType
        {
            CvMessageSerializeError,
            CvMessageResponseError
        }

        public ErrorType ErrType { get; }
        public int ErrorCode { get; }
        public string Site { get; }
        public int Line { get; }

        public BackendProcessException(ErrorType errType, int errorCode, string message,
            [CallerMemberName] string site = "", [CallerLineNumber] int line = 0) : base(message)
        {
            ErrType = errType;
            ErrorCode = errorCode;
            Site = site;
            Line = line;
        }
    }

    /// <summary>
    /// Thrown by handlers when a message could not be written or read.
    /// </summary>
    public class XMLMessageException : Exception
    {
        public enum ErrorType
        {
            SerializationError,
            DeserializationStringError,
            TyeMissmatchError,
            FileNotFoundError
        }

        public ErrorType ErrType { get; }
        public object Argument { get; }
        public Type RequestedType { get; }
        public string Site { get; }
        public int Line { get; }

        public XMLMessageException(ErrorType errType, object argument, Type requestedType = null, Exception innerException = null,
            [CallerMemberName] string site = "", [CallerLineNumber] int line = 0) : base(errType.ToString(), innerException)
        {
            ErrType = errType;
            Argument = argument;
            RequestedType = requestedType;
            Site = site;
            Line = line;
        }
    }
}
