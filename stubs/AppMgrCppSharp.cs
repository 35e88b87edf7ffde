// Stand-in for AppMgrCppSharp, the native bridge of the host installation: instance focus, the event
// manager, global parameters and platform (registry) values. Global parameters and platform values come
// from environment variables (a global parameter NAME from NAME; a platform value KEY/NAME from KEY and
// NAME joined by '_' with every '/' as '_'); an unset or unreadable variable leaves the value as it was.
using System;

namespace AppMgrCppSharp
{
    public enum SINGLETON
    {
        GINSTANCE
    }

    public enum CV_EVENT_SOURCE : uint
    {
        COMMSERV_ID = 2
    }

    public static class CVFocusCppSharp
    {
        private static string instanceFocus;

        public static void setInstanceFocus(string instance)
        {
            instanceFocus = instance;
        }

        public static string getInstanceFocus()
        {
            return instanceFocus;
        }
    }

    public class EVEventCppSharp
    {
        private string focus;

        public void setFocusForManaged(string focus, SINGLETON instance, bool managed)
        {
            this.focus = focus;
        }

        /// <summary>
        /// Events can be raised only for a focus: without one this fails.
        /// </summary>
        public bool initializeEventManaged(uint source, string componentName, int flags)
        {
            return !string.IsNullOrEmpty(focus);
        }
    }

    public class CVGlobalParamCppSharp
    {
        public void get(string name, ref int value)
        {
            if (int.TryParse(Environment.GetEnvironmentVariable(name), out int read))
            {
                value = read;
            }
        }

        public void get(string name, ref string value)
        {
            value = Environment.GetEnvironmentVariable(name) ?? value;
        }
    }

    public class CVPlatformInfoCppSharp
    {
        public void getValue(string key, string name, ref ulong value)
        {
            if (ulong.TryParse(Environment.GetEnvironmentVariable($"{key}_{name}".Replace('/', '_')), out ulong read))
            {
                value = read;
            }
        }
    }
}
