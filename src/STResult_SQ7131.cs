/*
 * Holds fifteen public string fields as an internal value type; nothing here sets, checks or
 * parses them, so each field stays null until assigned.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Windows;
using System.Windows.Controls;
using Newtonsoft.Json;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Crypto.Encodings;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Parameters;

namespace SWriter
{
    /// <summary>
    /// Being a struct, assigning or passing it copies all fields, so changing a copy leaves the
    /// original unchanged.
    /// </summary>
    internal struct STResult_SQ7131
    {
        public string stStatus;
        public string stData;
        public string revisionStatus;
        public string revision;
        public string uidStatus;
        public string uid;
        public string tamperStatus;
        public string tamperLog;
        public string digestStatus;
        public string digestEncryCalDig;
        public string digestEncryOriDig;
        /// <summary>
        /// Stored as a string like every other field, so any numeric use needs parsing first.
        /// </summary>
        public string digestCheckLen;
        public string digestFailAction;
        public string digestCheckMode;
        public string digestCheckStatus;
    }
}
