/*
 * Carries a single integer timestamp marked for data-contract serialization.
 */
using System.Runtime.Serialization;

namespace GALLANIX.WebServer
{
    public class ByPassMessage
    {
        [DataMember]
        public int timeStamp;
    }
}
