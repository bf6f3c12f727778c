/*
 * Outgoing mail settings: host, port, login, sender address and SSL switch; every property is a
 * data member, so all of them, the password included, are serialized.
 */
using System.Runtime.Serialization;

namespace obviLor.Models
{
    [DataContract]
    public class EmailConfig
    {
        [DataMember]
        public string Host { get; set; }

        [DataMember]
        public int Port { get; set; }

        [DataMember]
        public string Username { get; set; }

        [DataMember]
        public string Password { get; set; }

        [DataMember]
        public string FromAddress { get; set; }

        [DataMember]
        public bool EnableSSL { get; set; }
    }
}
