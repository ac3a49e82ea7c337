/*
 * Pairs a host and a port; ToString joins both, trimmed, with an underscore, e.g. localhost_1004.
 */
using UnityEngine;

namespace MrGrpcStreamView
{
    public class ConnectionData
    {
        public string Host { get; set; }
        public string Port { get; set; }

        public override string ToString()
        {
            return Host.Trim() + "_" + Port.Trim();
        }
    }  
}
